using System;
using System.Collections.Generic;
using System.Reflection;
using ExcelAiAddin.Contracts;

namespace ExcelAiAddin.Vsto.UI
{
    /// <summary>
    /// The result of compiling one generated class in memory; Assembly is null when compiling
    /// failed.
    /// </summary>
    internal sealed class PiaGeneratedClassCompilationOutcome
    {
        public bool Success { get; set; }
        public Assembly Assembly { get; set; }
        public string Diagnostics { get; set; }
    }

    /// <summary>
    /// A public Run method found on a generated type. PreferenceOrder 0 is Run(Excel.Application),
    /// 1 is Run().
    /// </summary>
    internal sealed class PiaGeneratedClassRunCandidate
    {
        public Type Type { get; set; }
        public MethodInfo Method { get; set; }
        public bool RequiresExcelApplicationParameter { get; set; }
        public int PreferenceOrder { get; set; }
    }

    /// <summary>
    /// One line of the AI conversation log (NDJSON): a request, a response or an error.
    /// </summary>
    internal sealed class PiaAiConversationLogEntry
    {
        public string Timestamp { get; set; }
        public string FlowId { get; set; }
        public string Stage { get; set; }
        public int AttemptInFlow { get; set; }
        public int CallSerial { get; set; }
        public string Direction { get; set; }
        public string TaskId { get; set; }
        public string ModelDisplayName { get; set; }
        public string ProviderName { get; set; }
        public string ProviderType { get; set; }
        public string Model { get; set; }
        public string Prompt { get; set; }
        public string ContextJson { get; set; }
        public string GenerationMode { get; set; }
        public double? Temperature { get; set; }
        public bool EnableThinking { get; set; }
        public string ThinkingEffort { get; set; }
        public string Output { get; set; }
        public string RawResponse { get; set; }
        public string Explanation { get; set; }
        public string Exception { get; set; }
        public string LogPath { get; set; }
    }

    /// <summary>
    /// One entry of the pane's task log as the page shows it. LogKey is set only for entries that
    /// are updated in place, such as a model stream.
    /// </summary>
    internal sealed class PiaGeneratedClassInMemoryCompileTestLogEntry
    {
        public string LogKey { get; set; }
        public string Timestamp { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }
        public string ActionPath { get; set; }
        public List<ChatImageAttachment> ImageAttachments { get; set; } = new List<ChatImageAttachment>();
        public List<ChatFileAttachment> FileAttachments { get; set; } = new List<ChatFileAttachment>();
    }

    /// <summary>
    /// A submitted request as the history lists it; Id is the SQLite row id.
    /// </summary>
    internal sealed class PiaPromptHistoryItem
    {
        public long Id { get; set; }
        public string Timestamp { get; set; }
        public string FlowId { get; set; }
        public string TaskId { get; set; }
        public string ModelDisplayName { get; set; }
        public string Prompt { get; set; }
        public string BackupId { get; set; }
        public string BackupPath { get; set; }
        public string BackupStatus { get; set; }
    }

    /// <summary>
    /// Picks the Chinese or the English text for the UI language.
    /// </summary>
    internal static class UiText
    {
        public static string T(string uiLanguage, string chinese, string english)
        {
            return UiLanguage.IsEnglish(uiLanguage) ? english : chinese;
        }
    }

    /// <summary>
    /// The UI languages: en-US, and zh-CN for everything else, as the settings store keeps them.
    /// </summary>
    internal static class UiLanguage
    {
        public const string Chinese = "zh-CN";
        public const string English = "en-US";

        public static string Normalize(string uiLanguage)
        {
            string normalized = (uiLanguage ?? string.Empty).Trim();
            return string.Equals(normalized, English, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "en", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "english", StringComparison.OrdinalIgnoreCase)
                ? English
                : Chinese;
        }

        public static bool IsEnglish(string uiLanguage)
        {
            return Normalize(uiLanguage) == English;
        }
    }
}
