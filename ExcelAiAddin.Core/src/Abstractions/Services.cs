/*
 * Declares the record shapes and service contracts the core builds on: an audit log that also
 * stores a prompt archive of folders and items and a prompt history, workbook backup and rollback
 * through snapshots, script generation by a model provider, script risk validation, and script
 * execution. Only interfaces and plain data classes appear here. Ordering, persistence and the
 * meaning of null arguments are therefore decided by whatever implements these contracts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ExcelAiAddin.Contracts;

namespace ExcelAiAddin.Core.Abstractions
{
    /// <summary>
    /// Folder node of the prompt archive; ParentId is nullable, so a folder can exist without a
    /// parent folder.
    /// </summary>
    public sealed class PromptArchiveFolderRecord
    {
        public long Id { get; set; }
        public long? ParentId { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Archived prompt; FolderId is nullable, and SourceCreatedAt is kept apart from CreatedAt to
    /// match the optional sourceCreatedAt argument of CreatePromptArchiveItem.
    /// </summary>
    public sealed class PromptArchiveItemRecord
    {
        public long Id { get; set; }
        public long? FolderId { get; set; }
        public string Title { get; set; }
        public string Prompt { get; set; }
        public string TaskId { get; set; }
        public string SourceType { get; set; }
        public int SortOrder { get; set; }
        public DateTime? SourceCreatedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Prompt history entry; the Backup fields line up with the arguments of
    /// UpdatePiaPromptHistoryBackup, which finds the entry by its flow id rather than by Id.
    /// </summary>
    public sealed class PiaPromptHistoryRecord
    {
        public long Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string FlowId { get; set; }
        public string TaskId { get; set; }
        public string ModelDisplayName { get; set; }
        public string Prompt { get; set; }
        public string BackupId { get; set; }
        public string BackupPath { get; set; }
        public string BackupStatus { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public interface IAuditLogService
    {
        void AppendTask(ChatTaskRequest request);
        void AppendRisk(string taskId, RiskAssessment assessment);
        void AppendResult(string taskId, ExecutionResult result);
        void AppendRollback(string taskId, BackupSnapshot snapshot, bool success, string message);
        void AppendEvent(string eventType, string taskId, string payload);
        IReadOnlyList<AuditLogEntry> GetRecent(int limit);
        IReadOnlyList<PromptArchiveFolderRecord> GetPromptArchiveFolders();
        IReadOnlyList<PromptArchiveItemRecord> GetPromptArchiveItems(long? folderId);
        PromptArchiveFolderRecord CreatePromptArchiveFolder(long? parentId, string name);
        bool RenamePromptArchiveFolder(long folderId, string name);
        PromptArchiveItemRecord CreatePromptArchiveItem(long? folderId, string title, string prompt, string taskId, DateTime? sourceCreatedAt, string sourceType);
        bool DeletePromptArchiveFolder(long folderId);
        bool DeletePromptArchiveItem(long itemId);
        bool MovePromptArchiveFolder(long folderId, long? targetParentId);
        bool MovePromptArchiveItem(long itemId, long? targetFolderId);
        /// <summary>
        /// One-step move among siblings, with moveUp choosing the direction instead of a target
        /// position.
        /// </summary>
        bool MovePromptArchiveFolderWithinParent(long folderId, bool moveUp);
        bool MovePromptArchiveItemWithinFolder(long itemId, bool moveUp);
        /// <summary>
        /// Takes the whole desired order as a list of item ids rather than a series of single
        /// moves.
        /// </summary>
        bool ReorderPromptArchiveItems(long? folderId, IReadOnlyList<long> orderedItemIds);
        IReadOnlyList<PiaPromptHistoryRecord> GetPiaPromptHistoryItems(int limit);
        /// <summary>
        /// Takes no id, so whether an entry is inserted or updated has to be decided from the other
        /// arguments.
        /// </summary>
        PiaPromptHistoryRecord UpsertPiaPromptHistoryItem(DateTime timestamp, string flowId, string taskId, string modelDisplayName, string prompt);
        bool UpdatePiaPromptHistoryBackup(string flowId, string backupId, string backupPath, string backupStatus);
        bool DeletePiaPromptHistoryItem(long id);
    }

    public interface IBackupService
    {
        BackupSnapshot CreateSnapshot(string workbookPath, string taskId);
        /// <summary>
        /// Rollback takes a snapshot object like those returned by CreateSnapshot or ListSnapshots,
        /// not a path.
        /// </summary>
        bool Rollback(BackupSnapshot snapshot);
        IReadOnlyList<BackupSnapshot> ListSnapshots();
    }

    public interface IModelProvider
    {
        string ProviderType { get; }
        /// <summary>
        /// streamChunkHandler defaults to null, so callers that want no streamed text can leave it
        /// out; the final result still arrives as the returned response.
        /// </summary>
        Task<PythonScriptGenerationResponse> GenerateScriptAsync(
            ChatTaskRequest request,
            CancellationToken cancellationToken,
            Action<string> streamChunkHandler = null);
    }

    public interface IScriptSafetyChecker
    {
        RiskAssessment Validate(string script);
    }

    public interface IExecutionGateway
    {
        Task<ExecutionResult> ExecuteAsync(ExecutionRequest request, CancellationToken cancellationToken);
    }
}
