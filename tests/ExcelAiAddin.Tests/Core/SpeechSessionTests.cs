/*
 * Starts the speech stub program for one test and checks that a realtime speech session is refused
 * when its token has expired or was never issued. SpeechStubFixture uses StubProcess to launch the
 * built stub with mono and wait for its listening line. From that line it derives the HTTP base
 * URL, the WebSocket URL, and the token and control endpoints.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using ExcelAiAddin.Core.Speech;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExcelAiAddin.Tests.Core
{
    public sealed class SpeechSessionTests
    {
        [Fact]
        public async Task AnUnknownOrExpiredTokenIsRefusedWithATokenFailure()
        {
            using (var stub = new SpeechStubFixture())
            {
                string token = stub.FetchToken();
                // The token is fetched first and then expired, so it differs from not-issued only
                // in having once been valid.
                stub.ExpireTokens();
                foreach (string refused in new[] { token, "not-issued" })
                {
                    using (var session = new AliyunRealtimeSpeechSession(stub.WebSocketUri(refused), "app-key", e => { }))
                    {
                        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => session.StartAsync());
                        Assert.Contains("403 Forbidden: token", error.Message);
                        // After a refused start, stopping returns an empty string instead of
                        // throwing.
                        Assert.Equal(string.Empty, await session.StopAsync(false, 1000));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs the realtime speech stand-in (stubs/Speech) on a free 127.0.0.2 port for one test.
    /// </summary>
    public sealed class SpeechStubFixture : StubProcess
    {
        private readonly HttpClient _http = new HttpClient();

        public SpeechStubFixture()
        {
            string exe = BuiltExe(Path.Combine("stubs", "Speech"), "ExcelAiAddin.SpeechStub.exe");
            // Port 0 lets the stub take a free port, which it reports in the line read back here.
            string line = Start(exe, "http://127.0.0.2:0/");
            if (line == null)
            {
                throw new InvalidOperationException("The speech stand-in did not start: " + exe);
            }

            BaseUrl = line.Substring("listening ".Length);
        }

        /// <summary>For example http://127.0.0.2:40123/ ; the token endpoint is BaseUrl + "token".</summary>
        public string BaseUrl { get; }

        public string WebSocketUrl => "ws" + BaseUrl.Substring(4) + "ws/v1";

        public string WebSocketUri(string token) => WebSocketUrl + "?token=" + Uri.EscapeDataString(token);

        public string FetchToken() => (string)JObject.Parse(_http.GetStringAsync(BaseUrl + "token").Result).SelectToken("Token.Id");

        public void ExpireTokens() => _http.PostAsync(BaseUrl + "__stub/expire-tokens", new StringContent(string.Empty)).Result.EnsureSuccessStatusCode();

        /// <summary>{"tokensIssued":n,"connections":n} counted by the stand-in.</summary>
        public JObject Stats() => JObject.Parse(_http.GetStringAsync(BaseUrl + "__stub/stats").Result);

        public override void Dispose()
        {
            // The stub process is stopped before the HTTP client is disposed.
            base.Dispose();
            _http.Dispose();
        }
    }
}
