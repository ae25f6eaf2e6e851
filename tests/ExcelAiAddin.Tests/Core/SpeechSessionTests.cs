using System;
using System.Diagnostics;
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
                stub.ExpireTokens();
                foreach (string refused in new[] { token, "not-issued" })
                {
                    using (var session = new AliyunRealtimeSpeechSession(stub.WebSocketUri(refused), "app-key", e => { }))
                    {
                        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => session.StartAsync());
                        Assert.Contains("403 Forbidden: token", error.Message);
                        Assert.Equal(string.Empty, await session.StopAsync(false, 1000));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs the realtime speech stand-in (stubs/Speech) on a free 127.0.0.2 port for one test.
    /// </summary>
    public sealed class SpeechStubFixture : IDisposable
    {
        private readonly Process _process;
        private readonly HttpClient _http = new HttpClient();

        public SpeechStubFixture()
        {
            DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (directory != null && !Directory.Exists(Path.Combine(directory.FullName, "stubs", "Speech")))
            {
                directory = directory.Parent;
            }

            string exe = Path.Combine(directory?.FullName ?? ".", "stubs", "Speech", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).Parent.Name, "net48", "ExcelAiAddin.SpeechStub.exe");
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" http://127.0.0.2:0/ --exit-on-stdin-close")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            string line = _process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening ", StringComparison.Ordinal))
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

        public void Dispose()
        {
            try
            {
                _process.StandardInput.Close();
                if (!_process.WaitForExit(3000))
                {
                    _process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }

            _process.Dispose();
            _http.Dispose();
        }
    }
}
