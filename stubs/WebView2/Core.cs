// Stand-in for the WebView2 browser core types (Microsoft.Web.WebView2.Core): the environment, the
// browser object behind a WebView2 control, its settings and its event arguments. The page state lives
// on the owning control (see WebView2.cs).
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        internal CoreWebView2Environment(string browserExecutableFolder, string userDataFolder)
        {
            BrowserExecutableFolder = browserExecutableFolder;
            UserDataFolder = userDataFolder;
        }

        public string BrowserExecutableFolder { get; }

        public string UserDataFolder { get; }

        /// <summary>Creates the user data folder, if one is given, as the browser would.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }

            return Task.FromResult(new CoreWebView2Environment(browserExecutableFolder, userDataFolder));
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;

        public bool AreDefaultContextMenusEnabled { get; set; } = true;

        public bool IsStatusBarEnabled { get; set; } = true;

        public bool IsZoomControlEnabled { get; set; } = true;

        /// <summary>When false, messages the page posts are dropped.</summary>
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _owner;

        internal CoreWebView2(WinForms.WebView2 owner, CoreWebView2Environment environment)
        {
            _owner = owner;
            Environment = environment;
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public CoreWebView2Environment Environment { get; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        /// <summary>
        /// Keeps the page on the owning control and reports the navigation as done: later on the UI
        /// thread when the control has a window, else at once.
        /// </summary>
        public void NavigateToString(string htmlContent)
        {
            _owner.DocumentHtml = htmlContent ?? throw new ArgumentNullException(nameof(htmlContent));
            var args = new CoreWebView2NavigationCompletedEventArgs(true);
            Action raise = () => NavigationCompleted?.Invoke(this, args);
            if (_owner.IsHandleCreated)
            {
                _owner.BeginInvoke(raise);
            }
            else
            {
                raise();
            }
        }

        /// <summary>Records the script on the owning control; the page returns nothing ("null").</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            _owner.RecordScript(javaScript ?? throw new ArgumentNullException(nameof(javaScript)));
            return Task.FromResult("null");
        }

        internal void DeliverWebMessage(string json)
        {
            if (Settings.IsWebMessageEnabled)
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
            }
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson)
        {
            WebMessageAsJson = webMessageAsJson;
        }

        public string WebMessageAsJson { get; }

        /// <summary>The posted string; throws ArgumentException when the page posted anything else.</summary>
        public string TryGetWebMessageAsString()
        {
            string json = WebMessageAsJson.Trim();
            if (json.Length < 2 || json[0] != '"')
            {
                throw new ArgumentException("The web message is not a string.");
            }

            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return (string)new DataContractJsonSerializer(typeof(string)).ReadObject(stream);
                }
            }
            catch (Exception exception) when (!(exception is ArgumentException))
            {
                throw new ArgumentException("The web message is not a valid JSON string.", exception);
            }
        }
    }
}
