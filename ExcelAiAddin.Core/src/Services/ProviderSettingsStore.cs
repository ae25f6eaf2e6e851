/*
 * Loads, normalizes and saves the add-in's settings as a JSON file at the AppPaths config path. It
 * also holds helpers that read and write the same settings as attributes of an excelAiProviders
 * section in an XML config file. Load reads the JSON and deserializes it. It then moves legacy
 * speech keys into the speech block and copies Pia values into any Operation keys the file lacks.
 * Next it rebuilds the provider list from ProviderCatalog, keeping only the gateway overrides,
 * then clamps and merges every value and writes the result back. Save runs the same catalog and
 * normalization steps, then reduces the result to a persistable copy and serializes it without the
 * system prompt, the provider list or any speech field other than Enabled. A file that cannot be
 * read or parsed is moved aside under a timestamped name and replaced with defaults.
 */
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ExcelAiAddin.Core.Providers;

namespace ExcelAiAddin.Core.Services
{
    /// <summary>
    /// Holds only the two paths given to the constructor and caches no settings. Every Load rereads
    /// the file and every Save rewrites all of it.
    /// </summary>
    public sealed class ProviderSettingsStore
    {
        /// <summary>
        /// Element names used by the XML helpers. The providers section is a child of the config
        /// root. The speech section, with its two named child nodes, sits beside it under the same
        /// root.
        /// </summary>
        private const string ProvidersSectionName = "excelAiProviders";
        private const string SpeechSectionName = "excelAiSpeech";
        private const string AliyunSpeechNodeName = "aliyun";
        private const string TencentSpeechNodeName = "tencent";
        /// <summary>
        /// Each numeric setting has a default, a minimum and a maximum. Its Normalize method
        /// returns the default for zero or negative input and clamps anything else into the range,
        /// e.g. a run timeout of 2 becomes 5 and 7200 becomes 3600.
        /// </summary>
        private const int DefaultPiaRunTimeoutSeconds = 600;
        private const int MinPiaRunTimeoutSeconds = 5;
        private const int MaxPiaRunTimeoutSeconds = 3600;
        private const int DefaultPiaAiApiTimeoutSeconds = 900;
        private const int MinPiaAiApiTimeoutSeconds = 30;
        private const int MaxPiaAiApiTimeoutSeconds = 3600;
        private const int DefaultPiaAutoCompileMaxAttempts = 5;
        private const int MinPiaAutoCompileMaxAttempts = 1;
        private const int MaxPiaAutoCompileMaxAttempts = 10;
        private const bool DefaultPiaAutoRunEnabled = true;
        private const bool DefaultPiaAutoBackupEnabled = true;
        private const bool DefaultPiaShowPaneOnStartup = true;
        private const int DefaultPiaAutoRunRepairMaxAttempts = 3;
        private const int MinPiaAutoRunRepairMaxAttempts = 1;
        private const int MaxPiaAutoRunRepairMaxAttempts = 10;
        /// <summary>
        /// Zero is a legal temperature here. Only NaN or infinity fall back to 0.1 in
        /// NormalizePiaTemperature.
        /// </summary>
        private const double DefaultPiaTemperature = 0.1;
        private const double MinPiaTemperature = 0.0;
        private const double MaxPiaTemperature = 1.0;
        private const bool DefaultPiaThinkingEnabled = false;
        private const int DefaultPiaAutoThinkingFailureThreshold = 3;
        /// <summary>
        /// The canonical thinking modes are this value, reasoning and hybrid.
        /// NormalizePiaThinkingMode maps every other string to speed or reasoning.
        /// </summary>
        private const string DefaultPiaThinkingMode = "speed";
        /// <summary>
        /// Only two UI languages exist. NormalizeUiLanguage maps every value it does not recognise
        /// as English to the Chinese code, so the default and the fallback are the same value.
        /// </summary>
        private const string DefaultUiLanguage = "zh-CN";
        private const string UiLanguageChinese = "zh-CN";
        private const string UiLanguageEnglish = "en-US";
        /// <summary>
        /// Canonical theme keys. NormalizePiaPageTheme accepts hyphenated and short aliases for
        /// each and returns only these underscore forms, with simple as the catch-all.
        /// </summary>
        private const string DefaultPiaPageTheme = "simple";
        private const string PiaPageThemeSimple = "simple";
        private const string PiaPageThemeExcelLightGreen = "excel_light_green";
        private const string PiaPageThemeExcelGreen = "excel_green";
        private const string PiaPageThemeGlassClear = "glass_clear";
        private const string PiaPageThemeGlassSilver = "glass_silver";
        private const string PiaPageThemeGlassDark = "glass_dark";
        private const string PiaPageThemeDeepRed = "deep_red";
        private const string PiaPageThemeDeepOrange = "deep_orange";
        private const string PiaPageThemeDeepYellow = "deep_yellow";
        private const string PiaPageThemeDeepBlue = "deep_blue";
        /// <summary>
        /// Attachment size limits in bytes: a 10 MiB default, a 1 MiB floor and a 50 MiB ceiling,
        /// i.e. 10485760, 1048576 and 52428800.
        /// </summary>
        private const int DefaultPiaFileAttachmentMaxBytes = 10 * 1024 * 1024;
        private const int MinPiaFileAttachmentMaxBytes = 1 * 1024 * 1024;
        private const int MaxPiaFileAttachmentMaxBytes = 50 * 1024 * 1024;
        private const int MinPiaAutoThinkingFailureThreshold = 1;
        private const int MaxPiaAutoThinkingFailureThreshold = 5;
        /// <summary>
        /// The two Enabled defaults are read only by the XML speech reader. The URL default also
        /// fills a blank first-provider WebSocketUrl in NormalizeSpeechSettings, so it reaches the
        /// JSON path as well.
        /// </summary>
        private const bool DefaultAliyunSpeechEnabled = true;
        private const string DefaultAliyunSpeechWebSocketUrl = "wss://nls-gateway.cn-shanghai.aliyuncs.com/ws/v1";
        private const bool DefaultTencentSpeechEnabled = false;
        /// <summary>
        /// Used wherever a repair prompt is blank. CreatePersistableSettings stores a prompt equal
        /// to this text as empty, so an unchanged prompt is not copied into the file, and an edit
        /// to this constant takes effect for existing files on their next Load.
        /// </summary>
        private const string DefaultPiaRepairPrompt = "请基于以下“当前源码”和“编译错误”进行修正，并重新生成完整 C# 源码。\r\n修正时必须重点检查 Excel COM 显式转换、Value2 object[,] 下界、表头映射、结果表复用和 COM 对象生命周期。";
        /// <summary>
        /// _paths supplies ConfigPath and EnsureDirectories for the JSON file. _addinConfigPath,
        /// when given and present on disk, is the first candidate ResolveConfigPath returns for the
        /// XML config.
        /// </summary>
        private readonly AppPaths _paths;
        private readonly string _addinConfigPath;

        /// <summary>
        /// addinConfigPath is optional and only changes which XML config file is resolved. The JSON
        /// location comes entirely from paths.
        /// </summary>
        public ProviderSettingsStore(AppPaths paths, string addinConfigPath = null)
        {
            _paths = paths;
            _addinConfigPath = addinConfigPath;
        }

        /// <summary>
        /// Returns normalized settings in every branch and catches failures from reading, parsing
        /// and writing. A missing file yields defaults that are also saved. An unparsable file
        /// yields defaults after the file is moved aside. A good file is migrated, normalized and
        /// written back, so the next read sees the cleaned form.
        /// </summary>
        public ProviderSettings Load()
        {
            // A failure to create directories is ignored here. If the directory really is missing,
            // the read or write below fails and the catch returns defaults.
            try
            {
                _paths.EnsureDirectories();
            }
            catch
            {
            }

            try
            {
                // First run: the defaults are persisted through Save at once, so the file exists
                // afterwards. If that save throws, control moves to the catch below, which also
                // returns defaults.
                if (!File.Exists(_paths.ConfigPath))
                {
                    var defaultSettings = CreateDefault();
                    Save(defaultSettings);
                    return defaultSettings;
                }

                var text = File.ReadAllText(_paths.ConfigPath);
                // Keys the file lacks keep whatever ProviderSettings initialises them to. For that
                // reason the raw text is also passed to the two compatibility steps, which check
                // which keys actually exist.
                var fromJson = JsonConvert.DeserializeObject<ProviderSettings>(text);
                // Order matters here. Legacy speech flags and the Pia-to-Operation copies are
                // applied to the raw deserialized object first. Only then does
                // ApplyProviderCatalog rebuild providers and speech and NormalizeSettings merge
                // the pairs, so both see the migrated values.
                ApplyLegacySpeechSettingsFromJson(fromJson, text);
                ApplyOperationSettingsCompatibilityFromJson(fromJson, text);
                var normalizedFromJson = NormalizeSettings(ApplyProviderCatalog(fromJson));
                // Rewrites the file on every successful Load, which also persists any migration
                // just applied. Write failures are swallowed, so a read-only file still yields
                // settings.
                TryWriteJsonFallback(normalizedFromJson);
                return normalizedFromJson;
            }
            catch
            {
                var fallback = CreateDefault();
                TryBackupCorruptedJsonConfig();
                TryWriteJsonFallback(fallback);
                return fallback;
            }
        }

        /// <summary>
        /// Unlike Load, Save lets exceptions from directory creation or the write reach the caller.
        /// ApplyProviderCatalog modifies the passed object in place (its providers, speech, gateway
        /// fields and model keys), so the caller sees those changes after Save returns. What is
        /// written is the reduced persistable copy, not the object itself.
        /// </summary>
        public void Save(ProviderSettings settings)
        {
            var normalized = CreatePersistableSettings(NormalizeSettings(ApplyProviderCatalog(settings)));
            _paths.EnsureDirectories();
            var jsonText = SerializeSettingsForJson(normalized);
            File.WriteAllText(_paths.ConfigPath, jsonText);
        }

