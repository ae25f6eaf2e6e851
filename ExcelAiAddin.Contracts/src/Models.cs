/*
 * Request, diagnostic, audit and settings records passed between the add-in's chat,
 * code-generation and execution stages, plus helpers that classify mode strings. A ChatTaskRequest
 * carries the prompt, workbook context, attachments and model options. Model calls report through
 * ModelCallDiagnostics, which can be carried on ModelProviderRequestException. PiaAuditEvent
 * groups optional snapshots of model, request, response, compile, backup and run for one step.
 * GenerationModes and ModelAccessModes compare strings ignoring case, so stored or incoming values
 * need not match the constants' casing.
 */
using System;
using System.Collections.Generic;

namespace ExcelAiAddin.Contracts
{
    /// <summary>
    /// Risk tiers in ascending order: Low = 0, Medium = 1, High = 2, Destructive = 3. Confirm,
    /// Critical and Danger are aliases with the same numbers, so they compare equal and a switch
    /// cannot list both names of one pair as separate cases.
    /// </summary>
    public enum OperationalRiskLevel
    {
        Low,
        Medium,
        High,
        Destructive,
        /// <summary>
        /// Parsing "Confirm" gives 1, the same value as Medium, so a check such as Level &gt;=
        /// Medium is true for it.
        /// </summary>
        Confirm = Medium,
        Critical = High,
        Danger = Destructive
    }

    public sealed class RiskAssessment
    {
        public OperationalRiskLevel Level { get; set; }
        public bool RequiresConfirmation { get; set; }
        /// <summary>
        /// Starts as an empty list, never null unless a caller assigns null.
        /// </summary>
        public List<string> Triggers { get; set; } = new List<string>();
    }

