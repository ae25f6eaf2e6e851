/*
 * Tests the settings window that the pane opens as its own WebView2 dialog. WebDialog catches that
 * window's view through the static InstanceCreated event while the open message is posted. It then
 * talks to the view by posting messages as its page would, and reads the host's reply from the
 * argument of the next matching script the host runs. Each test starts a fresh AddinHarness, opens
 * the dialog, sends pageReady to get the initial state, and only then sends saves or gateway
 * tests. Results are checked in the returned state, in the pane state through WaitForState, or in
 * providers.json under the harness root.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExcelAiAddin.Tests.Addin
{
    /// <summary>
    /// Drives a dialog page that the pane opens in its own window: its WebView2 is found through
    /// WebView2.InstanceCreated, messages go in as its page would post them, and what the host
    /// answers is read back from the scripts run on that page.
    /// </summary>
    internal static class WebDialog
    {
        /// <summary>
        /// Subscribes before posting so the view is caught as the host creates it, then polls until
        /// that view reports a non-null DocumentHtml. The handler is removed in finally, also on
        /// timeout, so later instances in the same process no longer write into this local.
        /// </summary>
        public static WebView2 Open(AddinHarness h, object openMessage)
        {
            WebView2 view = null;
            // Each raised instance overwrites the local, so if the post creates more than one
            // WebView2 the last one is returned.
            EventHandler created = (sender, e) => view = (WebView2)sender;
            WebView2.InstanceCreated += created;
            try
            {
                h.Post(openMessage);
                Wait(() => view?.DocumentHtml != null);
            }
            finally
            {
                WebView2.InstanceCreated -= created;
            }

            return view;
        }

        /// <summary>
        /// Posts a message and returns the argument of the first call of the page function made
        /// after it.
        /// </summary>
        public static JObject Send(WebView2 view, object message, string function)
        {
            // Only scripts run after this point are searched; without the mark, an earlier call of
            // the same function, such as the pageReady reply, would be returned instead.
            int before = view.ExecutedScripts.Count;
            view.PostWebMessageFromPage(JObject.FromObject(message).ToString(Formatting.None));
            // The parse relies on the reply having the shape prefix + JSON + two closing
            // characters: for "window.g && window.g({\"a\":1});" the prefix and the trailing ");"
            // are cut, leaving {"a":1}.
            string prefix = "window." + function + " && window." + function + "(";
            string script = null;
            // The assignment inside the predicate keeps the matched script, so one poll both tests
            // for the reply and captures it; the prefix is compared ordinally.
            Wait(() => (script = view.ExecutedScripts.Skip(before).FirstOrDefault(x => x.StartsWith(prefix, StringComparison.Ordinal))) != null);
            return JObject.Parse(script.Substring(prefix.Length, script.Length - prefix.Length - 2));
        }

        /// <summary>
        /// Polls every 50 ms until the condition holds and throws TimeoutException once the
        /// deadline passes; the default is 30 seconds.
        /// </summary>
        public static void Wait(Func<bool> condition, int timeoutMs = 30000)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    throw new TimeoutException("The dialog did not answer in time.");
                }

                Thread.Sleep(50);
            }
        }
    }

    public sealed class SettingsDialogTests
    {
        /// <summary>
        /// Sends pageReady as the dialog page would at load and returns the state object passed to
        /// receivePiaSettingsState.
        /// </summary>
        private static JObject OpenSettings(AddinHarness h, out WebView2 dialog)
        {
            dialog = WebDialog.Open(h, new { type = "openPiaSettingsDialog" });
            return WebDialog.Send(dialog, new { type = "pageReady" }, "receivePiaSettingsState");
        }

        /// <summary>
        /// Builds the full field set of a dialog save; type selects save or save-and-close, and the
        /// gateway key and model are left empty with saveProvider false.
        /// </summary>
        private static object DialogSave(string type, int run, int api, double temperature, string backup = "")
        {
            return new
            {
                type,
                runTimeoutSeconds = run,
                aiApiTimeoutSeconds = api,
                temperature,
                thinkingMode = "hybrid",
                autoBackupEnabled = false,
                piaBackupDirectory = backup,
                showPaneOnStartup = false,
                pageTheme = "deep_blue",
                uiLanguage = "en-US",
                speechEnabled = false,
                aliyunAppKey = "app-key-1",
                developerModeEnabled = false,
                modelAccessMode = "Gateway",
                gatewayBaseUrl = "http://127.0.0.2:5999/v1",
                gatewayApiKey = string.Empty,
                gatewayModel = string.Empty,
                saveProvider = false
            };
        }

        [Fact]
        public void SaveFromTheDialogCloseAndReopen()
        {
            using (var h = AddinHarness.Start())
            {
                // A fresh harness reports the default run timeout of 600 seconds.
                Assert.Equal(600, (int)OpenSettings(h, out WebView2 dialog)["piaRunTimeoutSeconds"]);
                string backup = Path.Combine(h.Root, "my-backups");
                // Save-and-close disposes the dialog, so the test waits for that before checking
                // that the pane state took the new values.
                dialog.PostWebMessageFromPage(JObject.FromObject(DialogSave("saveAndClosePiaSettingsDialog", 120, 300, 0.35, backup)).ToString());
                WebDialog.Wait(() => dialog.IsDisposed);
                h.WaitForState(s => (int)s["piaRunTimeoutSeconds"] == 120 && (string)s["uiLanguage"] == "en-US" && (string)s["piaThinkingMode"] == "hybrid");

                // A second open yields a new WebView2, so the asserted values come from the stored
                // settings and not from the page that sent them.
                JObject state = OpenSettings(h, out WebView2 again);
                Assert.NotSame(dialog, again);
                Assert.Equal(new object[] { 120, 300, 0.35, false, backup, false, "deep_blue", false, "app-key-1", "http://127.0.0.2:5999/v1" }, new object[]
                {
                    (int)state["piaRunTimeoutSeconds"], (int)state["piaAiApiTimeoutSeconds"], (double)state["piaTemperature"], (bool)state["piaAutoBackupEnabled"],
                    (string)state["piaBackupDirectory"], (bool)state["piaShowPaneOnStartup"], (string)state["piaPageTheme"], (bool)state["speechEnabled"],
                    (string)state["aliyunAppKey"], (string)state["gatewayBaseUrl"]
                });
                // The persisted file uses PascalCase keys and nests the speech switch under
                // Speech.Aliyun.Enabled.
                JObject file = JObject.Parse(File.ReadAllText(Path.Combine(h.Root, "providers.json")));
                Assert.Equal(120, (int)file["PiaRunTimeoutSeconds"]);
                Assert.Equal(backup, (string)file["PiaBackupDirectory"]);
                Assert.Equal("http://127.0.0.2:5999/v1", (string)file["GatewayBaseUrl"]);
                Assert.Equal("en-US", (string)file["UiLanguage"]);
                Assert.False((bool)file["Speech"]["Aliyun"]["Enabled"]);
            }
        }

        [Fact]
        public void TestGatewayReportsSuccessAndAClosedPort()
        {
            using (var gateway = new GatewayStubFixture())
            using (var h = AddinHarness.Start())
            {
                OpenSettings(h, out WebView2 dialog);
                // The successful check reports HTTP 200 and the endpoint probed, which is the base
                // URL plus /auth/options.
                JObject ok = WebDialog.Send(dialog, new { type = "testPiaGateway", gatewayBaseUrl = gateway.BaseUrl, gatewayApiKey = string.Empty }, "receivePiaGatewayTestResult");
                Assert.True((bool)ok["success"], (string)ok["message"]);
                Assert.Equal(200, (int)ok["httpStatusCode"]);
                Assert.Equal(gateway.BaseUrl + "/auth/options", (string)ok["endpoint"]);

                // The port is taken from FreePort, so the request fails to connect. The reply
                // still has success false, a message starting with the fixed failure prefix, and
                // the endpoint derived the same way.
                int port = StubProcess.FreePort();
                JObject failed = WebDialog.Send(dialog, new { type = "testPiaGateway", gatewayBaseUrl = "http://127.0.0.2:" + port + "/v1" }, "receivePiaGatewayTestResult");
                Assert.False((bool)failed["success"]);
                Assert.StartsWith("中心网关验证失败", (string)failed["message"]);
                Assert.Equal("http://127.0.0.2:" + port + "/v1/auth/options", (string)failed["endpoint"]);
            }
        }

        [Fact]
        public void DeveloperModeNeedsTheMarkerFileAndDirectListsTheDirectProviders()
        {
            // Each marker state gets its own harness, so the developer.mode file written by the
            // configure callback is seen by only one run.
            foreach (bool marker in new[] { false, true })
            {
                using (var h = AddinHarness.Start(configure: root =>
                {
                    if (marker)
                    {
                        File.WriteAllText(Path.Combine(root, "developer.mode"), string.Empty);
                    }
                }))
                {
                    // Both runs ask for Direct, and developerModeEnabled becomes true in both.
                    // Without the marker, the access mode stays Gateway, the developer chrome
                    // stays hidden and only ExcelAiGateway is listed. With it, the four direct
                    // providers come back in the order asserted.
                    h.Post(new { type = "saveDeveloperSettings", developerModeEnabled = true, modelAccessMode = "Direct" });
                    JObject state = h.WaitForState(s => (bool)s["developerModeEnabled"]);
                    Assert.Equal(marker ? "Direct" : "Gateway", (string)state["modelAccessMode"]);
                    Assert.Equal(marker, (bool)state["developerChromeVisible"]);
                    string[] providers = OpenSettings(h, out _)["providers"].Select(x => (string)x["providerName"]).ToArray();
                    Assert.Equal(marker ? new[] { "ChatGLM", "openai", "deepseek", "LocalCodex" } : new[] { "ExcelAiGateway" }, providers);
                }
            }
        }

        [Fact]
        public void OutOfRangeTimeoutsAndTemperatureAreNormalized()
        {
            using (var h = AddinHarness.Start())
            {
                OpenSettings(h, out WebView2 dialog);
                // savePiaSettingsDialog keeps the window open and answers with the new state.
                // Values are clamped: run 1 becomes 5, API 99999 becomes 3600, and temperature 3.5
                // becomes 1.0, along with a toast message.
                JObject high = WebDialog.Send(dialog, DialogSave("savePiaSettingsDialog", 1, 99999, 3.5), "receivePiaSettingsState");
                Assert.Equal(new object[] { 5, 3600, 1.0, "Settings saved." }, new object[] { (int)high["piaRunTimeoutSeconds"], (int)high["piaAiApiTimeoutSeconds"], (double)high["piaTemperature"], (string)high["toastMessage"] });
                // Run 0 becomes 600, the default, not the minimum of 5 that 1 produced. API 10
                // rises to 30 and temperature -0.5 becomes 0.0.
                JObject low = WebDialog.Send(dialog, DialogSave("savePiaSettingsDialog", 0, 10, -0.5), "receivePiaSettingsState");
                Assert.Equal(new object[] { 600, 30, 0.0 }, new object[] { (int)low["piaRunTimeoutSeconds"], (int)low["piaAiApiTimeoutSeconds"], (double)low["piaTemperature"] });
            }
        }

        [Fact]
        public void ThePanesOwnSettingsMessagesHoldAfterARestart()
        {
            // The expected state is what the last message of each kind leaves: thinking mode speed
            // then reasoning, speech on then off. Developer mode is on but the Direct request
            // stays Gateway, since no marker file is written.
            Func<JObject, bool> expected = s => (int)s["piaRunTimeoutSeconds"] == 90 && (int)s["piaAiApiTimeoutSeconds"] == 200
                && (double)s["piaTemperature"] == 0.5 && (string)s["piaThinkingMode"] == "reasoning" && !(bool)s["piaAutoBackupEnabled"]
                && (string)s["piaPageTheme"] == "glass_dark" && !(bool)s["speechEnabled"] && !(bool)s["piaAutoRunEnabled"]
                && (bool)s["developerModeEnabled"] && (string)s["modelAccessMode"] == "Gateway";
            string home;
            using (var h = AddinHarness.Start())
            {
                // The config home is kept so the second harness reads the settings the first one
                // stored.
                home = h.ConfigHome;
                h.Post(new { type = "saveSettings", runTimeoutSeconds = 90, aiApiTimeoutSeconds = 200, temperature = 0.5, thinkingMode = "speed", autoBackupEnabled = false, pageTheme = "glass_dark", showPaneOnStartup = true, uiLanguage = "zh-CN", speechEnabled = true });
                h.Post(new { type = "saveSpeechSettings", speechEnabled = false });
                h.Post(new { type = "setThinkingMode", thinkingMode = "reasoning" });
                h.Post(new { type = "setAutoRunEnabled", autoRunEnabled = false });
                h.Post(new { type = "saveDeveloperSettings", developerModeEnabled = true, modelAccessMode = "Direct" });
                h.WaitForState(expected);
            }

            using (var h = AddinHarness.Start(configHome: home))
            {
                h.WaitForState(expected);
            }
        }
    }
}
