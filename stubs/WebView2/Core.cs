// Stand-in for the WebView2 browser core types (Microsoft.Web.WebView2.Core): the environment, the
// browser object behind a WebView2 control and its event arguments. The page state lives
// on the owning control (see WebView2.cs).
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>Creates the user data folder, if one is given, as the browser would.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }

            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _owner;

        internal CoreWebView2(WinForms.WebView2 owner)
        {
            _owner = owner;
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>Keeps the page on the owning control.</summary>
        public void NavigateToString(string htmlContent)
        {
            _owner.DocumentHtml = htmlContent ?? throw new ArgumentNullException(nameof(htmlContent));
        }

        /// <summary>Records the script on the owning control; the page returns nothing ("null").</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            _owner.RecordScript(javaScript ?? throw new ArgumentNullException(nameof(javaScript)));
            return Task.FromResult("null");
        }

        internal void DeliverWebMessage(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson)
        {
            WebMessageAsJson = webMessageAsJson;
        }

        public string WebMessageAsJson { get; }
    }
}