    public sealed class AuditLogEntry
    {
        public long Id { get; set; }
        public string TaskId { get; set; }
        public string EventType { get; set; }
        public string Payload { get; set; }
        /// <summary>
        /// Set to local time when the object is constructed, not when it is stored; a deserializer
        /// that assigns the property overwrites it.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    public sealed class BackupSnapshot
    {
        public string SnapshotId { get; set; }
        public string TaskId { get; set; }
        public string SourceWorkbookPath { get; set; }
        public string SnapshotPath { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    public sealed class ChatTaskRequest
    {
        public string TaskId { get; set; }
        public string UserPrompt { get; set; }
        public string PromptAppendix { get; set; }
        public string SystemPrompt { get; set; }
        public WorkbookContext Context { get; set; }
        /// <summary>
        /// Both attachment lists start empty, so a request without attachments can be enumerated
        /// without null checks.
        /// </summary>
        public List<ChatImageAttachment> ImageAttachments { get; set; } = new List<ChatImageAttachment>();
        public List<ChatFileAttachment> FileAttachments { get; set; } = new List<ChatFileAttachment>();
        /// <summary>
        /// Defaults to agent_plan, for which GenerationModes.IsSourceGeneration returns false.
        /// </summary>
        public string GenerationMode { get; set; } = GenerationModes.AgentPlan;
        public AIModelConfig ModelConfig { get; set; }
        public GatewayClientContext GatewayClientContext { get; set; }
        /// <summary>
        /// Nullable so that leaving it unset differs from an explicit 0.0.
        /// </summary>
        public double? Temperature { get; set; }
        public bool EnableThinking { get; set; }
        public string ThinkingEffort { get; set; }
        public string ExecutionStrategy { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Holds the raw content as Base64Data and any text taken from it as ExtractedText; nothing
    /// here checks SizeBytes or Sha256 against the data.
    /// </summary>
    public sealed class ChatFileAttachment
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public string Kind { get; set; }
        public string Base64Data { get; set; }
        public string ExtractedText { get; set; }
        public long SizeBytes { get; set; }
        public string Source { get; set; }
        public string Sha256 { get; set; }
    }

    public sealed class ExecutionChangeSummary
    {
        public string AffectedSheets { get; set; }
        public string AffectedRange { get; set; }
        public int EstimatedCellWrites { get; set; }
        public string Notes { get; set; }
    }

    public sealed class ExecutionRequest
    {
        public string TaskId { get; set; }
        public string PythonScript { get; set; }
        public WorkbookContext Context { get; set; }
        /// <summary>
        /// Defaults to false, so a request counts as confirmed only when this is set explicitly.
        /// </summary>
        public bool Confirmed { get; set; }
        public string PipeName { get; set; }
    }

    /// <summary>
    /// Identifies the calling client to the gateway, with fields for an AccessToken and for an
    /// anonymous id and token pair; this type does not require any of them to be set.
    /// </summary>
    public sealed class GatewayClientContext
    {
        public string HostType { get; set; }
        public string ClientVersion { get; set; }
        public string DeviceId { get; set; }
        public string UserKey { get; set; }
        public string TraceId { get; set; }
        public string SubmissionId { get; set; }
        public string AiCallId { get; set; }
        public string CountryCode { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Nullable so that an unknown offset differs from a real offset of 0 minutes.
        /// </summary>
        public int? TimeZoneOffsetMinutes { get; set; }
        public string AccessToken { get; set; }
        public string AnonymousId { get; set; }
        public string AnonymousToken { get; set; }
        public GatewayClientEnvironment ClientEnvironment { get; set; }
    }

    public sealed class GatewayClientEnvironment
    {
        /// <summary>
        /// Starts at 1; the string fields ending in Json hold serialized detail next to the typed
        /// fields.
        /// </summary>
        public int ProfileSchemaVersion { get; set; } = 1;
        public string OsName { get; set; }
        public string OsVersion { get; set; }
        public string OsArchitecture { get; set; }
        public string OfficeProduct { get; set; }
        public string OfficeVersion { get; set; }
        public string OfficeBitness { get; set; }
        public string OfficeCulture { get; set; }
        public string CpuName { get; set; }
        public int? CpuLogicalCores { get; set; }
        public int? MemoryTotalMb { get; set; }
        public int? PrimaryScreenWidth { get; set; }
        public int? PrimaryScreenHeight { get; set; }
        public int? ScreenDpi { get; set; }
        public decimal? ScreenScale { get; set; }
        public string EnvironmentHash { get; set; }
        public string EnvironmentJson { get; set; }
        public string InstalledAddinsJson { get; set; }
        public string ScreensJson { get; set; }
    }

    /// <summary>
    /// String values naming what a model is asked to produce. LegacyPiaCSharpClass is a second
    /// spelling that IsOfficePiaCSharp accepts alongside OfficePiaCSharpClass.
    /// </summary>
    public static class GenerationModes
    {
        public const string AgentPlan = "agent_plan";
        public const string PythonScript = "python_script";
        public const string LegacyPiaCSharpClass = "pia_csharp_class";
        public const string OfficePiaCSharpClass = "office_pia_csharp_class";
        public const string WpsCppOperation = "wps_cpp_operation";
        public const string IntentRoutingJson = "intent_routing_json";
        public const string GeneralChatText = "general_chat_text";

        public static bool IsOfficePiaCSharp(string generationMode)
        {
            // Ignores case, so "PIA_CSHARP_CLASS" and "office_pia_csharp_class" both return true;
            // null returns false because string.Equals with one null argument is false.
            return string.Equals(generationMode, OfficePiaCSharpClass, StringComparison.OrdinalIgnoreCase)
                || string.Equals(generationMode, LegacyPiaCSharpClass, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsWpsCppOperation(string generationMode)
        {
            return string.Equals(generationMode, WpsCppOperation, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSourceGeneration(string generationMode)
        {
            // Groups the modes whose output is source code: "python_script", both C# class modes
            // and "wps_cpp_operation" return true, while "agent_plan", "intent_routing_json",
            // "general_chat_text" and null return false.
            return string.Equals(generationMode, PythonScript, StringComparison.OrdinalIgnoreCase)
                || IsOfficePiaCSharp(generationMode)
                || IsWpsCppOperation(generationMode);
        }
    }

    public static class ModelAccessModes
    {
        public const string Direct = "Direct";
        public const string Gateway = "Gateway";

        public static string Normalize(string value)
        {
            // Reduces any input to one of the two constants. After trimming, only a
            // case-insensitive match of Direct returns Direct: " direct " gives Direct, while
            // null, "" or "gateway2" give Gateway. Gateway is therefore the result for every
            // unrecognised value.
            return string.Equals((value ?? string.Empty).Trim(), Direct, StringComparison.OrdinalIgnoreCase)
                ? Direct
                : Gateway;
        }
    }

    /// <summary>
    /// Collects one model call's endpoint, payloads, hashes, timing and response details; its field
    /// names line up with those on PiaAuditRequestSnapshot and PiaAuditResponseSnapshot.
    /// </summary>
    public sealed class ModelCallDiagnostics
    {
        public string Endpoint { get; set; }
        public string AiCallId { get; set; }
        public string RequestPayloadJson { get; set; }
        public string FinalRequestPayloadJson { get; set; }
        public string ClientPayloadHash { get; set; }
        public string ClientRawBodyHash { get; set; }
        public string FinalPayloadHash { get; set; }
        public string FinalRawBodyHash { get; set; }
        public string MessagesHash { get; set; }
        public string SystemPromptHash { get; set; }
        public string UserPromptHash { get; set; }
        /// <summary>
        /// Nullable so that an absent status differs from any real HTTP code.
        /// </summary>
        public int? HttpStatusCode { get; set; }
        public long ElapsedMilliseconds { get; set; }
        public int FallbackCount { get; set; }
        public bool ThinkingFallbackTriggered { get; set; }
        public string UsageJson { get; set; }
        public string ErrorResponseBody { get; set; }
    }

    public sealed class ModelProviderRequestException : Exception
    {
        /// <summary>
        /// Stores the diagnostics exactly as passed, with no null check, so Diagnostics may be null
        /// when a caller catches this exception.
        /// </summary>
        public ModelProviderRequestException(string message, ModelCallDiagnostics diagnostics)
            : base(message)
        {
            Diagnostics = diagnostics;
        }

        public ModelCallDiagnostics Diagnostics { get; }
    }

    public sealed class PiaAuditEvent
    {
        /// <summary>
        /// Every new event is stamped with this schema tag. The seven snapshot properties below
        /// stay null until assigned, so a reader must null-check each one.
        /// </summary>
        public string SchemaVersion { get; set; } = "pia-audit-v1";
        public string Host { get; set; }
        public string Engine { get; set; }
        public string GenerationMode { get; set; }
        public string SubmissionId { get; set; }
        public string FlowId { get; set; }
        public string StepId { get; set; }
        public string ParentStepId { get; set; }
        public string TimestampLocal { get; set; }
        public string EventType { get; set; }
        public string Stage { get; set; }
        public int AttemptInFlow { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
        public PiaAuditSubmissionSummary Summary { get; set; }
        public PiaAuditModelSnapshot Model { get; set; }
        public PiaAuditRequestSnapshot Request { get; set; }
        public PiaAuditResponseSnapshot Response { get; set; }
        public PiaAuditCompileSnapshot Compile { get; set; }
        public PiaAuditBackupSnapshot Backup { get; set; }
        public PiaAuditRunSnapshot Run { get; set; }
    }

    public sealed class PiaAuditSubmissionSummary
    {
        public string UserPrompt { get; set; }
        public string ModelDisplayName { get; set; }
        public List<ChatImageAttachmentSummary> ImageAttachments { get; set; } = new List<ChatImageAttachmentSummary>();
        public List<ChatFileAttachmentSummary> FileAttachments { get; set; } = new List<ChatFileAttachmentSummary>();
        public int AutoCompileMaxAttempts { get; set; }
        public int AutoRunRepairMaxAttempts { get; set; }
        public int AiApiTimeoutSeconds { get; set; }
        public int RunTimeoutSeconds { get; set; }
        public bool AutoRunEnabled { get; set; }
        public bool AutoBackupEnabled { get; set; }
        public string LatestBackupPath { get; set; }
        /// <summary>
        /// Unlike PiaAuditModelSnapshot.Temperature, this is a plain double, so a summary that
        /// never sets it reads as 0.
        /// </summary>
        public double Temperature { get; set; }
        public bool ThinkingEnabled { get; set; }
        public int AutoThinkingFailureThreshold { get; set; }
        public string FinalStatus { get; set; }
        public string AuditNdjsonPath { get; set; }
        public string AuditHtmlPath { get; set; }
    }

    public sealed class PiaAuditModelSnapshot
    {
        public string ProviderName { get; set; }
        public string ProviderType { get; set; }
        public string Model { get; set; }
        public double? Temperature { get; set; }
        public bool EnableThinking { get; set; }
        public string ThinkingEffort { get; set; }
        public string ThinkingTrigger { get; set; }
    }

    public sealed class PiaAuditRequestSnapshot
    {
        public string TaskId { get; set; }
        public string AiCallId { get; set; }
        public string Prompt { get; set; }
        public string ContextJson { get; set; }
        public List<ChatImageAttachmentSummary> ImageAttachments { get; set; } = new List<ChatImageAttachmentSummary>();
        public List<ChatFileAttachmentSummary> FileAttachments { get; set; } = new List<ChatFileAttachmentSummary>();
        public string HttpEndpoint { get; set; }
        public string HttpPayloadJson { get; set; }
        public string FinalHttpPayloadJson { get; set; }
        public string ClientPayloadHash { get; set; }
        public string ClientRawBodyHash { get; set; }
        public string FinalPayloadHash { get; set; }
        public string FinalRawBodyHash { get; set; }
        public string MessagesHash { get; set; }
        public string SystemPromptHash { get; set; }
        public string UserPromptHash { get; set; }
    }

    public sealed class PiaAuditResponseSnapshot
    {
        public int? HttpStatusCode { get; set; }
        public long ElapsedMilliseconds { get; set; }
        public int FallbackCount { get; set; }
        public bool ThinkingFallbackTriggered { get; set; }
        public string RawResponse { get; set; }
        public string Output { get; set; }
        public string Explanation { get; set; }
        public string UsageJson { get; set; }
        public string ErrorResponseBody { get; set; }
    }

    public sealed class PiaAuditCompileSnapshot
    {
        public string SourceSha256 { get; set; }
        public string Source { get; set; }
        public bool Success { get; set; }
        /// <summary>
        /// TimedOut is a separate flag from Success, so a record can show a compile that both
        /// failed and timed out.
        /// </summary>
        public bool TimedOut { get; set; }
        public string Diagnostics { get; set; }
        public long ElapsedMilliseconds { get; set; }
    }

    public sealed class PiaAuditRunSnapshot
    {
        public bool Success { get; set; }
        public bool TimedOut { get; set; }
        /// <summary>
        /// Holds the run's return value already serialized to JSON text, alongside Exception text
        /// when the run threw.
        /// </summary>
        public string ReturnValueJson { get; set; }
        public string Exception { get; set; }
        public long ElapsedMilliseconds { get; set; }
    }

    public sealed class PiaAuditBackupSnapshot
    {
        /// <summary>
        /// Enabled and Success are independent flags, so a record can show a backup that was
        /// enabled but failed.
        /// </summary>
        public bool Enabled { get; set; }
        public bool Success { get; set; }
        public string BackupId { get; set; }
        public string WorkbookName { get; set; }
        public string WorkbookFullName { get; set; }
        public string SnapshotPath { get; set; }
        public string Reason { get; set; }
        public long ElapsedMilliseconds { get; set; }
    }

    public sealed class WorkbookContext
    {
        public string WorkbookName { get; set; }
        public string WorkbookPath { get; set; }
        public string ActiveSheetName { get; set; }
        public string SelectionAddress { get; set; }
        /// <summary>
        /// Each sample row is a string-to-string dictionary. All collections and both nested
        /// objects start non-null, and ContextBundle carries its own inventory besides the
        /// Inventory here.
        /// </summary>
        public List<WorksheetHeaderInfo> WorksheetHeaders { get; set; } = new List<WorksheetHeaderInfo>();
        public List<Dictionary<string, string>> SampleRows { get; set; } = new List<Dictionary<string, string>>();
        public WorkbookInventory Inventory { get; set; } = new WorkbookInventory();
        public ContextBundle ContextBundle { get; set; } = new ContextBundle();
    }
}
