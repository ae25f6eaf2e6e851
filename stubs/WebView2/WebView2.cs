// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms.WebView2), whose browser
// runtime this machine lacks. It renders nothing: it keeps the last page it was given and every script
// it was asked to run, and lets a host deliver a message as the page's window.chrome.webview.postMessage
// would.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly List<string> _executedScripts = new List<string>();
        private volatile string _documentHtml;

        public WebView2()
        {
            InstanceCreated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised by every new WebView2 (the sender), so a host can find one that the add-in made
        /// inside a window it opened.
        /// </summary>
        public static event EventHandler InstanceCreated;

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>The last HTML given to NavigateToString.</summary>
        public string DocumentHtml
        {
            get { return _documentHtml; }
            internal set { _documentHtml = value; }
        }

        /// <summary>A copy of every script run on the page so far, oldest first.</summary>
        public IReadOnlyList<string> ExecutedScripts
        {
            get
            {
                lock (_executedScripts)
                {
                    return _executedScripts.ToArray();
                }
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2(this);
            }

            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent)
        {
            RequireCore().NavigateToString(htmlContent);
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            return RequireCore().ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Host side: the page posts a message. The json is what the page passed to postMessage,
        /// serialized (an object's JSON, or a JSON string literal). It is delivered on the UI thread.
        /// </summary>
        public void PostWebMessageFromPage(string json)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<string>(PostWebMessageFromPage), json);
                return;
            }

            if (DocumentHtml is null)
            {
                throw new InvalidOperationException("No page is loaded, so no page can post a message.");
            }

            RequireCore().DeliverWebMessage(json ?? throw new ArgumentNullException(nameof(json)));
        }

        internal void RecordScript(string script)
        {
            lock (_executedScripts)
            {
                _executedScripts.Add(script);
            }
        }

        private CoreWebView2 RequireCore()
        {
            return CoreWebView2 ?? throw new InvalidOperationException("CoreWebView2 is not initialized; call EnsureCoreWebView2Async first.");
        }
    }
}
