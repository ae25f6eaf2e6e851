using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ExcelAiAddin.Tests.Addin
{
    /// <summary>
    /// Runs the gateway stand-in (stubs/Gateway) on a free 127.0.0.2 port for the life of a test.
    /// </summary>
    public class GatewayStubFixture : StubProcess
    {
        private readonly string _prefix;

        public GatewayStubFixture()
            : this(null, string.Empty)
        {
        }

        /// <summary>
        /// prefix: a fixed prefix, or null for a free 127.0.0.2 port; another test run may hold a
        /// fixed port for a while, so starting is retried for a minute. options: further arguments
        /// for the stand-in, e.g. "--access-token-seconds 2".
        /// </summary>
        internal GatewayStubFixture(string prefix, string options)
        {
            string exe = BuiltExe(Path.Combine("stubs", "Gateway"), "ExcelAiAddin.GatewayStub.exe");
            _prefix = prefix ?? "http://127.0.0.2:" + FreePort() + "/";
            string line;
            DateTime deadline = DateTime.Now.AddMinutes(1);
            while (true)
            {
                line = Start(exe, _prefix + " " + options);
                if (line != null || prefix == null || DateTime.Now > deadline)
                {
                    break;
                }

                Thread.Sleep(1000);
            }

            if (line == null)
            {
                throw new InvalidOperationException("The gateway stand-in did not start: " + exe);
            }

            BaseUrl = _prefix + "v1";
        }

        /// <summary>The value for the GatewayBaseUrl setting, e.g. http://127.0.0.2:40123/v1.</summary>
        public string BaseUrl { get; }

        /// <summary>Adds credits to a registered account through the stand-in's test-only endpoint.</summary>
        public void GrantCredits(string email, int credits)
        {
            using (HttpClient client = new HttpClient())
            {
                string json = JsonConvert.SerializeObject(new { email, credits });
                HttpResponseMessage response = client.PostAsync(_prefix + "__stub/grant-credits", new StringContent(json, Encoding.UTF8, "application/json")).Result;
                response.EnsureSuccessStatusCode();
            }
        }
    }

    /// <summary>
    /// The stand-in as Direct mode's model, where the catalog's provider LocalCodex points:
    /// http://127.0.0.1:8787/v1.
    /// </summary>
    public sealed class LocalCodexStubFixture : GatewayStubFixture
    {
        public LocalCodexStubFixture()
            : base("http://127.0.0.1:8787/", string.Empty)
        {
        }
    }
}
