/*
 * Supplies the built-in provider list, the default gateway constants and the default speech
 * settings. It also has normalizers that map stored gateway values onto the defaults of this
 * build. CreateProviders and CreateSpeechSettings return new objects on each call. The Normalize
 * methods carry saved configuration that points at a local gateway, or holds the old model list,
 * forward to the current defaults.
 */
using System;
using System.Collections.Generic;
using ExcelAiAddin.Contracts;

namespace ExcelAiAddin.Core.Configuration
{
    public static class ProviderCatalog
    {
        public const string GatewayProviderName = "ExcelAiGateway";
        public const string GatewayProviderType = "excelai_gateway";
        public const string ProductionGatewayBaseUrl = "https://gateway.sheetbot.example/v1";
        public const string DevelopmentGatewayBaseUrl = "http://127.0.0.1:5100/v1";
		/// <summary>
		/// Defaults resolve to the production base URL, which is also what
		/// NormalizeGatewayBaseUrlForCurrentBuild substitutes.
		/// </summary>
		public const string DefaultGatewayBaseUrl = ProductionGatewayBaseUrl;
        /// <summary>
        /// Credential text copied into the built-in gateway entry's ApiKey, which
        /// BuildSignedRequest in the support client later passes to the signer.
        /// </summary>
        public const string DefaultGatewayApiKey = "excel-ai-vsto:change-me-client-secret;excel-ai-wps:change-me-wps-client-secret";
        /// <summary>
        /// Used only in NormalizeGatewayModelForCurrentBuild, where a stored model string equal to
        /// it as a whole is replaced with DefaultGatewayModel.
        /// </summary>
        private const string LegacyDefaultGatewayModel = "localcodex-gpt-5.5,localcodex-gpt-5.4,localcodex-gpt-5.4-mini,localcodex-gpt-5.3-codex,localcodex-gpt-5.3-codex-spark";
        public const string DefaultGatewayModel = "glm-5.1";
        public const string DefaultProvider = GatewayProviderName;
        /// <summary>
        /// Selection keys are the provider name, a pipe and the model name, so all three defaults
        /// point at the same gateway model.
        /// </summary>
        public const string ChatSelectedModelKey = GatewayProviderName + "|" + DefaultGatewayModel;
        public const string PiaSelectedModelKey = GatewayProviderName + "|" + DefaultGatewayModel;
        public const string OperationSelectedModelKey = GatewayProviderName + "|" + DefaultGatewayModel;

        /// <summary>
        /// Returns a fresh mutable list on each call, with the gateway entry first. The other
        /// entries use the openai_compatible type with comma-separated model lists. Only the
        /// gateway and the loopback entry start enabled, and every entry is selectable.
        /// </summary>
        public static List<ProviderDefinition> CreateProviders()
        {
            return new List<ProviderDefinition>
            {
                new ProviderDefinition
                {
                    ProviderName = GatewayProviderName,
                    ProviderType = GatewayProviderType,
                    BaseUrl = DefaultGatewayBaseUrl,
                    ApiKey = DefaultGatewayApiKey,
                    Model = DefaultGatewayModel,
                    Enabled = true,
                    Selectable = true
                },
                new ProviderDefinition
                {
                    ProviderName = "ChatGLM",
                    ProviderType = "openai_compatible",
                    BaseUrl = "https://open.bigmodel.cn/api/paas/v4",
                    ApiKey = "change-me-chatglm-api-key",
                    Model = "GLM-5.1,GLM-5,GLM-5-Turbo,GLM-4.7,GLM-4.7-Flash,GLM-4.7-FlashX",
                    Enabled = false,
                    Selectable = true
                },
                new ProviderDefinition
                {
                    ProviderName = "openai",
                    ProviderType = "openai_compatible",
                    BaseUrl = "https://api.openai.com",
                    ApiKey = "sk-demo-openai-key",
                    Model = "gpt-5.5,gpt-5.4,gpt-5.4-mini,gpt-4.1,gpt-4.1-mini,o4-mini",
                    Enabled = false,
                    Selectable = true
                },
                new ProviderDefinition
                {
                    ProviderName = "deepseek",
                    ProviderType = "openai_compatible",
                    BaseUrl = "https://api.deepseek.com",
                    ApiKey = "change-me-deepseek-api-key",
                    Model = "deepseek-v4-pro,deepseek-v4-flash,deepseek-chat,deepseek-reasoner",
                    Enabled = false,
                    Selectable = true
                },
                new ProviderDefinition
                {
                    ProviderName = "LocalCodex",
                    ProviderType = "openai_compatible",
                    BaseUrl = "http://127.0.0.1:8787/v1",
                    ApiKey = string.Empty,
                    Model = "gpt-5.4,gpt-5.4-mini,gpt-5.5,gpt-5.3-codex,gpt-5.3-codex-spark",
                    Enabled = true,
                    Selectable = true
                }
            };
        }