        /// <summary>
        /// Moves the config file to providers.corrupt.&lt;yyyyMMdd_HHmmss&gt;.json in the same
        /// directory. When that name is taken it tries .1, .2 and so on before .json. Every failure
        /// is swallowed; if the file can be neither moved nor copied it stays in place, and the
        /// fallback write that follows overwrites it.
        /// </summary>
        private void TryBackupCorruptedJsonConfig()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_paths.ConfigPath) || !File.Exists(_paths.ConfigPath))
                {
                    return;
                }

                var dir = Path.GetDirectoryName(_paths.ConfigPath);
                if (string.IsNullOrWhiteSpace(dir))
                {
                    return;
                }

                // The timestamp uses local time at one-second resolution. Two failures within the
                // same second would get the same name, which the suffix loop below resolves.
                var fileName = "providers.corrupt." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json";
                var targetPath = Path.Combine(dir, fileName);
                var suffix = 1;
                while (File.Exists(targetPath))
                {
                    // Each candidate is built from the unsuffixed base name, so suffixes replace
                    // one another instead of stacking: the third try ends in .2.json, not
                    // .1.2.json.
                    targetPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(fileName) + "." + suffix.ToString(CultureInfo.InvariantCulture) + ".json");
                    suffix++;
                }

                // If Move throws, a copy that refuses to overwrite followed by a delete gives the
                // same result. If the copy itself throws, the outer catch leaves the original file
                // untouched.
                try
                {
                    File.Move(_paths.ConfigPath, targetPath);
                }
                catch
                {
                    File.Copy(_paths.ConfigPath, targetPath, false);
                    File.Delete(_paths.ConfigPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs the same pipeline as Save but swallows every exception. Load uses it so that a
        /// failed write cannot turn a successful or fallback read into an error.
        /// </summary>
        private void TryWriteJsonFallback(ProviderSettings settings)
        {
            try
            {
                _paths.EnsureDirectories();
                var normalized = CreatePersistableSettings(NormalizeSettings(ApplyProviderCatalog(settings)));
                var jsonText = SerializeSettingsForJson(normalized);
                File.WriteAllText(_paths.ConfigPath, jsonText);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the settings around the built-in catalog. The incoming provider list is
        /// replaced by ProviderCatalog.CreateProviders, and only the gateway entry's BaseUrl,
        /// ApiKey and Model survive, through ApplyGatewayOverride. Speech is also rebuilt from the
        /// catalog, keeping only the two Enabled flags. The passed object is modified and returned;
        /// a null input becomes a new ProviderSettings.
        /// </summary>
        private static ProviderSettings ApplyProviderCatalog(ProviderSettings settings)
        {
            var normalized = settings ?? new ProviderSettings();
            var incomingSpeech = normalized.Speech;
            // The incoming gateway entry must be captured before the provider list is replaced
            // below, or its values would be lost.
            var gatewayOverride = FindGatewayProvider(normalized.Providers);
            var speech = ProviderCatalog.CreateSpeechSettings();
            if (incomingSpeech?.Aliyun != null)
            {
                speech.Aliyun.Enabled = incomingSpeech.Aliyun.Enabled;
            }
            if (incomingSpeech?.Tencent != null)
            {
                speech.Tencent.Enabled = incomingSpeech.Tencent.Enabled;
            }

            normalized.Providers = ProviderCatalog.CreateProviders();
            ApplyGatewayOverride(normalized, gatewayOverride);
            normalized.Speech = speech;
            normalized.ModelAccessMode = ModelAccessModes.Normalize(normalized.ModelAccessMode);
            // Each blank model key gets the gateway default, then every key goes through the
            // catalog's build-specific normalizer. The same pattern repeats for the chat, PIA and
            // operation keys.
            if (string.IsNullOrWhiteSpace(normalized.DefaultProvider))
            {
                normalized.DefaultProvider = "ExcelAiGateway";
            }
            if (string.IsNullOrWhiteSpace(normalized.ChatSelectedModelKey))
            {
                normalized.ChatSelectedModelKey = "ExcelAiGateway|glm-5.1";
            }
            normalized.ChatSelectedModelKey = ProviderCatalog.NormalizeGatewaySelectedModelKeyForCurrentBuild(normalized.ChatSelectedModelKey);
            if (string.IsNullOrWhiteSpace(normalized.PiaSelectedModelKey))
            {
                normalized.PiaSelectedModelKey = "ExcelAiGateway|glm-5.1";
            }
            normalized.PiaSelectedModelKey = ProviderCatalog.NormalizeGatewaySelectedModelKeyForCurrentBuild(normalized.PiaSelectedModelKey);
            if (string.IsNullOrWhiteSpace(normalized.OperationSelectedModelKey))
            {
                normalized.OperationSelectedModelKey = "ExcelAiGateway|glm-5.1";
            }
            normalized.OperationSelectedModelKey = ProviderCatalog.NormalizeGatewaySelectedModelKeyForCurrentBuild(normalized.OperationSelectedModelKey);
            return normalized;
        }

        /// <summary>
        /// Fills the catalog's gateway entry from two sources in priority order: the flat Gateway
        /// fields on the settings, then the pre-catalog gateway provider. Each value is trimmed and
        /// applied only when non-blank, so two blank sources leave the catalog default. Afterwards
        /// the flat fields are set to the entry's final values. Example: a blank GatewayModel and
        /// an old entry Model of ' m1 ' send 'm1' through the catalog's model normalizer.
        /// </summary>
        private static void ApplyGatewayOverride(ProviderSettings settings, ProviderDefinition providerOverride)
        {
            // Returns without changes when the catalog has no gateway entry, leaving the flat
            // Gateway fields as they came in.
            var gateway = FindGatewayProvider(settings?.Providers);
            if (gateway == null)
            {
                return;
            }
            var baseUrl = ProviderCatalog.NormalizeGatewayBaseUrlForCurrentBuild(FirstNonWhiteSpace(settings.GatewayBaseUrl, providerOverride?.BaseUrl));
            var apiKey = FirstNonWhiteSpace(settings.GatewayApiKey, providerOverride?.ApiKey);
            var model = ProviderCatalog.NormalizeGatewayModelForCurrentBuild(FirstNonWhiteSpace(settings.GatewayModel, providerOverride?.Model));
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                gateway.BaseUrl = baseUrl;
            }
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                gateway.ApiKey = apiKey;
            }
            if (!string.IsNullOrWhiteSpace(model))
            {
                gateway.Model = model;
            }
            settings.GatewayBaseUrl = gateway.BaseUrl ?? string.Empty;
            settings.GatewayApiKey = gateway.ApiKey ?? string.Empty;
            settings.GatewayModel = gateway.Model ?? string.Empty;
        }

        /// <summary>
        /// Matches by the trimmed name ExcelAiGateway in any case, or by
        /// ModelAccessModeResolver.IsGatewayProvider. Null entries and a null list are skipped, and
        /// the first match wins.
        /// </summary>
        private static ProviderDefinition FindGatewayProvider(IEnumerable<ProviderDefinition> providers)
        {
            return (providers ?? Enumerable.Empty<ProviderDefinition>())
                .FirstOrDefault(x => x != null && (string.Equals((x.ProviderName ?? string.Empty).Trim(), "ExcelAiGateway", StringComparison.OrdinalIgnoreCase) || ModelAccessModeResolver.IsGatewayProvider(x)));
        }

        /// <summary>
        /// Returns the first argument with non-whitespace content, trimmed; null entries are
        /// skipped. When none qualifies the result is an empty string, never null, so callers can
        /// test it with IsNullOrWhiteSpace and store it directly.
        /// </summary>
        private static string FirstNonWhiteSpace(params string[] values)
        {
            foreach (var value in values ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the reduced copy that goes to disk. The provider list is left as a new
        /// ProviderSettings holds it and the system prompt is blanked. Repair prompts equal to the
        /// default become empty, and speech keeps only the Enabled flags. Most values are taken as
        /// already normalized; only the access mode, UI language and attachment size are normalized
        /// again here.
        /// </summary>
        private static ProviderSettings CreatePersistableSettings(ProviderSettings settings)
        {
            var normalized = settings ?? new ProviderSettings();
            return new ProviderSettings
            {
                DefaultProvider = normalized.DefaultProvider,
                DeveloperModeEnabled = normalized.DeveloperModeEnabled,
                ModelAccessMode = ModelAccessModes.Normalize(normalized.ModelAccessMode),
                GatewayBaseUrl = normalized.GatewayBaseUrl,
                GatewayApiKey = normalized.GatewayApiKey,
                GatewayModel = normalized.GatewayModel,
                ChatSelectedModelKey = normalized.ChatSelectedModelKey,
                ChatSelectedRiskMode = normalized.ChatSelectedRiskMode,
                PiaSelectedModelKey = normalized.PiaSelectedModelKey,
                PiaPageTheme = normalized.PiaPageTheme,
                PiaShowPaneOnStartup = normalized.PiaShowPaneOnStartup,
                UiLanguage = NormalizeUiLanguage(normalized.UiLanguage),
                PiaFileAttachmentMaxBytes = NormalizePiaFileAttachmentMaxBytes(normalized.PiaFileAttachmentMaxBytes),
                OperationSelectedModelKey = normalized.OperationSelectedModelKey,
                PiaSystemPrompt = string.Empty,
                PiaRepairPrompt = NormalizePersistedRepairPrompt(normalized.PiaRepairPrompt),
                OperationRepairPrompt = NormalizePersistedRepairPrompt(normalized.OperationRepairPrompt),
                PiaRunTimeoutSeconds = normalized.PiaRunTimeoutSeconds,
                OperationRunTimeoutSeconds = normalized.OperationRunTimeoutSeconds,
                PiaAiApiTimeoutSeconds = normalized.PiaAiApiTimeoutSeconds,
                OperationAiApiTimeoutSeconds = normalized.OperationAiApiTimeoutSeconds,
                PiaAutoCompileMaxAttempts = normalized.PiaAutoCompileMaxAttempts,
                OperationAutoCompileMaxAttempts = normalized.OperationAutoCompileMaxAttempts,
                PiaAutoRunEnabled = normalized.PiaAutoRunEnabled,
                OperationAutoRunEnabled = normalized.OperationAutoRunEnabled,
                PiaAutoBackupEnabled = normalized.PiaAutoBackupEnabled,
                PiaBackupDirectory = normalized.PiaBackupDirectory,
                OperationAutoBackupEnabled = normalized.OperationAutoBackupEnabled,
                PiaAutoRunRepairMaxAttempts = normalized.PiaAutoRunRepairMaxAttempts,
                OperationAutoRunRepairMaxAttempts = normalized.OperationAutoRunRepairMaxAttempts,
                PiaTemperature = normalized.PiaTemperature,
                OperationTemperature = normalized.OperationTemperature,
                PiaThinkingMode = normalized.PiaThinkingMode,
                OperationThinkingMode = normalized.OperationThinkingMode,
                PiaThinkingEnabled = normalized.PiaThinkingEnabled,
                OperationThinkingEnabled = normalized.OperationThinkingEnabled,
                PiaAutoThinkingFailureThreshold = normalized.PiaAutoThinkingFailureThreshold,
                OperationAutoThinkingFailureThreshold = normalized.OperationAutoThinkingFailureThreshold,
                Speech = CreatePersistableSpeechSettings(normalized.Speech)
            };
        }

        /// <summary>
        /// A prompt identical to the built-in default is stored as empty, and NormalizeSettings
        /// turns empty back into the default on the next Load. The comparison is ordinal after
        /// trimming, so changing a single character keeps the whole custom text.
        /// </summary>
        private static string NormalizePersistedRepairPrompt(string repairPrompt)
        {
            var normalized = (repairPrompt ?? string.Empty).Trim();
            return string.Equals(normalized, DefaultPiaRepairPrompt, StringComparison.Ordinal)
                ? string.Empty
                : normalized;
        }

        /// <summary>
        /// Creates new speech objects that carry only Enabled. A null speech object or provider
        /// block takes the catalog default; a false flag is kept as false.
        /// </summary>
        private static SpeechSettings CreatePersistableSpeechSettings(SpeechSettings speech)
        {
            var defaults = ProviderCatalog.CreateSpeechSettings();
            return new SpeechSettings
            {
                Aliyun = new AliyunSpeechProviderSettings
                {
                    Enabled = speech?.Aliyun?.Enabled ?? defaults.Aliyun.Enabled
                },
                Tencent = new TencentSpeechProviderSettings
                {
                    Enabled = speech?.Tencent?.Enabled ?? defaults.Tencent.Enabled
                }
            };
        }

        /// <summary>
        /// Removes the system prompt and provider list under both the PascalCase and camelCase
        /// property names, then strips speech down to Enabled. A root that is not a JSON object is
        /// written as '{}'.
        /// </summary>
        private static string SerializeSettingsForJson(ProviderSettings settings)
        {
            var root = JToken.FromObject(settings ?? new ProviderSettings()) as JObject;
            root?.Property("PiaSystemPrompt")?.Remove();
            root?.Property("piaSystemPrompt")?.Remove();
            root?.Property("Providers")?.Remove();
            root?.Property("providers")?.Remove();
            ScrubSpeechSettings(root);
            return root != null ? root.ToString(Formatting.Indented) : "{}";
        }

        /// <summary>
        /// Looks for the speech object under either casing, and for each provider block under its
        /// PascalCase or lowercase name. Missing pieces are skipped.
        /// </summary>
        private static void ScrubSpeechSettings(JObject root)
        {
            if (root == null)
            {
                return;
            }

            var speech = root["Speech"] as JObject ?? root["speech"] as JObject;
            if (speech == null)
            {
                return;
            }

            KeepOnlyEnabled(speech["Aliyun"] as JObject ?? speech[AliyunSpeechNodeName] as JObject);
            KeepOnlyEnabled(speech["Tencent"] as JObject ?? speech[TencentSpeechNodeName] as JObject);
        }

        /// <summary>
        /// Deletes every property except Enabled (matched case-insensitively), so AppKey, Token,
        /// AppId, SecretId, SecretKey and URL fields do not reach the JSON file. The properties are
        /// copied with ToList first, because removing items from the live sequence during the loop
        /// would change it while it is being enumerated.
        /// </summary>
        private static void KeepOnlyEnabled(JObject provider)
        {
            if (provider == null)
            {
                return;
            }

            foreach (var property in provider.Properties().ToList())
            {
                if (!property.Name.Equals("Enabled", StringComparison.OrdinalIgnoreCase))
                {
                    property.Remove();
                }
            }
        }

        /// <summary>
        /// Reads settings from the excelAiProviders section of the XML config that
        /// ResolveConfigPath finds. It returns null when there is no file or section, or on any
        /// exception. Each value is looked up under a chain of names: the unified name, then the
        /// Operation-prefixed name, then the Pia-prefixed name and in some cases a lowercase pia
        /// form, then the constant default. The Pia and Operation fields receive the same value.
        /// </summary>
        private ProviderSettings TryLoadFromAppConfig()
        {
            try
            {
                var configPath = ResolveConfigPath();
                if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
                {
                    return null;
                }

                var doc = XDocument.Load(configPath);
                var section = doc.Root?.Element(ProvidersSectionName);
                if (section == null)
                {
                    return null;
                }

                // The nested fallbacks are evaluated inside-out, but the outermost attribute that
                // is present and non-blank wins. For example, SelectedModelKey='' with
                // OperationSelectedModelKey='A|m' yields 'A|m', because a blank attribute counts
                // as absent.
                var selectedModelKey = ReadAttribute(section, "SelectedModelKey", ReadAttribute(section, "OperationSelectedModelKey", ReadAttribute(section, "PiaSelectedModelKey", string.Empty)));
                var pageTheme = ReadAttribute(section, "PageTheme", ReadAttribute(section, "PiaPageTheme", DefaultPiaPageTheme));
                var showPaneOnStartup = ReadBoolAttribute(
                    section,
                    "ShowPaneOnStartup",
                    ReadBoolAttribute(section, "PiaShowPaneOnStartup", DefaultPiaShowPaneOnStartup));
                var uiLanguage = ReadAttribute(section, "UiLanguage", DefaultUiLanguage);
                var fileAttachmentMaxBytes = ReadIntAttribute(
                    section,
                    "FileAttachmentMaxBytes",
                    ReadIntAttribute(section, "PiaFileAttachmentMaxBytes", DefaultPiaFileAttachmentMaxBytes));
                // The numeric and boolean readers treat an unparsable value as absent.
                // RunTimeoutSeconds='abc' therefore falls through to the Operation and Pia
                // attributes before the 600 default.
                var runTimeoutSeconds = ReadIntAttribute(
                    section,
                    "RunTimeoutSeconds",
                    ReadIntAttribute(section, "OperationRunTimeoutSeconds", ReadIntAttribute(section, "PiaRunTimeoutSeconds", DefaultPiaRunTimeoutSeconds)));
                var aiApiTimeoutSeconds = ReadIntAttribute(section, "AiApiTimeoutSeconds", ReadIntAttribute(section, "OperationAiApiTimeoutSeconds", ReadIntAttribute(section, "PiaAiApiTimeoutSeconds", DefaultPiaAiApiTimeoutSeconds)));
                var autoCompileMaxAttempts = ReadIntAttribute(section, "AutoCompileMaxAttempts", ReadIntAttribute(section, "OperationAutoCompileMaxAttempts", ReadIntAttribute(section, "PiaAutoCompileMaxAttempts", DefaultPiaAutoCompileMaxAttempts)));
                var autoRunEnabled = ReadBoolAttribute(section, "AutoRunEnabled", ReadBoolAttribute(section, "OperationAutoRunEnabled", ReadBoolAttribute(section, "PiaAutoRunEnabled", ReadBoolAttribute(section, "piaAutoRunEnabled", DefaultPiaAutoRunEnabled))));
                var autoBackupEnabled = ReadBoolAttribute(section, "AutoBackupEnabled", ReadBoolAttribute(section, "OperationAutoBackupEnabled", ReadBoolAttribute(section, "PiaAutoBackupEnabled", DefaultPiaAutoBackupEnabled)));
                var backupDirectory = ReadAttribute(section, "PiaBackupDirectory", string.Empty);
                var autoRunRepairMaxAttempts = ReadIntAttribute(
                    section,
                    "AutoRunRepairMaxAttempts",
                    ReadIntAttribute(
                        section,
                        "OperationAutoRunRepairMaxAttempts",
                        ReadIntAttribute(
                            section,
                            "PiaAutoRunRepairMaxAttempts",
                            ReadIntAttribute(
                                section,
                                "piaAutoRunRepairMaxAttempts",
                                DefaultPiaAutoRunRepairMaxAttempts))));
                // Temperature also accepts the current culture's decimal format through
                // ReadDoubleAttribute. Clamping to 0–1 and rounding happen in the initializer
                // below.
                var temperature = ReadDoubleAttribute(
                    section,
                    "Temperature",
                    ReadDoubleAttribute(
                        section,
                        "OperationTemperature",
                        ReadDoubleAttribute(section, "PiaTemperature", DefaultPiaTemperature)));
                // The thinking mode falls back to empty rather than speed, so
                // NormalizePiaThinkingMode can derive it from thinkingEnabled and the raw
                // threshold.
                var thinkingMode = ReadAttribute(section, "ThinkingMode", ReadAttribute(section, "OperationThinkingMode", ReadAttribute(section, "PiaThinkingMode", ReadAttribute(section, "piaThinkingMode", string.Empty))));
                var thinkingEnabled = ReadBoolAttribute(section, "ThinkingEnabled", ReadBoolAttribute(section, "OperationThinkingEnabled", ReadBoolAttribute(section, "PiaThinkingEnabled", ReadBoolAttribute(section, "piaThinkingEnabled", DefaultPiaThinkingEnabled))));
                var thinkingThreshold = ReadIntAttribute(
                    section,
                    "AutoThinkingFailureThreshold",
                    ReadIntAttribute(
                        section,
                        "OperationAutoThinkingFailureThreshold",
                        ReadIntAttribute(
                            section,
                            "PiaAutoThinkingFailureThreshold",
                            ReadIntAttribute(
                                section,
                                "piaAutoThinkingFailureThreshold",
                                DefaultPiaAutoThinkingFailureThreshold))));

                // DefaultProvider has no further fallback and may be null here. ModelAccessMode
                // defaults to Direct before normalization, while CreateDefault uses Gateway. The
                // system prompt is rebuilt, never read. PiaRepairPrompt can be empty when a
                // RepairPrompt element exists but holds no text.
                return new ProviderSettings
                {
                    DefaultProvider = (string)section.Attribute("DefaultProvider") ?? (string)section.Attribute("defaultProvider"),
                    DeveloperModeEnabled = ReadBoolAttribute(section, "DeveloperModeEnabled", false),
                    ModelAccessMode = ModelAccessModes.Normalize(ReadAttribute(section, "ModelAccessMode", "Direct")),
                    GatewayBaseUrl = ReadAttribute(section, "GatewayBaseUrl", string.Empty),
                    GatewayApiKey = ReadAttribute(section, "GatewayApiKey", string.Empty),
                    GatewayModel = ReadAttribute(section, "GatewayModel", string.Empty),
                    ChatSelectedModelKey = ReadAttribute(section, "ChatSelectedModelKey", string.Empty),
                    ChatSelectedRiskMode = ReadAttribute(section, "ChatSelectedRiskMode", "Standard"),
                    PiaSelectedModelKey = selectedModelKey,
                    PiaPageTheme = NormalizePiaPageTheme(pageTheme),
                    PiaShowPaneOnStartup = showPaneOnStartup,
                    UiLanguage = NormalizeUiLanguage(uiLanguage),
                    PiaFileAttachmentMaxBytes = NormalizePiaFileAttachmentMaxBytes(fileAttachmentMaxBytes),
                    OperationSelectedModelKey = selectedModelKey,
                    PiaSystemPrompt = GetPiaCSharpSystemPrompt(),
                    PiaRepairPrompt = ReadPiaRepairPrompt(section),
                    OperationRepairPrompt = ReadOperationRepairPrompt(section),
                    PiaRunTimeoutSeconds = NormalizePiaRunTimeoutSeconds(runTimeoutSeconds),
                    OperationRunTimeoutSeconds = NormalizePiaRunTimeoutSeconds(runTimeoutSeconds),
                    PiaAiApiTimeoutSeconds = NormalizePiaAiApiTimeoutSeconds(aiApiTimeoutSeconds),
                    OperationAiApiTimeoutSeconds = NormalizePiaAiApiTimeoutSeconds(aiApiTimeoutSeconds),
                    PiaAutoCompileMaxAttempts = NormalizePiaAutoCompileMaxAttempts(autoCompileMaxAttempts),
                    OperationAutoCompileMaxAttempts = NormalizePiaAutoCompileMaxAttempts(autoCompileMaxAttempts),
                    PiaAutoRunEnabled = autoRunEnabled,
                    OperationAutoRunEnabled = autoRunEnabled,
                    PiaAutoBackupEnabled = autoBackupEnabled,
                    PiaBackupDirectory = backupDirectory,
                    OperationAutoBackupEnabled = autoBackupEnabled,
                    PiaAutoRunRepairMaxAttempts = NormalizePiaAutoRunRepairMaxAttempts(autoRunRepairMaxAttempts),
                    OperationAutoRunRepairMaxAttempts = NormalizePiaAutoRunRepairMaxAttempts(autoRunRepairMaxAttempts),
                    PiaTemperature = NormalizePiaTemperature(temperature),
                    OperationTemperature = NormalizePiaTemperature(temperature),
                    PiaThinkingMode = NormalizePiaThinkingMode(thinkingMode, thinkingEnabled, thinkingThreshold),
                    OperationThinkingMode = NormalizePiaThinkingMode(thinkingMode, thinkingEnabled, thinkingThreshold),
                    PiaThinkingEnabled = thinkingEnabled,
                    OperationThinkingEnabled = thinkingEnabled,
                    PiaAutoThinkingFailureThreshold = NormalizePiaAutoThinkingFailureThreshold(thinkingThreshold),
                    OperationAutoThinkingFailureThreshold = NormalizePiaAutoThinkingFailureThreshold(thinkingThreshold),
                    Speech = ReadPersistableSpeechSettings(section)
                };
            }
            catch
            {
                // Any XML or IO error is reported the same way as a missing section, so callers
                // cannot tell the two apart.
                return null;
            }
        }

        /// <summary>
        /// Writes the settings into the existing excelAiProviders section of the resolved XML
        /// config. It uses the unified attribute names, prefers Operation values over Pia values,
        /// and then deletes the per-mode attributes so only one spelling remains. It never creates
        /// the file or the section; it returns false when the file, root or section is missing, and
        /// on any exception.
        /// </summary>
        private bool TrySaveToAppConfig(ProviderSettings settings)
        {
            try
            {
                var configPath = ResolveConfigPath();
                if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
                {
                    return false;
                }

                var doc = XDocument.Load(configPath);
                var root = doc.Root;
                if (root == null)
                {
                    return false;
                }

                var section = root.Element(ProvidersSectionName);
                if (section == null)
                {
                    return false;
                }

                // The lowercase spelling is removed after the PascalCase one is written, so the
                // file keeps one DefaultProvider attribute.
                section.SetAttributeValue("DefaultProvider", settings.DefaultProvider);
                section.Attribute("defaultProvider")?.Remove();
                section.SetAttributeValue("DeveloperModeEnabled", settings.DeveloperModeEnabled ? "true" : "false");
                section.SetAttributeValue("ModelAccessMode", ModelAccessModes.Normalize(settings.ModelAccessMode));
                section.SetAttributeValue("GatewayBaseUrl", settings.GatewayBaseUrl ?? string.Empty);
                section.SetAttributeValue("GatewayApiKey", settings.GatewayApiKey ?? string.Empty);
                section.SetAttributeValue("GatewayModel", settings.GatewayModel ?? string.Empty);
                section.SetAttributeValue("ChatSelectedModelKey", settings.ChatSelectedModelKey ?? string.Empty);
                section.SetAttributeValue("ChatSelectedRiskMode", NormalizeRiskMode(settings.ChatSelectedRiskMode));
                // The Operation key takes precedence. The Pia key is written only when the
                // Operation key is blank.
                section.SetAttributeValue("SelectedModelKey", !string.IsNullOrWhiteSpace(settings.OperationSelectedModelKey) ? settings.OperationSelectedModelKey : (settings.PiaSelectedModelKey ?? string.Empty));
                section.SetAttributeValue("PageTheme", NormalizePiaPageTheme(settings.PiaPageTheme));
                section.SetAttributeValue("ShowPaneOnStartup", settings.PiaShowPaneOnStartup ? "true" : "false");
                section.SetAttributeValue("UiLanguage", NormalizeUiLanguage(settings.UiLanguage));
                section.SetAttributeValue("FileAttachmentMaxBytes", NormalizePiaFileAttachmentMaxBytes(settings.PiaFileAttachmentMaxBytes).ToString(CultureInfo.InvariantCulture));
                // The system prompt is never stored in XML. Both an attribute and a child element
                // of that name are deleted, matching the reader, which always rebuilds the prompt.
                section.Attribute("PiaSystemPrompt")?.Remove();
                RemovePiaSystemPromptElement(section);
                // Numbers are clamped before they are written, so an out-of-range value in memory
                // is stored within range. Temperature is written with two decimals in the
                // invariant culture, e.g. 0.1 becomes '0.10'.
                section.SetAttributeValue("RunTimeoutSeconds", NormalizePiaRunTimeoutSeconds(settings.OperationRunTimeoutSeconds));
                section.SetAttributeValue("AiApiTimeoutSeconds", NormalizePiaAiApiTimeoutSeconds(settings.OperationAiApiTimeoutSeconds));
                section.SetAttributeValue("AutoCompileMaxAttempts", NormalizePiaAutoCompileMaxAttempts(settings.OperationAutoCompileMaxAttempts));
                section.SetAttributeValue("AutoRunEnabled", settings.OperationAutoRunEnabled ? "true" : "false");
                section.SetAttributeValue("AutoBackupEnabled", settings.OperationAutoBackupEnabled ? "true" : "false");
                section.SetAttributeValue("PiaBackupDirectory", settings.PiaBackupDirectory ?? string.Empty);
                section.SetAttributeValue("AutoRunRepairMaxAttempts", NormalizePiaAutoRunRepairMaxAttempts(settings.OperationAutoRunRepairMaxAttempts));
                section.SetAttributeValue("Temperature", NormalizePiaTemperature(settings.OperationTemperature).ToString("0.00", CultureInfo.InvariantCulture));
                // The mode is normalized with the raw Operation threshold. With thinking enabled,
                // a threshold of 0 and an unrecognised mode, the value written is reasoning.
                section.SetAttributeValue("ThinkingMode", NormalizePiaThinkingMode(settings.OperationThinkingMode, settings.OperationThinkingEnabled, settings.OperationAutoThinkingFailureThreshold));
                section.SetAttributeValue("ThinkingEnabled", settings.OperationThinkingEnabled ? "true" : "false");
                section.SetAttributeValue("AutoThinkingFailureThreshold", NormalizePiaAutoThinkingFailureThreshold(settings.OperationAutoThinkingFailureThreshold));
                RemoveLegacyRuntimeAttributes(section);

                // Legacy speech attributes, including the app key and token, are removed from the
                // section. Only the two flag attributes written below keep speech state.
                section.Attribute("PiaAliyunSpeechEnabled")?.Remove();
                section.Attribute("PiaAliyunSpeechAppKey")?.Remove();
                section.Attribute("PiaAliyunSpeechToken")?.Remove();
                section.Attribute("PiaAliyunSpeechTokenEndpoint")?.Remove();
                section.Attribute("PiaAliyunSpeechWebSocketUrl")?.Remove();
                section.Attribute("piaAliyunSpeechEnabled")?.Remove();
                section.Attribute("PiaRepairPrompt")?.Remove();
                section.Element("PiaRepairPrompt")?.Remove();
                section.Attribute("OperationRepairPrompt")?.Remove();
                section.Element("OperationRepairPrompt")?.Remove();
                // The repair prompt is stored as a child element. After the Pia and Operation
                // spellings are removed, SetRepairPromptElement reuses an existing RepairPrompt
                // element or creates one.
                SetRepairPromptElement(
                    section,
                    !string.IsNullOrWhiteSpace(settings.OperationRepairPrompt)
                        ? settings.OperationRepairPrompt
                        : (settings.PiaRepairPrompt ?? string.Empty));
                // Speech flags are written strictly as true or false. A missing speech block or
                // provider block is written as false here, not as the catalog default.
                section.SetAttributeValue("SpeechEnabled", settings.Speech?.Aliyun?.Enabled == true ? "true" : "false");
                section.SetAttributeValue("TencentSpeechEnabled", settings.Speech?.Tencent?.Enabled == true ? "true" : "false");

                var providersSection = section.Element("providers");
                if (providersSection == null)
                {
                    providersSection = new XElement("providers");
                    section.Add(providersSection);
                }

                providersSection.RemoveAll();
                foreach (var provider in settings.Providers)
                {
                    providersSection.Add(new XElement("add",
                        new XAttribute("ProviderName", provider.ProviderName ?? string.Empty),
                        new XAttribute("ProviderType", provider.ProviderType ?? string.Empty),
                        new XAttribute("BaseUrl", provider.BaseUrl ?? string.Empty),
                        new XAttribute("ApiKey", provider.ApiKey ?? string.Empty),
                        new XAttribute("Model", provider.Model ?? string.Empty),
                        new XAttribute("Enabled", provider.Enabled.ToString().ToLowerInvariant()),
                        new XAttribute("Selectable", provider.Selectable.ToString().ToLowerInvariant())));
                }
                providersSection.Remove();

                // Any separate excelAiSpeech section under the root is deleted, so speech settings
                // in this file live only in the two flag attributes.
                root.Element(SpeechSectionName)?.Remove();
                // The writer produces indented UTF-8 without a byte order mark. It is disposed
                // before true is returned, so the file is flushed and closed.
                var xmlWriterSettings = new System.Xml.XmlWriterSettings
                {
                    Encoding = new System.Text.UTF8Encoding(false),
                    Indent = true
                };
                using (var writer = System.Xml.XmlWriter.Create(configPath, xmlWriterSettings))
                {
                    doc.Save(writer);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries four locations in order and returns the first that exists. These are the
        /// constructor's path, the AppDomain's configuration file, ExcelAiAddin.Vsto.dll.config in
        /// the base directory, and any *.dll.config there whose name starts with ExcelAiAddin.
        /// Returns null when the base directory is blank or missing.
        /// </summary>
        private string ResolveConfigPath()
        {
            if (!string.IsNullOrWhiteSpace(_addinConfigPath) && File.Exists(_addinConfigPath))
            {
                return _addinConfigPath;
            }

            var domainConfigPath = AppDomain.CurrentDomain?.SetupInformation?.ConfigurationFile;
            if (!string.IsNullOrWhiteSpace(domainConfigPath) && File.Exists(domainConfigPath))
            {
                return domainConfigPath;
            }

            var baseDir = AppDomain.CurrentDomain?.BaseDirectory;
            if (string.IsNullOrWhiteSpace(baseDir) || !Directory.Exists(baseDir))
            {
                return null;
            }

            var directPath = Path.Combine(baseDir, "ExcelAiAddin.Vsto.dll.config");
            if (File.Exists(directPath))
            {
                return directPath;
            }

            // When several files match, the first one in Directory.GetFiles order is used. The
            // file system does not guarantee that order.
            return Directory.GetFiles(baseDir, "*.dll.config", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(path => Path.GetFileName(path).StartsWith("ExcelAiAddin", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A missing attribute and a whitespace-only attribute both return the fallback; a value
        /// that is present is trimmed. A null node also returns the fallback, so callers can pass
        /// optional elements straight in.
        /// </summary>
        private static string ReadAttribute(XElement node, string name, string fallback)
        {
            if (node == null)
            {
                return fallback;
            }

            var value = ((string)node.Attribute(name) ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Deletes every per-mode attribute name that the reader accepts as a fallback, so after a
        /// save the section holds only the unified names written above.
        /// </summary>
        private static void RemoveLegacyRuntimeAttributes(XElement section)
        {
            if (section == null)
            {
                return;
            }

            foreach (var name in new[]
            {
                "PiaSelectedModelKey",
                "OperationSelectedModelKey",
                "PiaPageTheme",
                "PiaShowPaneOnStartup",
                "PiaFileAttachmentMaxBytes",
                "PiaRunTimeoutSeconds",
                "OperationRunTimeoutSeconds",
                "PiaAiApiTimeoutSeconds",
                "OperationAiApiTimeoutSeconds",
                "PiaAutoCompileMaxAttempts",
                "OperationAutoCompileMaxAttempts",
                "PiaAutoRunEnabled",
                "OperationAutoRunEnabled",
                "piaAutoRunEnabled",
                "PiaAutoBackupEnabled",
                "PiaBackupDirectory",
                "OperationAutoBackupEnabled",
                "PiaAutoRunRepairMaxAttempts",
                "OperationAutoRunRepairMaxAttempts",
                "piaAutoRunRepairMaxAttempts",
                "PiaTemperature",
                "OperationTemperature",
                "PiaThinkingMode",
                "OperationThinkingMode",
                "piaThinkingMode",
                "PiaThinkingEnabled",
                "OperationThinkingEnabled",
                "piaThinkingEnabled",
                "PiaAutoThinkingFailureThreshold",
                "OperationAutoThinkingFailureThreshold",
                "piaAutoThinkingFailureThreshold"
            })
            {
                section.Attribute(name)?.Remove();
            }
        }

        /// <summary>
        /// Looks for a RepairPrompt element, then a PiaRepairPrompt element. If either exists, its
        /// trimmed text is returned even when it is empty. Only when neither element exists are
        /// attributes of the same names read, ending at the default prompt.
        /// </summary>
        private static string ReadPiaRepairPrompt(XElement section)
        {
            var element = section?.Element("RepairPrompt")
                ?? section?.Element("PiaRepairPrompt");
            if (element != null)
            {
                return (element.Value ?? string.Empty).Trim();
            }

            return ReadAttribute(section, "RepairPrompt", ReadAttribute(section, "PiaRepairPrompt", DefaultPiaRepairPrompt));
        }

        /// <summary>
        /// Differs from the Pia reader in two ways: its second element name is
        /// OperationRepairPrompt, and an empty element is skipped instead of returned. Its last
        /// fallback is the Pia reading, so a section holding only a PiaRepairPrompt element gives
        /// both modes the same text.
        /// </summary>
        private static string ReadOperationRepairPrompt(XElement section)
        {
            var element = section?.Element("RepairPrompt")
                ?? section?.Element("OperationRepairPrompt");
            if (element != null)
            {
                var value = (element.Value ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return ReadAttribute(
                section,
                "RepairPrompt",
                ReadAttribute(section, "OperationRepairPrompt", ReadPiaRepairPrompt(section)));
        }

        /// <summary>
        /// Removes only the first PiaSystemPrompt child element. A section without one is left as
        /// it is.
        /// </summary>
        private static void RemovePiaSystemPromptElement(XElement section)
        {
            var element = section?.Element("PiaSystemPrompt");
            if (element == null)
            {
                return;
            }

            element.Remove();
        }

        /// <summary>
        /// Reuses the first RepairPrompt child or creates one. A new element goes just before the
        /// providers element when one exists, otherwise at the end of the section. A blank prompt
        /// is replaced by the default, so the element is never written empty.
        /// </summary>
        private static void SetRepairPromptElement(XElement section, string prompt)
        {
            var element = section?.Element("RepairPrompt");
            if (element == null)
            {
                element = new XElement("RepairPrompt");
                var providersSection = section?.Element("providers");
                if (providersSection != null)
                {
                    providersSection.AddBeforeSelf(element);
                }
                else
                {
                    section?.Add(element);
                }
            }

            if (element == null)
            {
                return;
            }

            var normalizedPrompt = string.IsNullOrWhiteSpace(prompt) ? DefaultPiaRepairPrompt : prompt;
            element.RemoveNodes();
            // A CDATA section cannot contain the ']]>' sequence. Such text is set through Value,
            // which is written as escaped ordinary text. All other text goes into a CDATA section,
            // where characters such as < and & stay unescaped in the file.
            if (normalizedPrompt.Contains("]]>"))
            {
                element.Value = normalizedPrompt;
                return;
            }

            element.Add(new XCData(normalizedPrompt));
        }

        /// <summary>
        /// Reads only the two Enabled flags. The first provider uses SpeechEnabled, then the legacy
        /// PiaAliyunSpeechEnabled; the second uses TencentSpeechEnabled. Each falls back to the
        /// catalog default.
        /// </summary>
        private static SpeechSettings ReadPersistableSpeechSettings(XElement section)
        {
            var defaults = ProviderCatalog.CreateSpeechSettings();
            return new SpeechSettings
            {
                Aliyun = new AliyunSpeechProviderSettings
                {
                    Enabled = ReadBoolAttribute(section, "SpeechEnabled", ReadBoolAttribute(section, "PiaAliyunSpeechEnabled", defaults.Aliyun.Enabled))
                },
                Tencent = new TencentSpeechProviderSettings
                {
                    Enabled = ReadBoolAttribute(section, "TencentSpeechEnabled", defaults.Tencent.Enabled)
                }
            };
        }

        /// <summary>
        /// Reads full speech settings, credentials included, from the separate excelAiSpeech
        /// section. When its aliyun node is absent, the same fields come from Pia-prefixed
        /// attributes on providersSection, with the lowercase piaAliyunSpeechEnabled attribute as
        /// the Enabled fallback. The tencent node has no legacy source; a missing node gives the
        /// constant defaults. The result passes through NormalizeSpeechSettings.
        /// </summary>
        private static SpeechSettings ReadSpeechSettings(XElement root, XElement providersSection)
        {
            var speechSection = root?.Element(SpeechSectionName);
            var aliyun = speechSection?.Element(AliyunSpeechNodeName);
            var tencent = speechSection?.Element(TencentSpeechNodeName);
            var enabledFromProvidersSection = ReadBoolAttribute(providersSection, "piaAliyunSpeechEnabled", DefaultAliyunSpeechEnabled);
            return NormalizeSpeechSettings(new SpeechSettings
            {
                Aliyun = new AliyunSpeechProviderSettings
                {
                    Enabled = ReadBoolAttribute(aliyun ?? providersSection, aliyun != null ? "Enabled" : "PiaAliyunSpeechEnabled", enabledFromProvidersSection),
                    AppKey = ReadAttribute(aliyun ?? providersSection, aliyun != null ? "AppKey" : "PiaAliyunSpeechAppKey", string.Empty),
                    Token = ReadAttribute(aliyun ?? providersSection, aliyun != null ? "Token" : "PiaAliyunSpeechToken", string.Empty),
                    TokenEndpoint = ReadAttribute(aliyun ?? providersSection, aliyun != null ? "TokenEndpoint" : "PiaAliyunSpeechTokenEndpoint", string.Empty),
                    WebSocketUrl = NormalizeAliyunSpeechWebSocketUrl(
                        ReadAttribute(aliyun ?? providersSection, aliyun != null ? "WebSocketUrl" : "PiaAliyunSpeechWebSocketUrl", DefaultAliyunSpeechWebSocketUrl))
                },
                Tencent = new TencentSpeechProviderSettings
                {
                    Enabled = ReadBoolAttribute(tencent, "Enabled", DefaultTencentSpeechEnabled),
                    AppId = ReadAttribute(tencent, "AppId", string.Empty),
                    SecretId = ReadAttribute(tencent, "SecretId", string.Empty),
                    SecretKey = ReadAttribute(tencent, "SecretKey", string.Empty),
                    WebSocketUrl = ReadAttribute(tencent, "WebSocketUrl", string.Empty)
                }
            });
        }

        /// <summary>
        /// Creates the speech section and its two nodes when they are missing, then overwrites
        /// every attribute with normalized values. A null root returns without changes. Blank
        /// strings are written as empty attributes, except the aliyun WebSocketUrl, which becomes
        /// the default URL.
        /// </summary>
        private static void WriteSpeechSettings(XElement root, SpeechSettings speechSettings)
        {
            if (root == null)
            {
                return;
            }

            var normalized = NormalizeSpeechSettings(speechSettings);
            var speechSection = root.Element(SpeechSectionName);
            if (speechSection == null)
            {
                speechSection = new XElement(SpeechSectionName);
                root.Add(speechSection);
            }

            var aliyun = speechSection.Element(AliyunSpeechNodeName);
            if (aliyun == null)
            {
                aliyun = new XElement(AliyunSpeechNodeName);
                speechSection.Add(aliyun);
            }
            aliyun.SetAttributeValue("Enabled", normalized.Aliyun.Enabled ? "true" : "false");
            aliyun.SetAttributeValue("AppKey", normalized.Aliyun.AppKey ?? string.Empty);
            aliyun.SetAttributeValue("Token", normalized.Aliyun.Token ?? string.Empty);
            aliyun.SetAttributeValue("TokenEndpoint", normalized.Aliyun.TokenEndpoint ?? string.Empty);
            aliyun.SetAttributeValue("WebSocketUrl", NormalizeAliyunSpeechWebSocketUrl(normalized.Aliyun.WebSocketUrl));

            var tencent = speechSection.Element(TencentSpeechNodeName);
            if (tencent == null)
            {
                tencent = new XElement(TencentSpeechNodeName);
                speechSection.Add(tencent);
            }
            tencent.SetAttributeValue("Enabled", normalized.Tencent.Enabled ? "true" : "false");
            tencent.SetAttributeValue("AppId", normalized.Tencent.AppId ?? string.Empty);
            tencent.SetAttributeValue("SecretId", normalized.Tencent.SecretId ?? string.Empty);
            tencent.SetAttributeValue("SecretKey", normalized.Tencent.SecretKey ?? string.Empty);
            tencent.SetAttributeValue("WebSocketUrl", normalized.Tencent.WebSocketUrl ?? string.Empty);
        }

        /// <summary>
        /// Moves flat speech keys from the JSON root into the Speech object. When the JSON has a
        /// Speech or speech property, the deserialized block is only normalized. That lookup is
        /// case-sensitive, so any other casing counts as absent. Otherwise each Pia-prefixed key
        /// replaces the current value only when it is present and either parses as a bool or is
        /// non-blank.
        /// </summary>
        private static void ApplyLegacySpeechSettingsFromJson(ProviderSettings settings, string json)
        {
            if (settings == null || string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            JObject root;
            try
            {
                root = JObject.Parse(json);
            }
            catch
            {
                return;
            }

            if (root["Speech"] != null || root["speech"] != null)
            {
                settings.Speech = NormalizeSpeechSettings(settings.Speech);
                return;
            }

            var speech = settings.Speech ?? new SpeechSettings();
            var aliyun = speech.Aliyun ?? new AliyunSpeechProviderSettings();

            aliyun.Enabled = ReadBoolToken(root, "PiaAliyunSpeechEnabled", aliyun.Enabled);
            // The lowercase key is read second, so when both spellings exist it wins. For example,
            // PiaAliyunSpeechEnabled true and piaAliyunSpeechEnabled false leave Enabled false.
            aliyun.Enabled = ReadBoolToken(root, "piaAliyunSpeechEnabled", aliyun.Enabled);
            aliyun.AppKey = ReadStringToken(root, "PiaAliyunSpeechAppKey", aliyun.AppKey);
            aliyun.Token = ReadStringToken(root, "PiaAliyunSpeechToken", aliyun.Token);
            aliyun.TokenEndpoint = ReadStringToken(root, "PiaAliyunSpeechTokenEndpoint", aliyun.TokenEndpoint);
            aliyun.WebSocketUrl = ReadStringToken(root, "PiaAliyunSpeechWebSocketUrl", aliyun.WebSocketUrl);
            speech.Aliyun = aliyun;
            settings.Speech = NormalizeSpeechSettings(speech);
        }

        /// <summary>
        /// For each Operation key missing from the JSON text, copies the matching Pia value. Three
        /// standalone options are set to their defaults when their keys are absent. Presence is
        /// tested by name, case-insensitively, on the top-level object only. A key present with
        /// null or zero still counts as present and is left for NormalizeSettings to resolve.
        /// </summary>
        private static void ApplyOperationSettingsCompatibilityFromJson(ProviderSettings settings, string json)
        {
            if (settings == null || string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            JObject root;
            try
            {
                root = JObject.Parse(json);
            }
            catch
            {
                return;
            }

            if (!HasJsonToken(root, "OperationSelectedModelKey"))
            {
                settings.OperationSelectedModelKey = settings.PiaSelectedModelKey;
            }

            if (!HasJsonToken(root, "OperationRepairPrompt"))
            {
                settings.OperationRepairPrompt = settings.PiaRepairPrompt;
            }

            if (!HasJsonToken(root, "OperationRunTimeoutSeconds"))
            {
                settings.OperationRunTimeoutSeconds = settings.PiaRunTimeoutSeconds;
            }

            if (!HasJsonToken(root, "OperationAiApiTimeoutSeconds"))
            {
                settings.OperationAiApiTimeoutSeconds = settings.PiaAiApiTimeoutSeconds;
            }

            if (!HasJsonToken(root, "OperationAutoCompileMaxAttempts"))
            {
                settings.OperationAutoCompileMaxAttempts = settings.PiaAutoCompileMaxAttempts;
            }

            if (!HasJsonToken(root, "OperationAutoRunEnabled"))
            {
                settings.OperationAutoRunEnabled = settings.PiaAutoRunEnabled;
            }

            if (!HasJsonToken(root, "PiaShowPaneOnStartup"))
            {
                settings.PiaShowPaneOnStartup = DefaultPiaShowPaneOnStartup;
            }

            if (!HasJsonToken(root, "UiLanguage"))
            {
                settings.UiLanguage = DefaultUiLanguage;
            }

            // Order matters here. PiaAutoBackupEnabled gets its default before
            // OperationAutoBackupEnabled copies it, so a file missing both keys ends with both
            // true.
            if (!HasJsonToken(root, "PiaAutoBackupEnabled"))
            {
                settings.PiaAutoBackupEnabled = DefaultPiaAutoBackupEnabled;
            }

            if (!HasJsonToken(root, "OperationAutoBackupEnabled"))
            {
                settings.OperationAutoBackupEnabled = settings.PiaAutoBackupEnabled;
            }

            if (!HasJsonToken(root, "OperationAutoRunRepairMaxAttempts"))
            {
                settings.OperationAutoRunRepairMaxAttempts = settings.PiaAutoRunRepairMaxAttempts;
            }

            if (!HasJsonToken(root, "OperationTemperature"))
            {
                settings.OperationTemperature = settings.PiaTemperature;
            }

            if (!HasJsonToken(root, "OperationThinkingMode"))
            {
                settings.OperationThinkingMode = settings.PiaThinkingMode;
            }

            if (!HasJsonToken(root, "OperationThinkingEnabled"))
            {
                settings.OperationThinkingEnabled = settings.PiaThinkingEnabled;
            }

            if (!HasJsonToken(root, "OperationAutoThinkingFailureThreshold"))
            {
                settings.OperationAutoThinkingFailureThreshold = settings.PiaAutoThinkingFailureThreshold;
            }
        }

        /// <summary>
        /// Case-insensitive name test over top-level properties only. Nested objects are not
        /// searched.
        /// </summary>
        private static bool HasJsonToken(JObject root, string name)
        {
            if (root == null)
            {
                return false;
            }

            return root
                .Properties()
                .Any(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A JSON boolean is returned as is. A string is trimmed and parsed with bool.TryParse, so
        /// 'True' or ' false ' work. A missing key or a string that does not parse returns the
        /// fallback.
        /// </summary>
        private static bool ReadBoolToken(JObject root, string name, bool fallback)
        {
            if (root == null)
            {
                return fallback;
            }

            var token = root[name];
            if (token == null)
            {
                return fallback;
            }

            if (token.Type == JTokenType.Boolean)
            {
                return token.Value<bool>();
            }

            var raw = (token.Value<string>() ?? string.Empty).Trim();
            return bool.TryParse(raw, out var parsed) ? parsed : fallback;
        }

        /// <summary>
        /// A missing key or a value that is blank after trimming keeps the fallback, so an empty
        /// string in JSON never clears an existing value.
        /// </summary>
        private static string ReadStringToken(JObject root, string name, string fallback)
        {
            if (root == null)
            {
                return fallback;
            }

            var token = root[name];
            if (token == null)
            {
                return fallback;
            }

            var value = (token.Value<string>() ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Parses with bool.TryParse after trimming. Values such as 1 or yes are not booleans there
        /// and give the fallback.
        /// </summary>
        private static bool ReadBoolAttribute(XElement node, string name, bool fallback)
        {
            if (node == null)
            {
                return fallback;
            }

            return bool.TryParse(((string)node.Attribute(name) ?? string.Empty).Trim(), out var value) ? value : fallback;
        }

        /// <summary>
        /// Parses with int.TryParse after trimming. An unparsable or overflowing value gives the
        /// fallback; range checks are left to the Normalize methods.
        /// </summary>
        private static int ReadIntAttribute(XElement node, string name, int fallback)
        {
            if (node == null)
            {
                return fallback;
            }

            return int.TryParse(((string)node.Attribute(name) ?? string.Empty).Trim(), out var value) ? value : fallback;
        }

        /// <summary>
        /// Tries the invariant format first, then the current culture. Example: '0,5' fails the
        /// invariant parse because NumberStyles.Float allows no thousands separator, but in a
        /// culture that uses a decimal comma it then parses as 0.5. A value neither parse accepts
        /// gives the fallback.
        /// </summary>
        private static double ReadDoubleAttribute(XElement node, string name, double fallback)
        {
            if (node == null)
            {
                return fallback;
            }

            var raw = ((string)node.Attribute(name) ?? string.Empty).Trim();
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            return double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ? value : fallback;
        }

        private static SpeechSettings CreateDefaultSpeechSettings()
        {
            return ProviderCatalog.CreateSpeechSettings();
        }

        /// <summary>
        /// Returns new objects and leaves the input untouched. A null speech object or provider
        /// block is replaced by catalog defaults. Strings are trimmed, with null becoming empty,
        /// and only the first provider's WebSocketUrl is filled with a default when blank.
        /// </summary>
        private static SpeechSettings NormalizeSpeechSettings(SpeechSettings speech)
        {
            var defaults = CreateDefaultSpeechSettings();
            var incoming = speech ?? defaults;
            var aliyun = incoming.Aliyun ?? defaults.Aliyun;
            var tencent = incoming.Tencent ?? defaults.Tencent;

            return new SpeechSettings
            {
                Aliyun = new AliyunSpeechProviderSettings
                {
                    Enabled = aliyun.Enabled,
                    AppKey = (aliyun.AppKey ?? string.Empty).Trim(),
                    Token = (aliyun.Token ?? string.Empty).Trim(),
                    TokenEndpoint = (aliyun.TokenEndpoint ?? string.Empty).Trim(),
                    WebSocketUrl = NormalizeAliyunSpeechWebSocketUrl(aliyun.WebSocketUrl)
                },
                Tencent = new TencentSpeechProviderSettings
                {
                    Enabled = tencent.Enabled,
                    AppId = (tencent.AppId ?? string.Empty).Trim(),
                    SecretId = (tencent.SecretId ?? string.Empty).Trim(),
                    SecretKey = (tencent.SecretKey ?? string.Empty).Trim(),
                    WebSocketUrl = (tencent.WebSocketUrl ?? string.Empty).Trim()
                }
            };
        }

        /// <summary>
        /// Builds a new settings object in which each Pia/Operation pair is merged into one value
        /// stored on both sides. Model keys and prompts prefer the Operation side when it is
        /// non-blank; numbers prefer it when positive, and the result is then clamped. Example: an
        /// Operation run timeout of 0 and a Pia run timeout of 2 give
        /// NormalizePiaRunTimeoutSeconds(2), which is 5, on both sides. A null input starts from
        /// CreateDefault.
        /// </summary>
        private static ProviderSettings NormalizeSettings(ProviderSettings settings)
        {
            var normalized = settings ?? CreateDefault();
            var operationSelectedModelKey = string.IsNullOrWhiteSpace(normalized.OperationSelectedModelKey)
                ? (normalized.PiaSelectedModelKey ?? string.Empty).Trim()
                : normalized.OperationSelectedModelKey.Trim();
            // The Pia key falls back to the already merged Operation key, so when both are blank
            // both end up empty.
            var piaSelectedModelKey = string.IsNullOrWhiteSpace(normalized.PiaSelectedModelKey)
                ? operationSelectedModelKey
                : normalized.PiaSelectedModelKey.Trim();
            var runTimeoutSeconds = NormalizePiaRunTimeoutSeconds(
                normalized.OperationRunTimeoutSeconds > 0
                    ? normalized.OperationRunTimeoutSeconds
                    : normalized.PiaRunTimeoutSeconds);
            var aiApiTimeoutSeconds = NormalizePiaAiApiTimeoutSeconds(
                normalized.OperationAiApiTimeoutSeconds > 0
                    ? normalized.OperationAiApiTimeoutSeconds
                    : normalized.PiaAiApiTimeoutSeconds);
            var autoCompileMaxAttempts = NormalizePiaAutoCompileMaxAttempts(
                normalized.OperationAutoCompileMaxAttempts > 0
                    ? normalized.OperationAutoCompileMaxAttempts
                    : normalized.PiaAutoCompileMaxAttempts);
            var autoRunRepairMaxAttempts = NormalizePiaAutoRunRepairMaxAttempts(
                normalized.OperationAutoRunRepairMaxAttempts > 0
                    ? normalized.OperationAutoRunRepairMaxAttempts
                    : normalized.PiaAutoRunRepairMaxAttempts);
            // Temperature reads only the Operation side. During Load, the compatibility step has
            // already copied the Pia value there when the file lacked the Operation key.
            var temperature = NormalizePiaTemperature(
                normalized.OperationTemperature);
            // Thinking is on when either side has it on. For example, Operation false and Pia true
            // give true on both sides.
            var thinkingEnabled = normalized.OperationThinkingEnabled || normalized.PiaThinkingEnabled;
            var thinkingFailureThreshold = NormalizePiaAutoThinkingFailureThreshold(
                normalized.OperationAutoThinkingFailureThreshold > 0
                    ? normalized.OperationAutoThinkingFailureThreshold
                    : normalized.PiaAutoThinkingFailureThreshold);
            // The mode uses the merged flag and threshold. Since the threshold is already at least
            // 1, an unrecognised mode always resolves to speed here.
            var thinkingMode = NormalizePiaThinkingMode(
                string.IsNullOrWhiteSpace(normalized.OperationThinkingMode)
                    ? normalized.PiaThinkingMode
                    : normalized.OperationThinkingMode,
                thinkingEnabled,
                thinkingFailureThreshold);

            // Gateway fields are only trimmed here. The chat model key is kept except that null
            // becomes empty. The system prompt is regenerated on every call, whatever the input
            // held.
            var result = new ProviderSettings
            {
                DefaultProvider = normalized.DefaultProvider,
                DeveloperModeEnabled = normalized.DeveloperModeEnabled,
                ModelAccessMode = ModelAccessModes.Normalize(normalized.ModelAccessMode),
                GatewayBaseUrl = (normalized.GatewayBaseUrl ?? string.Empty).Trim(),
                GatewayApiKey = (normalized.GatewayApiKey ?? string.Empty).Trim(),
                GatewayModel = (normalized.GatewayModel ?? string.Empty).Trim(),
                ChatSelectedModelKey = normalized.ChatSelectedModelKey ?? string.Empty,
                ChatSelectedRiskMode = NormalizeRiskMode(normalized.ChatSelectedRiskMode),
                PiaSelectedModelKey = piaSelectedModelKey,
                PiaPageTheme = NormalizePiaPageTheme(normalized.PiaPageTheme),
                PiaShowPaneOnStartup = normalized.PiaShowPaneOnStartup,
                UiLanguage = NormalizeUiLanguage(normalized.UiLanguage),
                PiaFileAttachmentMaxBytes = NormalizePiaFileAttachmentMaxBytes(normalized.PiaFileAttachmentMaxBytes),
                OperationSelectedModelKey = operationSelectedModelKey,
                PiaSystemPrompt = GetPiaCSharpSystemPrompt(),
                PiaRepairPrompt = string.IsNullOrWhiteSpace(normalized.PiaRepairPrompt)
                    ? DefaultPiaRepairPrompt
                    : normalized.PiaRepairPrompt.Trim(),
                OperationRepairPrompt = string.IsNullOrWhiteSpace(normalized.OperationRepairPrompt)
                    ? (string.IsNullOrWhiteSpace(normalized.PiaRepairPrompt)
                        ? DefaultPiaRepairPrompt
                        : normalized.PiaRepairPrompt.Trim())
                    : normalized.OperationRepairPrompt.Trim(),
                PiaRunTimeoutSeconds = runTimeoutSeconds,
                OperationRunTimeoutSeconds = runTimeoutSeconds,
                PiaAiApiTimeoutSeconds = aiApiTimeoutSeconds,
                OperationAiApiTimeoutSeconds = aiApiTimeoutSeconds,
                PiaAutoCompileMaxAttempts = autoCompileMaxAttempts,
                OperationAutoCompileMaxAttempts = autoCompileMaxAttempts,
                PiaAutoRunEnabled = normalized.PiaAutoRunEnabled,
                OperationAutoRunEnabled = normalized.OperationAutoRunEnabled,
                PiaAutoBackupEnabled = normalized.OperationAutoBackupEnabled,
                PiaBackupDirectory = normalized.PiaBackupDirectory,
                OperationAutoBackupEnabled = normalized.OperationAutoBackupEnabled,
                PiaAutoRunRepairMaxAttempts = autoRunRepairMaxAttempts,
                OperationAutoRunRepairMaxAttempts = autoRunRepairMaxAttempts,
                PiaTemperature = temperature,
                OperationTemperature = temperature,
                PiaThinkingMode = thinkingMode,
                OperationThinkingMode = thinkingMode,
                PiaThinkingEnabled = thinkingEnabled,
                OperationThinkingEnabled = thinkingEnabled,
                PiaAutoThinkingFailureThreshold = thinkingFailureThreshold,
                OperationAutoThinkingFailureThreshold = thinkingFailureThreshold,
                Speech = NormalizeSpeechSettings(normalized.Speech)
            };

            // Provider names are trimmed and de-duplicated case-insensitively, and the first
            // occurrence wins. Entries with blank names are dropped and a blank type becomes
            // openai_compatible. BaseUrl, ApiKey and Model keep their text, with null turned into
            // empty.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var provider in normalized.Providers ?? Enumerable.Empty<ProviderDefinition>())
            {
                if (provider == null || string.IsNullOrWhiteSpace(provider.ProviderName))
                {
                    continue;
                }

                var name = provider.ProviderName.Trim();
                if (names.Contains(name))
                {
                    continue;
                }

                names.Add(name);
                result.Providers.Add(new ProviderDefinition
                {
                    ProviderName = name,
                    ProviderType = string.IsNullOrWhiteSpace(provider.ProviderType) ? "openai_compatible" : provider.ProviderType.Trim(),
                    BaseUrl = provider.BaseUrl ?? string.Empty,
                    ApiKey = provider.ApiKey ?? string.Empty,
                    Model = provider.Model ?? string.Empty,
                    Enabled = provider.Enabled,
                    Selectable = provider.Selectable
                });
            }

            // When no usable provider is left, everything merged above is discarded and full
            // defaults are returned, so options such as theme or timeouts are reset as well.
            if (result.Providers.Count == 0)
            {
                return CreateDefault();
            }

            // The default provider must name a kept provider, compared case-insensitively.
            // Otherwise the first kept provider in list order takes its place.
            if (string.IsNullOrWhiteSpace(result.DefaultProvider) || !result.Providers.Any(x => x.ProviderName.Equals(result.DefaultProvider, StringComparison.OrdinalIgnoreCase)))
            {
                result.DefaultProvider = result.Providers[0].ProviderName;
            }

            return result;
        }

        /// <summary>
        /// Baseline settings: both sides of every pair are equal, the gateway is the default
        /// provider, and providers and speech come from the catalog. NormalizeSettings returns this
        /// whenever no provider survives.
        /// </summary>
        private static ProviderSettings CreateDefault()
        {
            return new ProviderSettings
            {
                DefaultProvider = "ExcelAiGateway",
                DeveloperModeEnabled = false,
                ModelAccessMode = "Gateway",
                GatewayBaseUrl = "https://gateway.example/v1",
                GatewayApiKey = "excel-ai-vsto:change-me-client-secret;excel-ai-wps:change-me-wps-client-secret",
                GatewayModel = "glm-5.1",
                ChatSelectedModelKey = "ExcelAiGateway|glm-5.1",
                ChatSelectedRiskMode = "Standard",
                PiaSelectedModelKey = "ExcelAiGateway|glm-5.1",
                PiaPageTheme = DefaultPiaPageTheme,
                PiaShowPaneOnStartup = DefaultPiaShowPaneOnStartup,
                UiLanguage = DefaultUiLanguage,
                PiaFileAttachmentMaxBytes = DefaultPiaFileAttachmentMaxBytes,
                OperationSelectedModelKey = "ExcelAiGateway|glm-5.1",
                PiaSystemPrompt = GetPiaCSharpSystemPrompt(),
                PiaRepairPrompt = DefaultPiaRepairPrompt,
                OperationRepairPrompt = DefaultPiaRepairPrompt,
                PiaRunTimeoutSeconds = DefaultPiaRunTimeoutSeconds,
                OperationRunTimeoutSeconds = DefaultPiaRunTimeoutSeconds,
                PiaAiApiTimeoutSeconds = DefaultPiaAiApiTimeoutSeconds,
                OperationAiApiTimeoutSeconds = DefaultPiaAiApiTimeoutSeconds,
                PiaAutoCompileMaxAttempts = DefaultPiaAutoCompileMaxAttempts,
                OperationAutoCompileMaxAttempts = DefaultPiaAutoCompileMaxAttempts,
                PiaAutoRunEnabled = DefaultPiaAutoRunEnabled,
                OperationAutoRunEnabled = DefaultPiaAutoRunEnabled,
                PiaAutoBackupEnabled = DefaultPiaAutoBackupEnabled,
                PiaBackupDirectory = string.Empty,
                OperationAutoBackupEnabled = DefaultPiaAutoBackupEnabled,
                PiaAutoRunRepairMaxAttempts = DefaultPiaAutoRunRepairMaxAttempts,
                OperationAutoRunRepairMaxAttempts = DefaultPiaAutoRunRepairMaxAttempts,
                PiaTemperature = DefaultPiaTemperature,
                OperationTemperature = DefaultPiaTemperature,
                PiaThinkingMode = DefaultPiaThinkingMode,
                OperationThinkingMode = DefaultPiaThinkingMode,
                PiaThinkingEnabled = DefaultPiaThinkingEnabled,
                OperationThinkingEnabled = DefaultPiaThinkingEnabled,
                PiaAutoThinkingFailureThreshold = DefaultPiaAutoThinkingFailureThreshold,
                OperationAutoThinkingFailureThreshold = DefaultPiaAutoThinkingFailureThreshold,
                Speech = ProviderCatalog.CreateSpeechSettings(),
                Providers = ProviderCatalog.CreateProviders()
            };
        }

        /// <summary>
        /// A case-insensitive match for Strict or Fast returns the canonical spelling. Blank or any
        /// other value becomes Standard.
        /// </summary>
        private static string NormalizeRiskMode(string riskMode)
        {
            if (string.IsNullOrWhiteSpace(riskMode))
            {
                return "Standard";
            }

            if (string.Equals(riskMode, "Strict", StringComparison.OrdinalIgnoreCase))
            {
                return "Strict";
            }

            if (string.Equals(riskMode, "Fast", StringComparison.OrdinalIgnoreCase))
            {
                return "Fast";
            }

            return "Standard";
        }

        /// <summary>
        /// Zero or negative means unset and gives the 10 MiB default. Positive values are clamped,
        /// so 524288 becomes 1048576 and 104857600 becomes 52428800.
        /// </summary>
        private static int NormalizePiaFileAttachmentMaxBytes(int maxBytes)
        {
            if (maxBytes <= 0)
            {
                return DefaultPiaFileAttachmentMaxBytes;
            }

            if (maxBytes < MinPiaFileAttachmentMaxBytes)
            {
                return MinPiaFileAttachmentMaxBytes;
            }

            if (maxBytes > MaxPiaFileAttachmentMaxBytes)
            {
                return MaxPiaFileAttachmentMaxBytes;
            }

            return maxBytes;
        }

        /// <summary>
        /// English is recognised as en-US, en or english in any case. Every other value, including
        /// blank or unknown codes such as fr, maps to zh-CN.
        /// </summary>
        private static string NormalizeUiLanguage(string language)
        {
            var normalized = (language ?? string.Empty).Trim();
            if (string.Equals(normalized, UiLanguageEnglish, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "en", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "english", StringComparison.OrdinalIgnoreCase))
            {
                return UiLanguageEnglish;
            }

            if (string.Equals(normalized, UiLanguageChinese, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "zh", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "zh_cn", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "zh-hans", StringComparison.OrdinalIgnoreCase))
            {
                return UiLanguageChinese;
            }

            return UiLanguageChinese;
        }

        /// <summary>
        /// Matches the canonical key or one of its aliases case-insensitively after trimming, and
        /// returns the canonical underscore key. For example, 'Light-Green' gives excel_light_green
        /// and 'gold' gives deep_yellow. Unknown or blank input gives simple.
        /// </summary>
        private static string NormalizePiaPageTheme(string theme)
        {
            var normalized = (theme ?? string.Empty).Trim();
            if (string.Equals(normalized, PiaPageThemeExcelLightGreen, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "excel-light-green", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "excel_light", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "light_green", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "light-green", StringComparison.OrdinalIgnoreCase))
            {
                return PiaPageThemeExcelLightGreen;
            }

            if (string.Equals(normalized, PiaPageThemeExcelGreen, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "excel-green", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "excelgreen", StringComparison.OrdinalIgnoreCase))
            {
                return PiaPageThemeExcelGreen;
            }

            if (string.Equals(normalized, PiaPageThemeGlassClear, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "glass-clear", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "clear_glass", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "clear-glass", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "transparent_glass", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "transparent-glass", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "frosted_glass", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "frosted-glass", StringComparison.OrdinalIgnoreCase))
            {
                return PiaPageThemeGlassClear;
            }

            if (string.Equals(normalized, PiaPageThemeGlassSilver, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "glass-silver", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "silver_glass", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "silver-glass", StringComparison.OrdinalIgnoreCase))
            {
                return PiaPageThemeGlassSilver;
            }

            if (string.Equals(normalized, PiaPageThemeGlassDark, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "glass-dark", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "dark_glass", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "dark-glass", StringComparison.OrdinalIgnoreCase))
            {
                return PiaPageThemeGlassDark;
            }

            if (string.Equals(normalized, PiaPageThemeDeepRed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "deep-red", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "red", StringComparison.OrdinalIgnoreCase))
            {
                return PiaPageThemeDeepRed;
            }

            if (string.Equals(normalized, PiaPageThemeDeepOrange, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "deep-orange", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "orange", StringComparison.OrdinalIgnoreCase))
            {
                return PiaPageThemeDeepOrange;
            }

            if (string.Equals(normalized, PiaPageThemeDeepYellow, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "deep-yellow", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "yellow", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "gold", StringComparison.OrdinalIgnoreCase))
            {
                return PiaPageThemeDeepYellow;
            }

            if (string.Equals(normalized, PiaPageThemeDeepBlue, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "deep-blue", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "blue", StringComparison.OrdinalIgnoreCase))
            {
                return PiaPageThemeDeepBlue;
            }

            return PiaPageThemeSimple;
        }

        /// <summary>
        /// Non-positive input means unset and gives 600. Values 1 to 4 rise to 5, and values above
        /// 3600 drop to 3600.
        /// </summary>
        private static int NormalizePiaRunTimeoutSeconds(int timeoutSeconds)
        {
            if (timeoutSeconds <= 0)
            {
                return DefaultPiaRunTimeoutSeconds;
            }

            if (timeoutSeconds < MinPiaRunTimeoutSeconds)
            {
                return MinPiaRunTimeoutSeconds;
            }

            if (timeoutSeconds > MaxPiaRunTimeoutSeconds)
            {
                return MaxPiaRunTimeoutSeconds;
            }

            return timeoutSeconds;
        }

        /// <summary>
        /// The system prompt always comes from ExcelAIPromptBuilder, so a value read from any file
        /// is replaced on every normalization.
        /// </summary>
        private static string GetPiaCSharpSystemPrompt()
        {
            return ExcelAIPromptBuilder.BuildPiaCSharpSystemPrompt();
        }

        /// <summary>
        /// Non-positive input gives 900. Values 1 to 29 rise to 30 and values above 3600 drop to
        /// 3600; 45 stays 45.
        /// </summary>
        private static int NormalizePiaAiApiTimeoutSeconds(int timeoutSeconds)
        {
            if (timeoutSeconds <= 0)
            {
                return DefaultPiaAiApiTimeoutSeconds;
            }

            if (timeoutSeconds < MinPiaAiApiTimeoutSeconds)
            {
                return MinPiaAiApiTimeoutSeconds;
            }

            if (timeoutSeconds > MaxPiaAiApiTimeoutSeconds)
            {
                return MaxPiaAiApiTimeoutSeconds;
            }

            return timeoutSeconds;
        }

        /// <summary>
        /// Non-positive input gives 5 and larger values are capped at 10, so stored values always
        /// lie between 1 and 10.
        /// </summary>
        private static int NormalizePiaAutoCompileMaxAttempts(int attempts)
        {
            if (attempts <= 0)
            {
                return DefaultPiaAutoCompileMaxAttempts;
            }

            if (attempts < MinPiaAutoCompileMaxAttempts)
            {
                return MinPiaAutoCompileMaxAttempts;
            }

            if (attempts > MaxPiaAutoCompileMaxAttempts)
            {
                return MaxPiaAutoCompileMaxAttempts;
            }

            return attempts;
        }

        /// <summary>
        /// Non-positive input gives 3 and larger values are capped at 10, so stored values always
        /// lie between 1 and 10.
        /// </summary>
        private static int NormalizePiaAutoRunRepairMaxAttempts(int attempts)
        {
            if (attempts <= 0)
            {
                return DefaultPiaAutoRunRepairMaxAttempts;
            }

            if (attempts < MinPiaAutoRunRepairMaxAttempts)
            {
                return MinPiaAutoRunRepairMaxAttempts;
            }

            if (attempts > MaxPiaAutoRunRepairMaxAttempts)
            {
                return MaxPiaAutoRunRepairMaxAttempts;
            }

            return attempts;
        }

        /// <summary>
        /// NaN or infinity gives 0.1, and out-of-range values clamp to 0 or 1. Values inside the
        /// range are rounded to two decimals with midpoints away from zero, so 0.125 becomes 0.13
        /// and 0.333 becomes 0.33.
        /// </summary>
        private static double NormalizePiaTemperature(double temperature)
        {
            if (double.IsNaN(temperature) || double.IsInfinity(temperature))
            {
                return DefaultPiaTemperature;
            }

            if (temperature < MinPiaTemperature)
            {
                return MinPiaTemperature;
            }

            if (temperature > MaxPiaTemperature)
            {
                return MaxPiaTemperature;
            }

            return Math.Round(temperature, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Non-positive input gives 3 and values above 5 drop to 5, so stored thresholds lie
        /// between 1 and 5.
        /// </summary>
        private static int NormalizePiaAutoThinkingFailureThreshold(int threshold)
        {
            if (threshold <= 0)
            {
                return DefaultPiaAutoThinkingFailureThreshold;
            }

            if (threshold < MinPiaAutoThinkingFailureThreshold)
            {
                return MinPiaAutoThinkingFailureThreshold;
            }

            if (threshold > MaxPiaAutoThinkingFailureThreshold)
            {
                return MaxPiaAutoThinkingFailureThreshold;
            }

            return threshold;
        }

        /// <summary>
        /// The known modes speed, reasoning and hybrid are matched case-insensitively and returned
        /// in lower case. Any other mode is derived: disabled thinking gives speed, and enabled
        /// thinking gives speed for a positive threshold and reasoning otherwise. Example: mode
        /// 'fast', enabled, threshold 0 gives reasoning; the same with threshold 3 gives speed.
        /// </summary>
        private static string NormalizePiaThinkingMode(string mode, bool thinkingEnabled, int threshold)
        {
            var normalized = (mode ?? string.Empty).Trim();
            if (string.Equals(normalized, DefaultPiaThinkingMode, StringComparison.OrdinalIgnoreCase))
            {
                return DefaultPiaThinkingMode;
            }

            if (string.Equals(normalized, "reasoning", StringComparison.OrdinalIgnoreCase))
            {
                return "reasoning";
            }

            if (string.Equals(normalized, "hybrid", StringComparison.OrdinalIgnoreCase))
            {
                return "hybrid";
            }

            if (!thinkingEnabled)
            {
                return DefaultPiaThinkingMode;
            }

            return threshold > 0 ? DefaultPiaThinkingMode : "reasoning";
        }

        /// <summary>
        /// A blank URL becomes the default endpoint constant. Any other value is trimmed but not
        /// checked further.
        /// </summary>
        private static string NormalizeAliyunSpeechWebSocketUrl(string url)
        {
            var normalized = (url ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return DefaultAliyunSpeechWebSocketUrl;
            }

            return normalized;
        }
    }
}
