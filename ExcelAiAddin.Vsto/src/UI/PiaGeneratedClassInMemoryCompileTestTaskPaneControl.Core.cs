/*
 * Builds the task pane as a WinForms control that hosts a WebView2 page. The constructor loads
 * settings from ProviderSettingsStore, opens the optional SQLite audit log and restores the
 * gateway session. It then starts WebView2 without waiting and navigates it to HTML built in
 * memory. Setting changes write into _settings and go through SaveAndApplySettings, which saves,
 * reloads and copies the normalised values into the working fields. BuildState collects those
 * fields, the model options and the gateway account state into one dictionary for the page. The
 * last helpers gather compiler references and format diagnostics for compiling generated source.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Contracts.Intent;
using ExcelAiAddin.Contracts.Models;
using ExcelAiAddin.Contracts.Selection;
using ExcelAiAddin.Core.Configuration;
using ExcelAiAddin.Core.Services;
using ExcelAiAddin.Core.Speech;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAiAddin.Vsto.UI
{
    /// <summary>
    /// The pane's core: its construction on the host's Excel application, the WebView2 page, the
    /// state pushed to that page, and the settings it keeps through ProviderSettingsStore.
    /// </summary>
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
    {
        /// <summary>
        /// The class the system prompt and the template ask for; other classes are accepted only
        /// when exactly one of them has a Run method.
        /// </summary>
        private const string ExpectedGeneratedTypeName = "PiaGeneratedOperation";
        private const string PiaAiConversationLogFileName = "pia-ai-conversation.ndjson";
        private const int PiaAiLogPreviewMaxLength = 160;
        private const int PiaInlineAiLogSectionMaxLength = 20000;
        /// <summary>
        /// ApplySettings falls back to this endpoint whenever the stored speech settings leave the
        /// WebSocket URL blank. It is also the field's value before any settings are applied.
        /// </summary>
        private const string DefaultAliyunSpeechWebSocketUrl = "wss://nls-gateway.cn-shanghai.aliyuncs.com/ws/v1";

        /// <summary>
        /// The pane holds this source in _generatedSource until something replaces it. It is a
        /// class named as ExpectedGeneratedTypeName with a Run(Excel.Application) method that
        /// writes a text into cell A1 of the active sheet, and its lines end in CRLF.
        /// </summary>
        private const string DefaultPiaOperationTemplate =
            "using System;\r\n" +
            "using Excel = Microsoft.Office.Interop.Excel;\r\n" +
            "\r\n" +
            "public class PiaGeneratedOperation\r\n" +
            "{\r\n" +
            "    public void Run(Excel.Application app)\r\n" +
            "    {\r\n" +
            "        Excel.Worksheet sheet = (Excel.Worksheet)app.ActiveSheet;\r\n" +
            "        Excel.Range cell = (Excel.Range)sheet.Cells[1, 1];\r\n" +
            "        cell.Value2 = \"Excel AI\";\r\n" +
            "    }\r\n" +
            "}\r\n";

        /// <summary>
        /// Used when the gateway state is merged into the page state. Property names come out in
        /// camelCase, and a reference loop is skipped instead of ending serialization with an
        /// error.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        /// <summary>
        /// Both static members are shared by every pane instance in the process, not kept per pane.
        /// </summary>
        private static readonly object PiaAiConversationLogSync = new object();
        private static int _piaAiGlobalCallSerial;

        private readonly Excel.Application _excelApplication;
        private readonly AppPaths _paths;
        private readonly ProviderSettingsStore _settingsStore;
        /// <summary>
        /// The gateway sign-in, entitlement and support clients are all built on this one client.
        /// With an infinite timeout the client itself never ends a request; the AI API timeout
        /// setting is held apart in _piaAiApiTimeoutSeconds.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly SqliteAuditLogService _archiveLogService;
        private readonly GatewayEmailAuthClient _gatewayEmailAuthClient;
        /// <summary>
        /// Task log entries, sent to the page as the logs field of every state.
        /// </summary>
        private readonly List<PiaGeneratedClassInMemoryCompileTestLogEntry> _logs = new List<PiaGeneratedClassInMemoryCompileTestLogEntry>();
        private readonly Label _webHostStatusLabel;
        private readonly WebView2 _webView;
        /// <summary>
        /// Set only once the WebView2 core exists and the message handler is attached, just before
        /// navigation.
        /// </summary>
        private bool _webViewReady;
        private bool _webViewPageReady;

        private ProviderSettings _settings;
        private string _uiLanguage = UiLanguage.Chinese;
        private string _statusText = string.Empty;
        private bool _isBusy;
        private string _piaWorkState = "idle";
        /// <summary>
        /// Starts as the template, and BuildState sends it as generatedSource.
        /// </summary>
        private string _generatedSource = DefaultPiaOperationTemplate;
        private bool _lastGenerateCompileSuccess;
        /// <summary>
        /// Working copies that ApplySettings refreshes from _settings after every load or save.
        /// </summary>
        private int _piaRunTimeoutSeconds;
        private int _piaAiApiTimeoutSeconds;
        private double _piaTemperature;
        private string _latestPiaAuditHtmlPath = string.Empty;
        private BackupSnapshot _latestWorkbookBackup;

        private bool _modelTestBusy;
        private string _modelTestSelectedModelKey = string.Empty;
        private string _modelTestStatus = string.Empty;
        private string _modelTestPrompt = "你好，请用一句话介绍你自己。";
        private string _modelTestOutput = string.Empty;

        private PiaBusinessScopeConfirmation _pendingBusinessScopeConfirmation;
        private IReadOnlyList<ChatImageAttachment> _pendingPiaImageAttachments = Array.Empty<ChatImageAttachment>();
        private IReadOnlyList<ChatFileAttachment> _pendingPiaFileAttachments = Array.Empty<ChatFileAttachment>();
        private PiaIntentRoutingDecision _pendingPiaIntentDecision;

        private string _gatewayAuthStatus = string.Empty;
        private GatewayAuthOptionsResult _gatewayAuthOptions;
        private bool _gatewayAuthOperationInFlight;

        /// <summary>
        /// Speech calls have a separate client with a 15-second limit, unlike _httpClient, which
        /// has none.
        /// </summary>
        private readonly HttpClient _speechHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly object _speechSessionSync = new object();
        private readonly object _speechTokenSync = new object();
        private AliyunRealtimeSpeechSession _speechSession;
        private bool _speechAliyunEnabled;
        private string _speechAliyunAppKey = string.Empty;
        private string _speechAliyunToken = string.Empty;
        private string _speechAliyunTokenEndpoint = string.Empty;
        private string _speechAliyunWebSocketUrl = DefaultAliyunSpeechWebSocketUrl;
        /// <summary>
        /// The cached token is kept with an endpoint and an optional expiry, separately from the
        /// configured token in _speechAliyunToken.
        /// </summary>
        private string _speechCachedToken = string.Empty;
        private string _speechCachedTokenEndpoint = string.Empty;
        private DateTimeOffset? _speechCachedTokenExpiresAtUtc;
        private bool _speechRecording;
        private string _speechStatusText = string.Empty;
        private string _speechLiveText = string.Empty;
        private string _speechCommittedText = string.Empty;
        private int _speechCommitVersion;

        /// <summary>The setting that says whether Excel shows the pane when it starts.</summary>
        internal bool ShowPaneOnStartup => _settings.PiaShowPaneOnStartup;

        /// <summary>
        /// Order matters here. Settings are applied first because later steps read _settings. The
        /// gateway session is restored before the page starts, so the first state already carries
        /// it. The WebView2 start comes last and is not awaited, so the constructor returns while
        /// the browser loads.
        /// </summary>
        public PiaGeneratedClassInMemoryCompileTestTaskPaneControl(Excel.Application excelApplication)
        {
            _excelApplication = excelApplication ?? throw new ArgumentNullException(nameof(excelApplication));
            _paths = new AppPaths(null);
            _settingsStore = new ProviderSettingsStore(_paths);
            ApplySettings(_settingsStore.Load());
            _gatewayEmailAuthClient = new GatewayEmailAuthClient(_httpClient);
            // A log database that cannot be opened only produces a warning entry, and construction
            // goes on.
            if (!SqliteAuditLogService.TryCreate(_paths, out _archiveLogService, out string auditError))
            {
                AddLog("warning", "本地日志数据库不可用。", auditError);
            }

            Dock = DockStyle.Fill;
            _webHostStatusLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "正在加载界面..."
            };
            // Both controls fill the pane; the label carries the loading text until
            // InitializeWebViewAsync hides it once the browser core is ready.
            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
            Controls.Add(_webHostStatusLabel);
            RestorePiaGatewaySessionOnStartup();
            InitializeWebViewAsync();
        }

        /// <summary>
        /// This is async void, so the constructor does not wait for it. An exception leaving an
        /// async void method cannot be caught by the caller, so every failure is caught here and
        /// handed to ShowInitializationFailure. ConfigureAwait(true) resumes on the UI thread,
        /// where the control calls after each await must run.
        /// </summary>
        private async void InitializeWebViewAsync()
        {
            try
            {
                // A null browser folder makes WebView2 use the installed runtime; the user data
                // folder is a WebView2 directory under the add-in's data root.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                    null,
                    Path.Combine(_paths.Root, "WebView2")).ConfigureAwait(true);
                await _webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
                // The handler is attached and the ready flag set before navigation, so messages
                // the page sends while loading are received.
                _webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
                _webViewReady = true;
                _webHostStatusLabel.Visible = false;
                _webView.NavigateToString(InjectPiaPageAssets(BuildHtml()));
            }
            catch (Exception ex)
            {
                ShowInitializationFailure(ex.Message);
            }
        }

        /// <summary>
        /// Copies the stored settings into the pane's working fields.
        /// </summary>
        private void ApplySettings(ProviderSettings settings)
        {
            // A null settings object becomes defaults, so _settings is not null after this call.
            _settings = settings ?? new ProviderSettings();
            _uiLanguage = UiLanguage.Normalize(_settings.UiLanguage);
            _piaRunTimeoutSeconds = _settings.PiaRunTimeoutSeconds;
            _piaAiApiTimeoutSeconds = _settings.PiaAiApiTimeoutSeconds;
            _piaTemperature = _settings.PiaTemperature;
            // A missing speech section reads as a fresh AliyunSpeechProviderSettings, and null
            // strings become empty, so the speech fields get empty strings instead of null.
            AliyunSpeechProviderSettings aliyun = _settings.Speech?.Aliyun ?? new AliyunSpeechProviderSettings();
            _speechAliyunEnabled = aliyun.Enabled;
            _speechAliyunAppKey = aliyun.AppKey ?? string.Empty;
            _speechAliyunToken = aliyun.Token ?? string.Empty;
            _speechAliyunTokenEndpoint = aliyun.TokenEndpoint ?? string.Empty;
            // A blank stored URL, e.g. "  ", falls back to the default endpoint.
            _speechAliyunWebSocketUrl = string.IsNullOrWhiteSpace(aliyun.WebSocketUrl) ? DefaultAliyunSpeechWebSocketUrl : aliyun.WebSocketUrl;
        }

        /// <summary>
        /// Saves the settings and reloads them, so the pane holds what the store normalised. The
        /// store puts the catalog's speech settings and providers back, so what the settings page
        /// applied to them for this session is carried over (the gateway entry comes from the store).
        /// </summary>
        private void SaveAndApplySettings()
        {
            // Speech and providers are captured before saving, because the reload below replaces
            // them with the store's own versions.
            SpeechSettings speech = _settings.Speech;
            List<ProviderDefinition> providers = _settings.Providers ?? new List<ProviderDefinition>();
            _settingsStore.Save(_settings);
            ProviderSettings loaded = _settingsStore.Load();
            loaded.Speech = speech ?? loaded.Speech;
            // Each loaded provider is kept if it is the gateway entry; otherwise it is replaced by
            // the in-session provider of the same ProviderName, when one exists. Example: loaded
            // [gateway, A with model x] and session [A with model y] give [gateway, A with model
            // y]. A session provider whose name the store does not return is dropped.
            loaded.Providers = loaded.Providers.Select(x => ModelAccessModeResolver.IsGatewayProvider(x) ? x : providers.FirstOrDefault(p => p?.ProviderName == x.ProviderName) ?? x).ToList();
            ApplySettings(loaded);
        }

        private void SavePiaSettings(
            int? runTimeoutSeconds,
            int? aiApiTimeoutSeconds,
            double? temperature,
            string thinkingMode,
            string logAction,
            bool? autoBackupEnabled = null,
            string pageTheme = null,
            bool? showPaneOnStartup = null,
            string uiLanguage = null)
        {
            try
            {
                // The store lets the Operation values win when it normalises, so each setting is
                // written to both of its fields.
                _settings.PiaRunTimeoutSeconds = _settings.OperationRunTimeoutSeconds = runTimeoutSeconds ?? _settings.PiaRunTimeoutSeconds;
                // A null argument keeps the current value; the same holds for each nullable
                // parameter below.
                _settings.PiaAiApiTimeoutSeconds = _settings.OperationAiApiTimeoutSeconds = aiApiTimeoutSeconds ?? _settings.PiaAiApiTimeoutSeconds;
                _settings.PiaTemperature = _settings.OperationTemperature = temperature ?? _settings.PiaTemperature;
                // A blank mode leaves both the mode and the thinking flag unchanged. Otherwise the
                // flag is true only for reasoning or hybrid, in any case: " Hybrid " is stored as
                // "Hybrid" with thinking enabled, while "speed" turns it off.
                if (!string.IsNullOrWhiteSpace(thinkingMode))
                {
                    _settings.PiaThinkingMode = _settings.OperationThinkingMode = thinkingMode.Trim();
                    // The store turns an unknown mode into "speed".
                    _settings.PiaThinkingEnabled = _settings.OperationThinkingEnabled =
                        string.Equals(_settings.PiaThinkingMode, "reasoning", StringComparison.OrdinalIgnoreCase) || string.Equals(_settings.PiaThinkingMode, "hybrid", StringComparison.OrdinalIgnoreCase);
                }

                _settings.PiaAutoBackupEnabled = _settings.OperationAutoBackupEnabled = autoBackupEnabled ?? _settings.PiaAutoBackupEnabled;
                // A blank theme or language keeps the stored value; a given one is trimmed.
                _settings.PiaPageTheme = string.IsNullOrWhiteSpace(pageTheme) ? _settings.PiaPageTheme : pageTheme.Trim();
                _settings.PiaShowPaneOnStartup = showPaneOnStartup ?? _settings.PiaShowPaneOnStartup;
                _settings.UiLanguage = string.IsNullOrWhiteSpace(uiLanguage) ? _settings.UiLanguage : uiLanguage.Trim();
                SaveAndApplySettings();
                // The log text names the mode in lower case. Reasoning and hybrid get their own
                // words, and any other mode is reported as speed mode. Without a logAction the
                // entry has no detail.
                string mode = (_settings.PiaThinkingMode ?? string.Empty).Trim().ToLowerInvariant();
                AddLog("success", logAction == "thinkingModeChanged" ? "执行策略切换到 " + (mode == "reasoning" ? "推理" : mode == "hybrid" ? "综合" : "速度") + "模式。" : "设置已保存。", logAction == null ? null : "操作: " + logAction);
            }
            catch (Exception ex)
            {
                AddLog("error", "保存设置失败。", ex.Message);
            }
        }

        private void SaveSpeechEnabledSetting(bool? speechEnabled)
        {
            // Nothing is saved when the page sends no value or the value already in effect.
            if (speechEnabled == null || speechEnabled.Value == _speechAliyunEnabled)
            {
                return;
            }

            try
            {
                // Missing speech and provider sections are created, so the flag has somewhere to
                // live before saving.
                _settings.Speech = _settings.Speech ?? new SpeechSettings();
                _settings.Speech.Aliyun = _settings.Speech.Aliyun ?? new AliyunSpeechProviderSettings();
                _settings.Speech.Aliyun.Enabled = speechEnabled.Value;
                SaveAndApplySettings();
            }
            catch (Exception ex)
            {
                AddLog("error", "保存语音设置失败。", ex.Message);
            }
        }

        private void SavePiaDeveloperSettings(bool? developerModeEnabled, string modelAccessMode)
        {
            try
            {
                _settings.DeveloperModeEnabled = developerModeEnabled ?? _settings.DeveloperModeEnabled;
                if (!string.IsNullOrWhiteSpace(modelAccessMode))
                {
                    _settings.ModelAccessMode = ModelAccessModes.Normalize(modelAccessMode);
                }

                SaveAndApplySettings();
                // The log shows the mode the resolver derives from the settings and the app paths,
                // which can differ from the stored ModelAccessMode.
                AddLog("success", "开发者设置已保存。", "模型访问模式: " + GetPiaEffectiveModelAccessMode());
            }
            catch (Exception ex)
            {
                AddLog("error", "保存开发者设置失败。", ex.Message);
            }
        }

        /// <summary>
        /// With persist false the switch changes only the in-memory settings. If saving fails,
        /// _settings still holds the new value but no info entry is logged.
        /// </summary>
        private void SetPiaAutoRunEnabled(bool enabled, bool persist, bool writeLog)
        {
            _settings.PiaAutoRunEnabled = _settings.OperationAutoRunEnabled = enabled;
            if (persist)
            {
                try
                {
                    SaveAndApplySettings();
                }
                catch (Exception ex)
                {
                    AddLog("error", "保存自动运行设置失败。", ex.Message);
                    return;
                }
            }

            if (writeLog)
            {
                AddLog("info", "自动执行开关已保存。", enabled ? "已开启自动运行。" : "已关闭自动运行。");
            }
        }

        private string GetPiaEffectiveModelAccessMode()
        {
            return ModelAccessModeResolver.GetEffectiveModelAccessMode(_settings, _paths);
        }

        /// <summary>
        /// One option per model name of each enabled provider of the effective access mode.
        /// </summary>
        private List<PiaModelOption> BuildPiaModelOptions()
        {
            // Disabled providers are left out, while enabled ones that are not selectable stay
            // with IsSelectable false. Example: an enabled provider whose Model field lists two
            // names gives two options, each keyed by BuildModelOptionKey from the provider and one
            // name.
            return ModelAccessModeResolver.FilterProviders(_settings.Providers, GetPiaEffectiveModelAccessMode())
                .Where(x => x.Enabled)
                .SelectMany(provider => ParseProviderModelNames(provider.Model).Select(model => new PiaModelOption
                {
                    Key = BuildModelOptionKey(provider.ProviderName, model),
                    ProviderName = provider.ProviderName,
                    ModelName = model,
                    DisplayName = model,
                    IsSelectable = IsProviderSelectable(provider)
                }))
                .ToList();
        }

        /// <summary>
        /// The selected option, or the first selectable one when the stored key names no option.
        /// </summary>
        private PiaModelOption ResolveSelectedPiaModelOption(List<PiaModelOption> options)
        {
            // With no selectable option at all the result is null, and BuildState then sends empty
            // selection fields.
            return FindSelectablePiaModelOption(options, _settings.PiaSelectedModelKey)
                ?? options.FirstOrDefault(x => x.IsSelectable);
        }

        private static PiaModelOption FindSelectablePiaModelOption(List<PiaModelOption> options, string modelKey)
        {
            // Keys are matched exactly, with case, and only among selectable options.
            return options.FirstOrDefault(x => x.IsSelectable && string.Equals(x.Key, modelKey, StringComparison.Ordinal));
        }

        private void SelectPiaModelByKey(string modelKey, bool persist)
        {
            // Options are rebuilt from the current settings, so a key the page kept from an older
            // list is checked again. A null or blank key matches nothing and only logs a warning.
            PiaModelOption option = FindSelectablePiaModelOption(BuildPiaModelOptions(), (modelKey ?? string.Empty).Trim());
            if (option == null)
            {
                AddLog("warning", "所选模型不可用。", modelKey);
                return;
            }

            // Written to both the Pia and Operation fields, as SavePiaSettings does for its
            // settings.
            _settings.PiaSelectedModelKey = _settings.OperationSelectedModelKey = option.Key;
            if (persist)
            {
                try
                {
                    SaveAndApplySettings();
                }
                catch (Exception ex)
                {
                    AddLog("error", "保存模型选择失败。", ex.Message);
                    return;
                }
            }

            AddLog("info", "模型已切换。", option.ProviderName + " / " + option.ModelName);
        }

        /// <summary>
        /// Everything the page reads from receivePiaGeneratedClassInMemoryCompileTestState.
        /// </summary>
        private object BuildState()
        {
            // Options are built once and used both for the list and for picking the selection, so
            // the two agree.
            List<PiaModelOption> modelOptions = BuildPiaModelOptions();
            PiaModelOption selected = ResolveSelectedPiaModelOption(modelOptions);
            bool developerModeAvailable = ModelAccessModeResolver.IsDeveloperModeAvailable(_paths);
            AliyunSpeechProviderSettings aliyun = _settings.Speech?.Aliyun ?? new AliyunSpeechProviderSettings();
            // modelTestSelectedModelKey falls back to the current selection while no test model is
            // set, and promptHistory is read with the argument 300 on every build.
            var state = new Dictionary<string, object>
            {
                ["isBusy"] = _isBusy,
                ["workState"] = _piaWorkState,
                ["statusText"] = _statusText,
                ["generationCompilePassed"] = _lastGenerateCompileSuccess,
                ["generatedSource"] = _generatedSource,
                ["logs"] = _logs,
                ["uiLanguage"] = _uiLanguage,
                ["piaRunTimeoutSeconds"] = _piaRunTimeoutSeconds,
                ["piaAiApiTimeoutSeconds"] = _piaAiApiTimeoutSeconds,
                ["piaTemperature"] = _piaTemperature,
                ["piaThinkingMode"] = _settings.PiaThinkingMode,
                ["piaThinkingEnabled"] = _settings.PiaThinkingEnabled,
                ["piaAutoRunEnabled"] = _settings.PiaAutoRunEnabled,
                ["piaAutoBackupEnabled"] = _settings.PiaAutoBackupEnabled,
                ["piaBackupDirectory"] = _settings.PiaBackupDirectory ?? string.Empty,
                ["effectivePiaBackupDirectory"] = GetEffectivePiaBackupDirectory(),
                ["latestWorkbookBackup"] = _latestWorkbookBackup,
                ["piaPageTheme"] = _settings.PiaPageTheme,
                ["piaShowPaneOnStartup"] = _settings.PiaShowPaneOnStartup,
                ["piaFileAttachmentMaxBytes"] = _settings.PiaFileAttachmentMaxBytes,
                ["modelOptions"] = modelOptions,
                ["selectedModelKey"] = selected?.Key ?? string.Empty,
                ["selectedProviderName"] = selected?.ProviderName ?? string.Empty,
                ["selectedModelDisplayName"] = selected?.DisplayName ?? string.Empty,
                ["modelTestBusy"] = _modelTestBusy,
                ["modelTestSelectedModelKey"] = string.IsNullOrWhiteSpace(_modelTestSelectedModelKey) ? selected?.Key ?? string.Empty : _modelTestSelectedModelKey,
                ["modelTestStatus"] = _modelTestStatus,
                ["modelTestPrompt"] = _modelTestPrompt,
                ["modelTestOutput"] = _modelTestOutput,
                ["promptHistory"] = ReadPiaPromptHistory(300),
                ["latestPiaAuditHtmlPath"] = _latestPiaAuditHtmlPath,
                ["pendingScopeConfirmation"] = _pendingBusinessScopeConfirmation,
                ["developerModeAvailable"] = developerModeAvailable,
                ["developerModeEnabled"] = _settings.DeveloperModeEnabled,
                ["developerChromeVisible"] = developerModeAvailable && _settings.DeveloperModeEnabled,
                ["modelAccessMode"] = GetPiaEffectiveModelAccessMode(),
                ["gatewayBaseUrl"] = _settings.GatewayBaseUrl ?? string.Empty,
                ["gatewayApiKey"] = _settings.GatewayApiKey ?? string.Empty,
                ["gatewayModel"] = _settings.GatewayModel ?? string.Empty,
                ["speechEnabled"] = _speechAliyunEnabled,
                ["speechRecording"] = _speechRecording,
                ["speechStatusText"] = _speechStatusText,
                ["speechLiveText"] = _speechLiveText,
                ["speechCommittedText"] = _speechCommittedText,
                ["speechCommitVersion"] = _speechCommitVersion,
                ["aliyunAppKey"] = aliyun.AppKey ?? string.Empty,
                ["aliyunToken"] = aliyun.Token ?? string.Empty,
                ["aliyunTokenEndpoint"] = aliyun.TokenEndpoint ?? string.Empty,
                ["aliyunWebSocketUrl"] = aliyun.WebSocketUrl ?? string.Empty
            };
            // The gateway object is serialized with JsonSettings into a JObject, and each
            // top-level property is copied in. Its keys therefore arrive in camelCase as JTokens,
            // and a key with the same name as one above would overwrite it.
            foreach (Newtonsoft.Json.Linq.JProperty item in Newtonsoft.Json.Linq.JObject.FromObject(BuildPiaGatewayState(), JsonSerializer.Create(JsonSettings)).Properties())
            {
                state[item.Name] = item.Value;
            }

            return state;
        }

        private static string GetAddinAssemblyDirectory()
        {
            // When GetDirectoryName gives null, the app domain's base directory is used instead.
            return Path.GetDirectoryName(typeof(PiaGeneratedClassInMemoryCompileTestTaskPaneControl).Assembly.Location) ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        private static void AddReference(CompilerParameters parameters, string assemblyName)
        {
            // Skips a string already in the list, so calling this twice for one assembly adds it
            // once.
            if (!parameters.ReferencedAssemblies.Contains(assemblyName))
            {
                parameters.ReferencedAssemblies.Add(assemblyName);
            }
        }

        /// <summary>
        /// References the interop assembly loaded in this process, else the copy beside the
        /// add-in; an assembly that is found nowhere is left out, and the compiler reports what
        /// the source then lacks.
        /// </summary>
        private static void AddOfficeInteropReference(CompilerParameters parameters, string fileName, string assemblyName)
        {
            // The loaded assembly is found by its simple name, ignoring case. An assembly with an
            // empty Location, as one loaded from memory has, falls back to fileName in the
            // add-in's directory.
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(x => string.Equals(x.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase));
            string path = loaded != null && !string.IsNullOrEmpty(loaded.Location)
                ? loaded.Location
                : Path.Combine(GetAddinAssemblyDirectory(), fileName);
            if (File.Exists(path))
            {
                AddReference(parameters, path);
            }
        }

        /// <summary>
        /// Each diagnostic becomes one line: its kind, number, line and column, then its text. Trim
        /// removes the final line break, and an empty collection gives an empty string.
        /// </summary>
        private static string FormatCompilerDiagnostics(CompilerErrorCollection errors)
        {
            var builder = new StringBuilder();
            foreach (CompilerError error in errors)
            {
                builder.AppendLine(
                    (error.IsWarning ? "警告" : "错误") + " " + error.ErrorNumber +
                    " (行 " + error.Line + ", 列 " + error.Column + "): " + error.ErrorText);
            }

            return builder.ToString().Trim();
        }
    }
}
