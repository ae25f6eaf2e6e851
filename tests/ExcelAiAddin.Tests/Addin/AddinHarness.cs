using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ExcelAiAddIn.Vsto;
using ExcelAiAddin.Vsto.UI;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelAiAddin.Tests.Addin
{
    /// <summary>
    /// Starts the add-in as the host program does: the Excel stand-in, ThisAddIn started on a UI
    /// thread with a message loop, the pane in a window; its data folder is a fresh temporary
    /// root (XDG_CONFIG_HOME under Mono). Messages go in as the page would post them, and the
    /// state comes back from the scripts the pane runs on its page.
    /// </summary>
    public sealed class AddinHarness : IDisposable
    {
        private const string StatePrefix = "window.receivePiaGeneratedClassInMemoryCompileTestState && window.receivePiaGeneratedClassInMemoryCompileTestState(";
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim();
        private Form _form;
        private ThisAddIn _addIn;
        private WebView2 _webView;
        private Exception _startError;
        private static readonly object UiThreadSync = new object();
        private static Control _uiThread;

        private AddinHarness(string configHome)
        {
            ConfigHome = configHome;
            Root = Path.Combine(configHome, "ExcelAiAddin");
        }

        public string ConfigHome { get; }
        public string Root { get; }
        public Excel.Application Excel { get; private set; }
        public PiaGeneratedClassInMemoryCompileTestTaskPaneControl Pane { get; private set; }

        public IReadOnlyList<string> Scripts => _webView?.ExecutedScripts ?? (IReadOnlyList<string>)Array.Empty<string>();

        /// <summary>
        /// The last state the pane pushed, or null before the first.
        /// </summary>
        public JObject State
        {
            get
            {
                string script = Scripts.LastOrDefault(x => x.StartsWith(StatePrefix, StringComparison.Ordinal));
                return script == null ? null : JObject.Parse(script.Substring(StatePrefix.Length, script.Length - StatePrefix.Length - 2));
            }
        }

        /// <summary>
        /// Starts the add-in; configure writes files under the data root before it starts, and
        /// configHome reuses an earlier harness's data folder (a restart).
        /// </summary>
        public static AddinHarness Start(string csvPath = null, Action<string> configure = null, string configHome = null)
        {
            var harness = new AddinHarness(configHome ?? Path.Combine(Path.GetTempPath(), "addin-test-" + Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(harness.Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", harness.ConfigHome);
            configure?.Invoke(harness.Root);
            // Unless a test names its gateway, the add-in's calls go to a closed loopback port,
            // never to the production host.
            string settingsPath = Path.Combine(harness.Root, "providers.json");
            JObject settings = File.Exists(settingsPath) ? JObject.Parse(File.ReadAllText(settingsPath)) : new JObject();
            if (settings["GatewayBaseUrl"] == null)
            {
                settings["GatewayBaseUrl"] = "http://127.0.0.2:9/v1";
                File.WriteAllText(settingsPath, settings.ToString());
            }

            UiThread.Invoke(new Action(() => harness.Run(csvPath)));
            harness._ready.Wait(TimeSpan.FromSeconds(60));
            if (harness._startError != null)
            {
                throw new InvalidOperationException("The add-in did not start.", harness._startError);
            }

            harness.Post(new { type = "pageReady" });
            harness.WaitForState(state => true);
            return harness;
        }

        /// <summary>
        /// Starts the add-in in developer mode (Direct access) with the catalog's LocalCodex model,
        /// whose address is the model stand-in's (LocalCodexStubFixture).
        /// </summary>
        public static AddinHarness StartDirect(object settings = null)
        {
            return Start(configure: root =>
            {
                File.WriteAllText(Path.Combine(root, "developer.mode"), string.Empty);
                JObject json = JObject.FromObject(new { DeveloperModeEnabled = true, ModelAccessMode = "Direct", PiaSelectedModelKey = "LocalCodex|gpt-5.4" });
                json.Merge(settings == null ? new JObject() : JObject.FromObject(settings));
                File.WriteAllText(Path.Combine(root, "providers.json"), json.ToString());
            });
        }

        /// <summary>
        /// One UI thread for the whole test run: under Mono, async continuations go back to the
        /// first WinForms thread, so every harness builds its add-in on that same thread.
        /// </summary>
        private static Control UiThread
        {
            get
            {
                lock (UiThreadSync)
                {
                    if (_uiThread == null)
                    {
                        var created = new ManualResetEventSlim();
                        var thread = new Thread(() =>
                        {
                            _uiThread = new Control();
                            _uiThread.CreateControl();
                            IntPtr handle = _uiThread.Handle;
                            created.Set();
                            Application.Run();
                        }) { IsBackground = true };
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                        created.Wait();
                    }

                    return _uiThread;
                }
            }
        }

        private void Run(string csvPath)
        {
            try
            {
                Excel = new Excel.Application();
                if (csvPath == null)
                {
                    Excel.Workbooks.Add();
                }
                else
                {
                    Excel.Workbooks.Open(csvPath);
                }

                EventHandler created = (sender, e) => _webView = _webView ?? (WebView2)sender;
                WebView2.InstanceCreated += created;
                _addIn = new ThisAddIn(Excel);
                _addIn.InitializeAndStart();
                WebView2.InstanceCreated -= created;
                Pane = (PiaGeneratedClassInMemoryCompileTestTaskPaneControl)_addIn.TaskPane.Control;
                _form = new Form { Width = 520, Height = 800 };
                _form.Controls.Add(Pane);
                _form.Shown += (sender, e) => WaitForPageThenSignal();
                _form.Show();
            }
            catch (Exception ex)
            {
                _startError = ex;
                _ready.Set();
            }
        }

        private void WaitForPageThenSignal()
        {
            var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (sender, e) =>
            {
                if (_webView?.DocumentHtml != null)
                {
                    timer.Stop();
                    _ready.Set();
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Delivers one web message as the page's window.chrome.webview.postMessage would.
        /// </summary>
        public void Post(object message)
        {
            string json = message as string ?? JObject.FromObject(message).ToString(Newtonsoft.Json.Formatting.None);
            Invoke(() => _webView.PostWebMessageFromPage(json));
        }

        public void Invoke(Action action)
        {
            _form.Invoke(action);
        }

        public T Invoke<T>(Func<T> func)
        {
            return (T)_form.Invoke(func);
        }

        /// <summary>
        /// Waits for a pushed state that matches; on time-out it fails with the last state.
        /// </summary>
        public JObject WaitForState(Func<JObject, bool> predicate, int timeoutMs = 20000)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            JObject state = null;
            while (DateTime.Now < deadline)
            {
                state = State;
                if (state != null && predicate(state))
                {
                    return state;
                }

                Thread.Sleep(50);
            }

            throw new TimeoutException("No matching state. Last state: " + (state?.ToString() ?? "(none)"));
        }

        public void Dispose()
        {
            try
            {
                Invoke(() =>
                {
                    _addIn.Stop();
                    _form.Close();
                });
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