        /// <summary>
        /// A blank value, or one whose host is loopback, is replaced by the default, so a stored
        /// DevelopmentGatewayBaseUrl comes back as the production base; anything else is returned
        /// trimmed.
        /// </summary>
        public static string NormalizeGatewayBaseUrlForCurrentBuild(string baseUrl)
        {
            var normalized = (baseUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized) || IsLocalGatewayBaseUrl(normalized))
            {
                return DefaultGatewayBaseUrl;
            }

            return normalized;
        }

        public static string NormalizeGatewayModelForCurrentBuild(string model)
        {
            var normalized = (model ?? string.Empty).Trim();
            // The legacy match is whole-string and case-insensitive after trimming, so a list that
            // shares only some of those models is kept as is.
            if (string.IsNullOrWhiteSpace(normalized) || string.Equals(normalized, LegacyDefaultGatewayModel, StringComparison.OrdinalIgnoreCase))
            {
                return DefaultGatewayModel;
            }

            return normalized;
        }

        public static string NormalizeGatewaySelectedModelKeyForCurrentBuild(string selectedModelKey)
        {
            // Only trims: null becomes an empty string and no key is rewritten.
            return (selectedModelKey ?? string.Empty).Trim();
        }

        private static bool IsLocalGatewayBaseUrl(string baseUrl)
        {
            // Text that is not an absolute URI counts as not local, so
            // NormalizeGatewayBaseUrlForCurrentBuild returns a relative or malformed value
            // unchanged.
            if (!Uri.TryCreate((baseUrl ?? string.Empty).Trim(), UriKind.Absolute, out var uri))
            {
                return false;
            }

            return uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsProductionGatewayBaseUrl(string baseUrl)
        {
            if (!Uri.TryCreate((baseUrl ?? string.Empty).Trim(), UriKind.Absolute, out var uri))
            {
                return false;
            }

            // Compares the host only, so scheme, port and path do not matter.
            return uri.Host.Equals("gateway.sheetbot.example", StringComparison.OrdinalIgnoreCase);
        }

        public static SpeechSettings CreateSpeechSettings()
        {
            // Returns a new object on each call: the first speech provider block is enabled with
            // preset app key, token and socket URL, and the second is disabled with empty fields.
            return new SpeechSettings
            {
                Aliyun = new AliyunSpeechProviderSettings
                {
                    Enabled = true,
                    AppKey = "YOUR_ALIYUN_APP_KEY",
                    Token = "YOUR_ALIYUN_TOKEN",
                    TokenEndpoint = string.Empty,
                    WebSocketUrl = "wss://nls-gateway.cn-shanghai.aliyuncs.com/ws/v1"
                },
                Tencent = new TencentSpeechProviderSettings
                {
                    Enabled = false,
                    AppId = string.Empty,
                    SecretId = string.Empty,
                    SecretKey = string.Empty,
                    WebSocketUrl = string.Empty
                }
            };
        }
    }
}
