/*
 * Settings for model access, for the Pia and Operation pipelines, and for speech input. Most
 * options come in Pia and Operation pairs with identical defaults: 600-second run and API
 * timeouts, five compile attempts, three run-repair attempts, temperature 0.1, thinking mode
 * "speed" and a thinking failure threshold of 3. ModelAccessMode defaults to Gateway, the same
 * value ModelAccessModes.Normalize falls back to. SpeechSettings nests one settings object per
 * speech provider, each created non-null.
 */
using System.Collections.Generic;

namespace ExcelAiAddin.Contracts
{
    public sealed class ProviderSettings
    {
        public string DefaultProvider { get; set; }
        public bool DeveloperModeEnabled { get; set; }
        /// <summary>
        /// Reading this through ModelAccessModes.Normalize maps any spelling other than Direct to
        /// Gateway as well.
        /// </summary>
        public string ModelAccessMode { get; set; } = "Gateway";
        public string GatewayBaseUrl { get; set; }
        public string GatewayApiKey { get; set; }
        public string GatewayModel { get; set; }
        public string ChatSelectedModelKey { get; set; }
        public string ChatSelectedRiskMode { get; set; }
        public string PiaSelectedModelKey { get; set; }
        public string OperationSelectedModelKey { get; set; }
        public string PiaSystemPrompt { get; set; }
        public string PiaRepairPrompt { get; set; }
        public string OperationRepairPrompt { get; set; }
        public string PiaBackupDirectory { get; set; }
        public string PiaPageTheme { get; set; } = "simple";
        public bool PiaShowPaneOnStartup { get; set; } = true;
        public string UiLanguage { get; set; } = "zh-CN";
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes.
        /// </summary>
        public int PiaFileAttachmentMaxBytes { get; set; } = 10 * 1024 * 1024;
        public int PiaRunTimeoutSeconds { get; set; } = 600;
        public int OperationRunTimeoutSeconds { get; set; } = 600;
        public int PiaAiApiTimeoutSeconds { get; set; } = 600;
        public int OperationAiApiTimeoutSeconds { get; set; } = 600;
        public int PiaAutoCompileMaxAttempts { get; set; } = 5;
        public int OperationAutoCompileMaxAttempts { get; set; } = 5;
        public bool PiaAutoRunEnabled { get; set; } = true;
        public bool OperationAutoRunEnabled { get; set; } = true;
        public bool PiaAutoBackupEnabled { get; set; } = true;
        public bool OperationAutoBackupEnabled { get; set; } = true;
        public int PiaAutoRunRepairMaxAttempts { get; set; } = 3;
        public int OperationAutoRunRepairMaxAttempts { get; set; } = 3;
        public double PiaTemperature { get; set; } = 0.1;
        public double OperationTemperature { get; set; } = 0.1;
        public string PiaThinkingMode { get; set; } = "speed";
        public string OperationThinkingMode { get; set; } = "speed";
        /// <summary>
        /// Both thinking flags default to false, while both thinking-mode strings default to
        /// "speed".
        /// </summary>
        public bool PiaThinkingEnabled { get; set; }
        public bool OperationThinkingEnabled { get; set; }
        public int PiaAutoThinkingFailureThreshold { get; set; } = 3;
        public int OperationAutoThinkingFailureThreshold { get; set; } = 3;
        public SpeechSettings Speech { get; set; } = new SpeechSettings();
        public List<ProviderDefinition> Providers { get; set; } = new List<ProviderDefinition>();
    }

    public sealed class SpeechSettings
    {
        public AliyunSpeechProviderSettings Aliyun { get; set; } = new AliyunSpeechProviderSettings();
        public TencentSpeechProviderSettings Tencent { get; set; } = new TencentSpeechProviderSettings();
    }

    public sealed class AliyunSpeechProviderSettings
    {
        /// <summary>
        /// Starts true even though AppKey and Token start null, so an enabled flag does not mean
        /// the credentials are filled in.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public string AppKey { get; set; }
        public string Token { get; set; }
        public string TokenEndpoint { get; set; }
        public string WebSocketUrl { get; set; } = "wss://nls-gateway.cn-shanghai.aliyuncs.com/ws/v1";
    }

    /// <summary>
    /// Bundles the generated script with its explanation, the model name, the raw model text and
    /// the call's diagnostics; ModelCallDiagnostics may be left null.
    /// </summary>
    public sealed class PythonScriptGenerationResponse
    {
        public string TaskId { get; set; }
        public string PythonScript { get; set; }
        public string Explanation { get; set; }
        public string ModelName { get; set; }
        public string RawResponse { get; set; }
        public ModelCallDiagnostics ModelCallDiagnostics { get; set; }
    }
}
