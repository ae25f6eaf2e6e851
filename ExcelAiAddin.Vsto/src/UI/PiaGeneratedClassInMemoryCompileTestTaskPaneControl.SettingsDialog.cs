/*
 * Runs the pane's settings window, a separate modeless form with its own WebView2 page that
 * exchanges JSON messages with this control. OpenSettingsDialog does one of three things: it
 * defers the request until the pane's page is ready, brings an open window to the front, or
 * creates a new window through OpenPiaWebDialog. OpenPiaWebDialog's asynchronous setup attaches
 * the message handler and then loads the HTML. HandlePiaSettingsDialogMessage dispatches on the
 * message's type. A pageReady message pulls the state, save messages write into the shared
 * _settings and refresh the pane, and other types test the gateway or manage the backup folder.
 * Replies reach the page by running script that calls functions on its window object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Configuration;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExcelAiAddin.Vsto.UI;

public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
{
    /// <summary>
    /// The open settings window's WebView2, or null when no window is open. The form's closed
    /// callback resets it, which lets the next OpenSettingsDialog create a fresh window instead of
    /// activating a disposed one.
    /// </summary>
    private WebView2? _piaSettingsDialogWebView;
    /// <summary>
    /// Set when settings are requested before the pane's page is ready. TryOpenPendingWebDialogs
    /// clears it and opens the window later.
    /// </summary>
    private bool _pendingPiaSettingsDialog;
    /// <summary>
    /// The same kind of deferral for the prompt history window, which is reopened with
    /// _piaPromptHistoryDialogLimit.
    /// </summary>
    private bool _pendingPiaPromptHistoryDialog;

    /// <summary>
    /// Opens the settings window, or brings the open one to the front. A request made before the
    /// pane's own page is ready is kept and served by TryOpenPendingWebDialogs.
    /// </summary>
    private void OpenSettingsDialog()
    {
        if (!_webViewPageReady)
        {
            _pendingPiaSettingsDialog = true;
            return;
        }

        // Only one settings window exists at a time, so a second request just activates the form
        // that hosts the view.
        if (_piaSettingsDialogWebView is not null)
        {
            _piaSettingsDialogWebView.FindForm()?.Activate();
            return;
        }

        // The returned view's CoreWebView2 is not ready yet, because initialization finishes
        // later. Any state push sent before then is dropped, and the page's own pageReady message
        // fetches the state instead.
        _piaSettingsDialogWebView = OpenPiaWebDialog(
            UiText.T(_uiLanguage, "设置", "Settings"),
            BuildPiaSettingsDialogHtml(),
            HandlePiaSettingsDialogMessage,
            () => _piaSettingsDialogWebView = null);
    }

    /// <summary>
    /// Opens the dialogs that were asked for while the pane's page was not ready yet. It runs after
    /// each state push, which happens only once that page is ready.
    /// </summary>
    private void TryOpenPendingWebDialogs()
    {
        if (_pendingPiaSettingsDialog)
        {
            // The flag is cleared before the call, so serving the request cannot leave it set for
            // the next state push.
            _pendingPiaSettingsDialog = false;
            OpenSettingsDialog();
        }

        if (_pendingPiaPromptHistoryDialog)
        {
            _pendingPiaPromptHistoryDialog = false;
            ShowPiaPromptHistoryDialog(_piaPromptHistoryDialogLimit);
        }
    }

    /// <summary>
    /// A modeless window on the pane's UI thread holding its own WebView2 with the page. Each
    /// message the page posts reaches the handler parsed; onClosed runs when the window closes.
    /// </summary>
    private WebView2 OpenPiaWebDialog(string title, string html, Action<JObject> handler, Action onClosed)
    {
        var form = new Form
        {
            Text = title,
            Width = 980,
            Height = 700,
            StartPosition = FormStartPosition.CenterScreen,
            ShowInTaskbar = false
        };
        var webView = new WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(webView);
        // Runs the caller's cleanup, here the reset of _piaSettingsDialogWebView, once the window
        // is gone.
        form.FormClosed += (sender, e) => onClosed();
        form.Show();
        // Not awaited, so the window appears at once. Initialization failures are only logged
        // inside and never reach the caller.
        InitializePiaDialogWebViewAsync(webView, html, handler);
        return webView;
    }

    private async Task InitializePiaDialogWebViewAsync(WebView2 webView, string html, Action<JObject> handler)
    {
        try
        {
            // The same user data folder as the pane, so both views share one browser environment.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(_paths.Root, "WebView2")).ConfigureAwait(true);
            // ConfigureAwait(true) keeps the continuations on the UI thread, where the WebView2
            // and form calls below must run.
            await webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
            // The handler is attached before navigation, so the page's first pageReady message
            // cannot be missed.
            webView.CoreWebView2.WebMessageReceived += (sender, e) =>
            {
                try
                {
                    // A posted value that is not a JSON object fails to parse. The exception is
                    // logged here, and the window keeps running.
                    handler(JObject.Parse(e.WebMessageAsJson));
                }
                catch (Exception exception)
                {
                    AddLog("error", "处理对话框消息失败。", exception.ToString());
                }
            };
            webView.NavigateToString(html);
        }
        catch (Exception exception)
        {
            AddLog("error", "对话框 WebView2 初始化失败。", exception.Message);
        }
    }

    private void HandlePiaSettingsDialogMessage(JObject message)
    {
        // A missing type becomes empty, matches no branch, and the message is ignored. Type names
        // are compared without regard to case.
        string type = message.Value<string>("type") ?? string.Empty;
        if (string.Equals(type, "pageReady", StringComparison.OrdinalIgnoreCase))
        {
            SendPiaSettingsDialogState(null);
        }
        else if (string.Equals(type, "savePiaSettingsDialog", StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "saveAndClosePiaSettingsDialog", StringComparison.OrdinalIgnoreCase))
        {
            // The pane's own page is refreshed after the save. The window then either closes or
            // receives the new state with a "saved" toast.
            SavePiaSettingsFromDialog(message);
            SyncStateToWebView();
            if (string.Equals(type, "saveAndClosePiaSettingsDialog", StringComparison.OrdinalIgnoreCase))
            {
                _piaSettingsDialogWebView?.FindForm()?.Close();
            }
            else
            {
                SendPiaSettingsDialogState(UiText.T(_uiLanguage, "设置已保存。", "Settings saved."));
            }
        }
        else if (string.Equals(type, "testPiaGateway", StringComparison.OrdinalIgnoreCase))
        {
            // Not awaited. The outcome reaches the page later through receivePiaGatewayTestResult.
            TestPiaGatewayFromSettingsDialogAsync(message.Value<string>("gatewayBaseUrl"), message.Value<string>("gatewayApiKey"));
        }
        else if (string.Equals(type, "closeSettings", StringComparison.OrdinalIgnoreCase))
        {
            _piaSettingsDialogWebView?.FindForm()?.Close();
        }
        else if (string.Equals(type, "openPiaBackupDirectory", StringComparison.OrdinalIgnoreCase))
        {
            string directory = GetEffectivePiaBackupDirectory();
            // The folder is created first so Explorer opens an existing folder even before any
            // backup has been written.
            Directory.CreateDirectory(directory);
            OpenPathInExplorer(directory);
        }
        else if (string.Equals(type, "choosePiaBackupDirectory", StringComparison.OrdinalIgnoreCase))
        {
            // Starts from the stored setting, or from nothing when unset, and is shown modally
            // over the settings window.
            using (var dialog = new FolderBrowserDialog { SelectedPath = _settings.PiaBackupDirectory ?? string.Empty })
            {
                if (dialog.ShowDialog(_piaSettingsDialogWebView?.FindForm()) == DialogResult.OK)
                {
                    SavePiaBackupDirectory(dialog.SelectedPath);
                }
            }
        }
        else if (string.Equals(type, "resetPiaBackupDirectory", StringComparison.OrdinalIgnoreCase))
        {
            // An empty value makes GetEffectivePiaBackupDirectory fall back to the data folder's
            // backups directory.
            SavePiaBackupDirectory(string.Empty);
        }
    }

    /// <summary>
    /// The folder backups go to: the setting, or the data folder's backups when it is blank.
    /// </summary>
    private string GetEffectivePiaBackupDirectory()
    {
        // Whitespace counts as blank. For example, a setting of "  " yields _paths.BackupsDir.
        return string.IsNullOrWhiteSpace(_settings.PiaBackupDirectory) ? _paths.BackupsDir : _settings.PiaBackupDirectory;
    }

    /// <summary>
    /// The settings page reads the pane's own state plus the providers of the effective access
    /// mode (the direct ones only in developer Direct mode) and a toast.
    /// </summary>
    private void SendPiaSettingsDialogState(string? toastMessage)
    {
        // Returns when the window is closed or its WebView2 is not initialized yet.
        if (_piaSettingsDialogWebView?.CoreWebView2 is null)
        {
            return;
        }

        // Uses the pane's JsonSettings so the property names match the state the pane page
        // receives.
        JsonSerializer serializer = JsonSerializer.Create(JsonSettings);
        JObject state = JObject.FromObject(BuildState(), serializer);
        // Replaces the full provider list that BuildState returns with the list filtered by the
        // effective access mode.
        state["providers"] = JArray.FromObject(ModelAccessModeResolver.FilterProviders(_settings.Providers, GetPiaEffectiveModelAccessMode()), serializer);
        state["toastMessage"] = toastMessage ?? string.Empty;
        // The guard in the script makes the call do nothing if the page has not defined the
        // receiver yet. The compact JSON object is valid JavaScript as written.
        _piaSettingsDialogWebView.ExecuteScriptAsync("window.receivePiaSettingsState && window.receivePiaSettingsState(" + state.ToString(Formatting.None) + ");");
    }

    /// <summary>
    /// One save through the store for all the page's fields. The store keeps neither speech
    /// credentials nor the provider list on disk (both come from the catalog at each load), so the
    /// Aliyun fields and the edited provider are applied after the save and hold for this session.
    /// </summary>
    private void SavePiaSettingsFromDialog(JObject message)
    {
        // A field the page did not send comes back as null and keeps the current value, while an
        // empty string overwrites it. The backup folder is also trimmed and never ends up null.
        _settings.PiaBackupDirectory = (message.Value<string>("piaBackupDirectory") ?? _settings.PiaBackupDirectory ?? string.Empty).Trim();
        _settings.GatewayBaseUrl = message.Value<string>("gatewayBaseUrl") ?? _settings.GatewayBaseUrl;
        _settings.GatewayApiKey = message.Value<string>("gatewayApiKey") ?? _settings.GatewayApiKey;
        _settings.GatewayModel = message.Value<string>("gatewayModel") ?? _settings.GatewayModel;
        _settings.DeveloperModeEnabled = message.Value<bool?>("developerModeEnabled") ?? _settings.DeveloperModeEnabled;
        // The access mode changes only when a non-blank value is sent, and it is normalized before
        // storing.
        if (!string.IsNullOrWhiteSpace(message.Value<string>("modelAccessMode")))
        {
            _settings.ModelAccessMode = ModelAccessModes.Normalize(message.Value<string>("modelAccessMode"));
        }

        // Creates any missing speech objects before the Enabled flag is assigned through them.
        _settings.Speech = _settings.Speech ?? new SpeechSettings();
        _settings.Speech.Aliyun = _settings.Speech.Aliyun ?? new AliyunSpeechProviderSettings();
        _settings.Speech.Aliyun.Enabled = message.Value<bool?>("speechEnabled") ?? _settings.Speech.Aliyun.Enabled;
        SavePiaSettings(
            message.Value<int?>("runTimeoutSeconds"),
            message.Value<int?>("aiApiTimeoutSeconds"),
            message.Value<double?>("temperature"),
            message.Value<string>("thinkingMode"),
            logAction: "settingsDialog",
            autoBackupEnabled: message.Value<bool?>("autoBackupEnabled"),
            pageTheme: message.Value<string>("pageTheme"),
            showPaneOnStartup: message.Value<bool?>("showPaneOnStartup"),
            uiLanguage: message.Value<string>("uiLanguage"));

        AliyunSpeechProviderSettings aliyun = _settings.Speech.Aliyun;
        aliyun.AppKey = message.Value<string>("aliyunAppKey") ?? aliyun.AppKey;
        aliyun.Token = message.Value<string>("aliyunToken") ?? aliyun.Token;
        aliyun.TokenEndpoint = message.Value<string>("aliyunTokenEndpoint") ?? aliyun.TokenEndpoint;
        // Unlike the fields above, a blank WebSocket URL keeps the old value, and a non-blank one
        // is trimmed.
        aliyun.WebSocketUrl = string.IsNullOrWhiteSpace(message.Value<string>("aliyunWebSocketUrl")) ? aliyun.WebSocketUrl : message.Value<string>("aliyunWebSocketUrl")!.Trim();
        string providerName = (message.Value<string>("providerName") ?? string.Empty).Trim();
        // Edits a provider only when saveProvider is true. Gateway providers are excluded, and the
        // first case-insensitive name match wins. When nothing matches, no provider changes.
        ProviderDefinition? provider = message.Value<bool?>("saveProvider") == true
            ? _settings.Providers.FirstOrDefault(x => !ModelAccessModeResolver.IsGatewayProvider(x) && string.Equals(x.ProviderName, providerName, StringComparison.OrdinalIgnoreCase))
            : null;
        if (provider is not null)
        {
            provider.ProviderType = message.Value<string>("providerType") ?? provider.ProviderType;
            provider.Model = message.Value<string>("providerModel") ?? provider.Model;
            provider.BaseUrl = message.Value<string>("providerBaseUrl") ?? provider.BaseUrl;
            provider.ApiKey = message.Value<string>("providerApiKey") ?? provider.ApiKey;
            provider.Enabled = message.Value<bool?>("providerEnabled") ?? provider.Enabled;
            provider.Selectable = message.Value<bool?>("providerSelectable") ?? provider.Selectable;
        }

        // Applies the in-memory settings, including the post-save Aliyun and provider edits, for
        // the rest of this session.
        ApplySettings(_settings);
    }

    private void SavePiaBackupDirectory(string directory)
    {
        try
        {
            // Any failure in the save, the pane refresh or the state push is logged with its
            // message only.
            _settings.PiaBackupDirectory = directory;
            SaveAndApplySettings();
            SyncStateToWebView();
            SendPiaSettingsDialogState(UiText.T(_uiLanguage, "备份目录已更新。", "Backup folder updated."));
        }
        catch (Exception exception)
        {
            AddLog("error", "保存备份目录失败。", exception.Message);
        }
    }

    /// <summary>
    /// Calls the gateway's auth/options with the address and key the page holds (saved or not),
    /// after the same address rewrite the store applies, and reports the outcome to the page.
    /// </summary>
    private async Task TestPiaGatewayFromSettingsDialogAsync(string? baseUrl, string? apiKey)
    {
        ProviderDefinition configured = ResolveGatewayProviderForPiaAuth();
        var gateway = new ProviderDefinition
        {
            ProviderName = configured.ProviderName,
            ProviderType = configured.ProviderType,
            BaseUrl = ProviderCatalog.NormalizeGatewayBaseUrlForCurrentBuild(string.IsNullOrWhiteSpace(baseUrl) ? configured.BaseUrl : baseUrl),
            ApiKey = string.IsNullOrWhiteSpace(apiKey) ? configured.ApiKey : apiKey!.Trim(),
            Model = configured.Model,
            Enabled = true,
            Selectable = true
        };
        string endpoint = gateway.BaseUrl.TrimEnd('/') + "/auth/options";
        Stopwatch stopwatch = Stopwatch.StartNew();
        object result;
        try
        {
            // After 20 seconds the token cancels the call, and the resulting
            // OperationCanceledException is reported as a timeout.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                await _gatewayEmailAuthClient.GetAuthOptionsAsync(gateway, BuildGatewayClientContextForGateway(false), timeout.Token).ConfigureAwait(true);
            }

            // The status 200 is set whenever the call returns without throwing; it is not read
            // from a response.
            result = new { success = true, message = UiText.T(_uiLanguage, "中心网关连接正常。", "Gateway is reachable."), endpoint, httpStatusCode = 200, elapsedMilliseconds = stopwatch.ElapsedMilliseconds };
        }
        catch (Exception exception)
        {
            // Null when no gateway auth exception with a status is found in the chain.
            int? status = FindGatewayAuthException(exception)?.StatusCode;
            string reason = exception is OperationCanceledException ? "请求超时。" : FormatGatewayAuthExceptionMessage(exception);
            result = new { success = false, message = UiText.T(_uiLanguage, "中心网关验证失败：", "Gateway test failed: ") + reason, endpoint, httpStatusCode = status, elapsedMilliseconds = stopwatch.ElapsedMilliseconds };
            AddLog("warning", "中心网关验证失败。", endpoint + Environment.NewLine + exception.Message);
        }

        // The result is sent on both outcomes. If the window has closed meanwhile, nothing is
        // sent.
        _piaSettingsDialogWebView?.ExecuteScriptAsync("window.receivePiaGatewayTestResult && window.receivePiaGatewayTestResult(" + JsonConvert.SerializeObject(result) + ");");
    }
}
