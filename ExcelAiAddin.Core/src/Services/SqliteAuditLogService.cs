/*
 * Stores the add-in's audit trail, a folder tree of archived prompts and a per-flow prompt history
 * in one SQLite database whose path comes from AppPaths. The constructor creates the directories,
 * copies a log.db file into place when the target database is missing, and then creates or extends
 * all tables, so construction must finish before any other call. Every public method opens its own
 * short-lived connection through OpenConnection. Methods that read and then write run inside one
 * transaction and pass it to private static helpers that take the connection and transaction.
 * Dates are stored as invariant text by FormatDate and read back through ParseStoredLocal, and
 * sibling order is kept in SortOrder values spaced 1000 apart.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Abstractions;
using ExcelAiAddin.Core.Configuration;
using Newtonsoft.Json;

namespace ExcelAiAddin.Core.Services
{
    /// <summary>
    /// Implements IAuditLogService over SQLite. It keeps no open connection between calls, only the
    /// connection string, so each method call opens and disposes its own connection.
    /// </summary>
    public sealed class SqliteAuditLogService : IAuditLogService
    {
        /// <summary>
        /// Built once in the constructor from AppPaths.LogsDbPath. Every OpenConnection call
        /// creates a new connection from it.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Order matters here. The directories must exist before the file copy and before SQLite
        /// creates the file. The copy must run before anything opens the path, because opening
        /// creates an empty database, and File.Exists would then skip the copy. Exceptions from
        /// EnsureSchema reach the caller; TryCreate turns them into an error string.
        /// </summary>
        public SqliteAuditLogService(AppPaths paths)
        {
            paths.EnsureDirectories();
            // Does something only when the target file is missing, and swallows any failure, so
            // schema creation still goes ahead against a new file.
            TryMigrateLegacyLogDb(paths.LogsDbPath);

            // Version=3 selects the SQLite 3 file format in System.Data.SQLite; the path is
            // inserted into the connection string as it is.
            _connectionString = "Data Source=" + paths.LogsDbPath + ";Version=3;";
            // Creates tables and indexes when absent and adds or fills the audit_logs CreatedAt
            // column. It can run on every start because each statement uses IF NOT EXISTS or
            // checks the column list first.
            EnsureSchema();
        }

        /// <summary>
        /// Factory that does not throw. On success it returns true with the service and a null
        /// error. On any exception from directory setup, file copy or schema creation it returns
        /// false, a null service, and only the exception's Message.
        /// </summary>
        public static bool TryCreate(AppPaths paths, out SqliteAuditLogService service, out string error)
        {
            try
            {
                service = new SqliteAuditLogService(paths);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                service = null;
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The four Append methods share Insert: each serializes its argument with Json.NET and
        /// writes one audit_logs row under a fixed event type. A null request is serialized as the
        /// JSON text null and stored with an empty TaskId.
        /// </summary>
        public void AppendTask(ChatTaskRequest request)
        {
            Insert("task", request?.TaskId, JsonConvert.SerializeObject(request));
        }

        public void AppendRisk(string taskId, RiskAssessment assessment)
        {
            Insert("risk", taskId, JsonConvert.SerializeObject(assessment));
        }

        public void AppendResult(string taskId, ExecutionResult result)
        {
            Insert("result", taskId, JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// Records only the snapshot's id, not the snapshot. A null snapshot gives SnapshotId null
        /// in the JSON, and the row's TaskId column repeats the payload's TaskId.
        /// </summary>
        public void AppendRollback(string taskId, BackupSnapshot snapshot, bool success, string message)
        {
            var payload = new
            {
                TaskId = taskId,
                SnapshotId = snapshot?.SnapshotId,
                Success = success,
                Message = message
            };

            Insert("rollback", taskId, JsonConvert.SerializeObject(payload));
        }

        /// <summary>
        /// Stores the caller's event type and payload text as given, without serialization; Insert
        /// turns nulls into empty strings.
        /// </summary>
        public void AppendEvent(string eventType, string taskId, string payload)
        {
            Insert(eventType, taskId, payload);
        }

        /// <summary>
        /// Returns entries newest first by Id. NULL text columns become empty strings, and a NULL
        /// CreatedAt becomes the current time at read, not a stored value.
        /// </summary>
        public IReadOnlyList<AuditLogEntry> GetRecent(int limit)
        {
            var items = new List<AuditLogEntry>();

            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Id, TaskId, EventType, Payload, CreatedAt FROM audit_logs ORDER BY Id DESC LIMIT @limit";
                // A limit below 1 is raised to 1, so limit 0 or -5 returns only the latest entry
                // rather than nothing.
                cmd.Parameters.AddWithValue("@limit", Math.Max(1, limit));

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(new AuditLogEntry
                        {
                            Id = reader.GetInt64(0),
                            TaskId = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            EventType = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                            Payload = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                            CreatedAt = reader.IsDBNull(4) ? DateTime.Now : ParseStoredLocal(reader.GetString(4))
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Returns all folders in one flat list for the caller to rebuild into a tree from
        /// ParentId. Root folders (ParentId NULL) come first. The other folders follow, grouped by
        /// the numeric ParentId, not by tree depth, and each group is ordered by SortOrder and then
        /// Name.
        /// </summary>
        public IReadOnlyList<PromptArchiveFolderRecord> GetPromptArchiveFolders()
        {
            var items = new List<PromptArchiveFolderRecord>();

            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Id, ParentId, Name, SortOrder, CreatedAt, UpdatedAt FROM prompt_archive_folders ORDER BY CASE WHEN ParentId IS NULL THEN 0 ELSE 1 END, ParentId, SortOrder, Name";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(new PromptArchiveFolderRecord
                        {
                            Id = reader.GetInt64(0),
                            ParentId = ReadNullableInt64(reader, 1),
                            Name = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                            SortOrder = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                            CreatedAt = reader.IsDBNull(4) ? DateTime.Now : ParseStoredLocal(reader.GetString(4)),
                            UpdatedAt = reader.IsDBNull(5) ? DateTime.Now : ParseStoredLocal(reader.GetString(5))
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// A null folderId selects the items at root. The WHERE clause needs the explicit pair of
        /// IS NULL tests because FolderId = NULL is never true in SQL. Ties in SortOrder fall back
        /// to the CreatedAt text, which sorts by time because FormatDate writes fixed-width,
        /// year-first strings, and then to Id.
        /// </summary>
        public IReadOnlyList<PromptArchiveItemRecord> GetPromptArchiveItems(long? folderId)
        {
            var items = new List<PromptArchiveItemRecord>();

            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Id, FolderId, Title, Prompt, TaskId, SourceType, SortOrder, SourceCreatedAt, CreatedAt, UpdatedAt "
                    + "FROM prompt_archive_items WHERE ((FolderId IS NULL AND @folderId IS NULL) OR FolderId = @folderId) "
                    + "ORDER BY SortOrder, CreatedAt, Id";
                AddNullableInt64(cmd, "@folderId", folderId);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(ReadPromptArchiveItem(reader));
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// An unknown parentId is not rejected; the folder is created at root instead. The new
        /// folder is placed after its siblings: siblings with SortOrder 1000 and 3000 give 4000,
        /// and no siblings gives 1000. The existence check, the max lookup and the insert share one
        /// transaction, so they see the same state.
        /// </summary>
        public PromptArchiveFolderRecord CreatePromptArchiveFolder(long? parentId, string name)
        {
            // Captured once, so CreatedAt and UpdatedAt are equal and match the returned record.
            var now = DateTime.Now;
            using (var conn = OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                if (parentId.HasValue && !FolderExists(conn, tx, parentId.Value))
                {
                    parentId = null;
                }

                var sortOrder = NextFolderSortOrder(conn, tx, parentId);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The batch inserts the row and returns its new rowid through ExecuteScalar on
                    // the same connection.
                    cmd.CommandText = "INSERT INTO prompt_archive_folders(ParentId, Name, SortOrder, CreatedAt, UpdatedAt) VALUES(@parentId, @name, @sortOrder, @createdAt, @updatedAt); SELECT last_insert_rowid();";
                    AddNullableInt64(cmd, "@parentId", parentId);
                    cmd.Parameters.AddWithValue("@name", NormalizeFolderName(name));
                    cmd.Parameters.AddWithValue("@sortOrder", sortOrder);
                    cmd.Parameters.AddWithValue("@createdAt", FormatDate(now));
                    cmd.Parameters.AddWithValue("@updatedAt", FormatDate(now));
                    var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    tx.Commit();
                    // The record is built from local values rather than read back.
                    // NormalizeFolderName runs again so the name matches what was stored. The
                    // dates keep full DateTime precision, while the stored text keeps only
                    // milliseconds.
                    return new PromptArchiveFolderRecord
                    {
                        Id = id,
                        ParentId = parentId,
                        Name = NormalizeFolderName(name),
                        SortOrder = sortOrder,
                        CreatedAt = now,
                        UpdatedAt = now
                    };
                }
            }
        }

        /// <summary>
        /// Returns false when the folder does not exist. Otherwise it updates Name, turning blank
        /// names into Untitled Folder, and UpdatedAt. ParentId and SortOrder stay unchanged.
        /// </summary>
        public bool RenamePromptArchiveFolder(long folderId, string name)
        {
            using (var conn = OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                if (!FolderExists(conn, tx, folderId))
                {
                    return false;
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE prompt_archive_folders SET Name = @name, UpdatedAt = @updatedAt WHERE Id = @id";
                    cmd.Parameters.AddWithValue("@name", NormalizeFolderName(name));
                    cmd.Parameters.AddWithValue("@updatedAt", FormatDate(DateTime.Now));
                    cmd.Parameters.AddWithValue("@id", folderId);
                    var updated = cmd.ExecuteNonQuery() > 0;
                    tx.Commit();
                    return updated;
                }
            }
        }

        /// <summary>
        /// Follows the pattern of CreatePromptArchiveFolder: a missing folder sends the item to
        /// root, and SortOrder is the folder's current maximum plus 1000. The title is trimmed and
        /// defaults to Untitled Prompt. The prompt is trimmed and may end up empty. A null
        /// sourceCreatedAt is stored as SQL NULL rather than as text.
        /// </summary>
        public PromptArchiveItemRecord CreatePromptArchiveItem(long? folderId, string title, string prompt, string taskId, DateTime? sourceCreatedAt, string sourceType)
        {
            var now = DateTime.Now;
            using (var conn = OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                if (folderId.HasValue && !FolderExists(conn, tx, folderId.Value))
                {
                    folderId = null;
                }

                var sortOrder = NextItemSortOrder(conn, tx, folderId);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO prompt_archive_items(FolderId, Title, Prompt, TaskId, SourceType, SortOrder, SourceCreatedAt, CreatedAt, UpdatedAt) "
                        + "VALUES(@folderId, @title, @prompt, @taskId, @sourceType, @sortOrder, @sourceCreatedAt, @createdAt, @updatedAt); SELECT last_insert_rowid();";
                    AddNullableInt64(cmd, "@folderId", folderId);
                    cmd.Parameters.AddWithValue("@title", NormalizeTitle(title));
                    cmd.Parameters.AddWithValue("@prompt", (prompt ?? string.Empty).Trim());
                    cmd.Parameters.AddWithValue("@taskId", taskId ?? string.Empty);
                    cmd.Parameters.AddWithValue("@sourceType", sourceType ?? string.Empty);
                    cmd.Parameters.AddWithValue("@sortOrder", sortOrder);
                    // The cast to object lets the conditional expression choose between a string
                    // and DBNull.Value.
                    cmd.Parameters.AddWithValue("@sourceCreatedAt", sourceCreatedAt.HasValue ? (object)FormatDate(sourceCreatedAt.Value) : DBNull.Value);
                    cmd.Parameters.AddWithValue("@createdAt", FormatDate(now));
                    cmd.Parameters.AddWithValue("@updatedAt", FormatDate(now));
                    var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    tx.Commit();
                    return new PromptArchiveItemRecord
                    {
                        Id = id,
                        FolderId = folderId,
                        Title = NormalizeTitle(title),
                        Prompt = (prompt ?? string.Empty).Trim(),
                        TaskId = taskId ?? string.Empty,
                        SourceType = sourceType ?? string.Empty,
                        SortOrder = sortOrder,
                        SourceCreatedAt = sourceCreatedAt,
                        CreatedAt = now,
                        UpdatedAt = now
                    };
                }
            }
        }

        /// <summary>
        /// Deletes a folder, every folder below it at any depth, and every item in any of them, all
        /// in one transaction. Items go first, while the folder rows still exist, because the
        /// recursive query finds the subtree by walking ParentId links in prompt_archive_folders.
        /// Deleting the folders first would leave no tree to locate the items. Returns false only
        /// when the starting folder does not exist.
        /// </summary>
        public bool DeletePromptArchiveFolder(long folderId)
        {
            using (var conn = OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                if (!FolderExists(conn, tx, folderId))
                {
                    return false;
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // folder_tree starts with the folder itself and keeps adding rows whose
                    // ParentId is already in the set. For example, folder 5 with child 8 and
                    // grandchild 12 yields {5, 8, 12}.
                    cmd.CommandText = "WITH RECURSIVE folder_tree(Id) AS ("
                        + "SELECT Id FROM prompt_archive_folders WHERE Id = @id "
                        + "UNION ALL "
                        + "SELECT f.Id FROM prompt_archive_folders f INNER JOIN folder_tree t ON f.ParentId = t.Id) "
                        + "DELETE FROM prompt_archive_items WHERE FolderId IN (SELECT Id FROM folder_tree);";
                    cmd.Parameters.AddWithValue("@id", folderId);
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Recomputes the same recursive set, now that the items are gone, and removes
                    // the folder rows themselves.
                    cmd.CommandText = "WITH RECURSIVE folder_tree(Id) AS ("
                        + "SELECT Id FROM prompt_archive_folders WHERE Id = @id "
                        + "UNION ALL "
                        + "SELECT f.Id FROM prompt_archive_folders f INNER JOIN folder_tree t ON f.ParentId = t.Id) "
                        + "DELETE FROM prompt_archive_folders WHERE Id IN (SELECT Id FROM folder_tree);";
                    cmd.Parameters.AddWithValue("@id", folderId);
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Returns true only when a row with that Id existed and was removed.
        /// </summary>
        public bool DeletePromptArchiveItem(long itemId)
        {
            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM prompt_archive_items WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", itemId);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Moves a folder under another folder, or to root when targetParentId is null. The moved
        /// folder gets the target's maximum SortOrder plus 1000, so it lands last among its new
        /// siblings, even when the target is its current parent.
        /// </summary>
        public bool MovePromptArchiveFolder(long folderId, long? targetParentId)
        {
            using (var conn = OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                // Returns false when the folder is missing, the target is the folder itself, the
                // target does not exist, or the target lies anywhere below the folder. That last
                // case would create a cycle detached from root.
                if (!FolderExists(conn, tx, folderId) || (targetParentId.HasValue && targetParentId.Value == folderId)
                    || (targetParentId.HasValue && (!FolderExists(conn, tx, targetParentId.Value) || IsFolderDescendant(conn, tx, targetParentId.Value, folderId))))
                {
                    return false;
                }

                var sortOrder = NextFolderSortOrder(conn, tx, targetParentId);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE prompt_archive_folders SET ParentId = @parentId, SortOrder = @sortOrder, UpdatedAt = @updatedAt WHERE Id = @id";
                    AddNullableInt64(cmd, "@parentId", targetParentId);
                    cmd.Parameters.AddWithValue("@sortOrder", sortOrder);
                    cmd.Parameters.AddWithValue("@updatedAt", FormatDate(DateTime.Now));
                    cmd.Parameters.AddWithValue("@id", folderId);
                    var moved = cmd.ExecuteNonQuery() > 0;
                    tx.Commit();
                    return moved;
                }
            }
        }

        /// <summary>
        /// Moves an item to another folder, or to root with null, placing it after the target's
        /// existing items. Returns false when the item or a non-null target folder is missing.
        /// Unlike creation, a missing target is not replaced by root.
        /// </summary>
        public bool MovePromptArchiveItem(long itemId, long? targetFolderId)
        {
            using (var conn = OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                if (!ItemExists(conn, tx, itemId) || (targetFolderId.HasValue && !FolderExists(conn, tx, targetFolderId.Value)))
                {
                    return false;
                }

                var sortOrder = NextItemSortOrder(conn, tx, targetFolderId);
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE prompt_archive_items SET FolderId = @folderId, SortOrder = @sortOrder, UpdatedAt = @updatedAt WHERE Id = @id";
                    AddNullableInt64(cmd, "@folderId", targetFolderId);
                    cmd.Parameters.AddWithValue("@sortOrder", sortOrder);
                    cmd.Parameters.AddWithValue("@updatedAt", FormatDate(DateTime.Now));
                    cmd.Parameters.AddWithValue("@id", itemId);
                    var moved = cmd.ExecuteNonQuery() > 0;
                    tx.Commit();
                    return moved;
                }
            }
        }

        /// <summary>
        /// Swaps SortOrder with the nearest sibling above (moveUp) or below under the same parent.
        /// Returns false when the folder is missing or is already first or last. For example, with
        /// siblings A 1000, B 2000 and C 3000, moving C up swaps it with B, giving C 2000 and B
        /// 3000.
        /// </summary>
        public bool MovePromptArchiveFolderWithinParent(long folderId, bool moveUp)
        {
            using (var conn = OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                var current = ReadFolderSortRecord(conn, tx, folderId);
                if (current == null)
                {
                    return false;
                }

                // Siblings with exactly the current SortOrder are not candidates, because the
                // lookup uses strict < or >.
                var sibling = ReadSiblingFolderSortRecord(conn, tx, current.ParentId, current.SortOrder, moveUp);
                if (sibling == null)
                {
                    return false;
                }

                SwapFolderSortOrder(conn, tx, current, sibling);
                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Item version of MovePromptArchiveFolderWithinParent: swaps SortOrder with the nearest
        /// item in the same folder, or at root when FolderId is null, and returns false at either
        /// end.
        /// </summary>
        public bool MovePromptArchiveItemWithinFolder(long itemId, bool moveUp)
        {
            using (var conn = OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                var current = ReadItemSortRecord(conn, tx, itemId);
                if (current == null)
                {
                    return false;
                }

                var sibling = ReadSiblingItemSortRecord(conn, tx, current.FolderId, current.SortOrder, moveUp);
                if (sibling == null)
                {
                    return false;
                }

                SwapItemSortOrder(conn, tx, current, sibling);
                tx.Commit();
                return true;
            }
        }

        /// <summary>
        /// Rewrites SortOrder as 1000, 2000, 3000 and so on, in the order given. Ids not in
        /// folderId (null means root) are skipped, but the counter still advances for them. Items
        /// in the folder that are not listed keep their old values, so they can tie with or fall
        /// between the new ones. Returns false when no usable ids remain or no row changed.
        /// </summary>
        public bool ReorderPromptArchiveItems(long? folderId, IReadOnlyList<long> orderedItemIds)
        {
            // Drops ids that are not positive and keeps the first position of duplicates, so [7,
            // 0, 3, 7] becomes [7, 3], giving 7 the value 1000 and 3 the value 2000.
            var ids = (orderedItemIds ?? Array.Empty<long>()).Where(x => x > 0).Distinct().ToList();
            if (ids.Count == 0)
            {
                return false;
            }

            using (var conn = OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                var sortOrder = 1000;
                var updatedAny = false;
                foreach (var id in ids)
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "UPDATE prompt_archive_items SET SortOrder = @sortOrder, UpdatedAt = @updatedAt WHERE Id = @id AND ((FolderId IS NULL AND @folderId IS NULL) OR FolderId = @folderId)";
                        cmd.Parameters.AddWithValue("@sortOrder", sortOrder);
                        cmd.Parameters.AddWithValue("@updatedAt", FormatDate(DateTime.Now));
                        cmd.Parameters.AddWithValue("@id", id);
                        AddNullableInt64(cmd, "@folderId", folderId);
                        // ExecuteNonQuery comes first in the || so every update still runs after
                        // updatedAny becomes true.
                        updatedAny = cmd.ExecuteNonQuery() > 0 || updatedAny;
                    }

                    sortOrder += 1000;
                }

                tx.Commit();
                return updatedAny;
            }
        }

        /// <summary>
        /// Selects the newest limit rows (limit raised to at least 1) by Timestamp and then Id.
        /// Timestamp is FormatDate text, so text order matches time order.
        /// </summary>
        public IReadOnlyList<PiaPromptHistoryRecord> GetPiaPromptHistoryItems(int limit)
        {
            var items = new List<PiaPromptHistoryRecord>();

            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Id, Timestamp, FlowId, TaskId, ModelDisplayName, Prompt, BackupId, BackupPath, BackupStatus, CreatedAt, UpdatedAt "
                    + "FROM pia_prompt_history ORDER BY Timestamp DESC, Id DESC LIMIT @limit";
                cmd.Parameters.AddWithValue("@limit", Math.Max(1, limit));

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(ReadPiaPromptHistoryRecord(reader));
                    }
                }
            }

            // Reverses the newest-first query result, so callers get the chosen rows oldest to
            // newest.
            items.Reverse();
            return items;
        }

        /// <summary>
        /// Blank or null prompts are ignored and return null. Otherwise it overwrites the latest
        /// row matching a non-empty flowId or non-empty taskId, or inserts a new row with empty
        /// backup columns. The returned record is read back by Id on a separate connection after
        /// the commit.
        /// </summary>
        public PiaPromptHistoryRecord UpsertPiaPromptHistoryItem(DateTime timestamp, string flowId, string taskId, string modelDisplayName, string prompt)
        {
            var normalizedPrompt = (prompt ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedPrompt))
            {
                return null;
            }

            var now = DateTime.Now;
            // A default(DateTime) timestamp is treated as missing and replaced by the current
            // time.
            var ts = timestamp == default ? now : timestamp;

            using (var conn = OpenConnection())
            using (var tx = conn.BeginTransaction())
            {
                // When both ids are empty the lookup finds nothing, so each such call inserts a
                // new row.
                long? existingId = FindPiaPromptHistoryId(conn, tx, flowId, taskId);
                if (existingId.HasValue)
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // The update leaves BackupId, BackupPath, BackupStatus and CreatedAt
                        // unchanged.
                        cmd.CommandText = "UPDATE pia_prompt_history SET Timestamp = @timestamp, FlowId = @flowId, TaskId = @taskId, ModelDisplayName = @modelDisplayName, Prompt = @prompt, UpdatedAt = @updatedAt WHERE Id = @id";
                        cmd.Parameters.AddWithValue("@timestamp", FormatDate(ts));
                        cmd.Parameters.AddWithValue("@flowId", flowId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@taskId", taskId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@modelDisplayName", modelDisplayName ?? string.Empty);
                        cmd.Parameters.AddWithValue("@prompt", normalizedPrompt);
                        cmd.Parameters.AddWithValue("@updatedAt", FormatDate(now));
                        cmd.Parameters.AddWithValue("@id", existingId.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // The backup columns start as empty strings; UpdatePiaPromptHistoryBackup
                        // fills them in later by FlowId.
                        cmd.CommandText = "INSERT INTO pia_prompt_history(Timestamp, FlowId, TaskId, ModelDisplayName, Prompt, BackupId, BackupPath, BackupStatus, CreatedAt, UpdatedAt) "
                            + "VALUES(@timestamp, @flowId, @taskId, @modelDisplayName, @prompt, '', '', '', @createdAt, @updatedAt); SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@timestamp", FormatDate(ts));
                        cmd.Parameters.AddWithValue("@flowId", flowId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@taskId", taskId ?? string.Empty);
                        cmd.Parameters.AddWithValue("@modelDisplayName", modelDisplayName ?? string.Empty);
                        cmd.Parameters.AddWithValue("@prompt", normalizedPrompt);
                        cmd.Parameters.AddWithValue("@createdAt", FormatDate(now));
                        cmd.Parameters.AddWithValue("@updatedAt", FormatDate(now));
                        existingId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }
                }

                // Commits before the read-back because ReadPiaPromptHistoryRecord opens its own
                // connection, which does not see this transaction's uncommitted rows.
                tx.Commit();
                return ReadPiaPromptHistoryRecord(existingId.Value);
            }
        }

        /// <summary>
        /// Sets the backup fields on every row with the given FlowId, not only the latest. Returns
        /// false for a blank flowId or when no row matches. Null arguments are stored as empty
        /// strings.
        /// </summary>
        public bool UpdatePiaPromptHistoryBackup(string flowId, string backupId, string backupPath, string backupStatus)
        {
            if (string.IsNullOrWhiteSpace(flowId))
            {
                return false;
            }

            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE pia_prompt_history SET BackupId = @backupId, BackupPath = @backupPath, BackupStatus = @backupStatus, UpdatedAt = @updatedAt WHERE FlowId = @flowId";
                cmd.Parameters.AddWithValue("@backupId", backupId ?? string.Empty);
                cmd.Parameters.AddWithValue("@backupPath", backupPath ?? string.Empty);
                cmd.Parameters.AddWithValue("@backupStatus", backupStatus ?? string.Empty);
                cmd.Parameters.AddWithValue("@updatedAt", FormatDate(DateTime.Now));
                cmd.Parameters.AddWithValue("@flowId", flowId ?? string.Empty);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Returns true only when a history row with that Id existed and was deleted.
        /// </summary>
        public bool DeletePiaPromptHistoryItem(long id)
        {
            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM pia_prompt_history WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Shared writer for every audit_logs event. It stamps CreatedAt with local time through
        /// FormatDate and stores nulls as empty strings, so the NOT NULL EventType column never
        /// receives NULL.
        /// </summary>
        private void Insert(string eventType, string taskId, string payload)
        {
            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO audit_logs(TaskId, EventType, Payload, CreatedAt) VALUES(@taskId, @eventType, @payload, @created)";
                cmd.Parameters.AddWithValue("@taskId", taskId ?? string.Empty);
                cmd.Parameters.AddWithValue("@eventType", eventType ?? string.Empty);
                cmd.Parameters.AddWithValue("@payload", payload ?? string.Empty);
                cmd.Parameters.AddWithValue("@created", FormatDate(DateTime.Now));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns an open connection that the caller must dispose; each call opens a new one.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Creates audit_logs first, then lets EnsureCreatedAtColumn adjust an existing table whose
        /// column set differs, then creates the archive and history tables. All steps share one
        /// connection and no transaction.
        /// </summary>
        private void EnsureSchema()
        {
            using (var conn = OpenConnection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS audit_logs ("
                        + "Id INTEGER PRIMARY KEY AUTOINCREMENT,"
                        + "TaskId TEXT,"
                        + "EventType TEXT NOT NULL,"
                        + "Payload TEXT,"
                        + "CreatedAt TEXT NOT NULL);";
                    cmd.ExecuteNonQuery();
                }

                EnsureCreatedAtColumn(conn);
                EnsurePromptArchiveSchema(conn);
                EnsurePiaPromptHistorySchema(conn);
            }
        }

        /// <summary>
        /// Folders and items are linked only through ParentId and FolderId values, with no foreign
        /// keys, so the callers' existence checks handle references to missing rows. The indexes
        /// cover the per-parent and per-folder SortOrder lookups used by listing, next-sort-order
        /// and sibling queries.
        /// </summary>
        private static void EnsurePromptArchiveSchema(SQLiteConnection conn)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS prompt_archive_folders ("
                    + "Id INTEGER PRIMARY KEY AUTOINCREMENT,"
                    + "ParentId INTEGER NULL,"
                    + "Name TEXT NOT NULL,"
                    + "SortOrder INTEGER NOT NULL DEFAULT 0,"
                    + "CreatedAt TEXT NOT NULL,"
                    + "UpdatedAt TEXT NOT NULL);";
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS prompt_archive_items ("
                    + "Id INTEGER PRIMARY KEY AUTOINCREMENT,"
                    + "FolderId INTEGER NULL,"
                    + "Title TEXT NOT NULL,"
                    + "Prompt TEXT NOT NULL,"
                    + "TaskId TEXT,"
                    + "SourceType TEXT,"
                    + "SortOrder INTEGER NOT NULL DEFAULT 0,"
                    + "SourceCreatedAt TEXT NULL,"
                    + "CreatedAt TEXT NOT NULL,"
                    + "UpdatedAt TEXT NOT NULL);";
                cmd.ExecuteNonQuery();
            }

            ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS IX_prompt_archive_folders_parent_sort ON prompt_archive_folders(ParentId, SortOrder, Id);");
            ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS IX_prompt_archive_items_folder_sort ON prompt_archive_items(FolderId, SortOrder, Id);");
        }

        /// <summary>
        /// The backup columns are nullable, though inserts always write empty strings. The indexes
        /// support ordering by Timestamp and the FlowId and TaskId lookups in
        /// FindPiaPromptHistoryId and UpdatePiaPromptHistoryBackup.
        /// </summary>
        private static void EnsurePiaPromptHistorySchema(SQLiteConnection conn)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS pia_prompt_history ("
                    + "Id INTEGER PRIMARY KEY AUTOINCREMENT,"
                    + "Timestamp TEXT NOT NULL,"
                    + "FlowId TEXT,"
                    + "TaskId TEXT,"
                    + "ModelDisplayName TEXT,"
                    + "Prompt TEXT NOT NULL,"
                    + "BackupId TEXT,"
                    + "BackupPath TEXT,"
                    + "BackupStatus TEXT,"
                    + "CreatedAt TEXT NOT NULL,"
                    + "UpdatedAt TEXT NOT NULL);";
                cmd.ExecuteNonQuery();
            }

            ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS IX_pia_prompt_history_timestamp ON pia_prompt_history(Timestamp, Id);");
            ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS IX_pia_prompt_history_flow ON pia_prompt_history(FlowId);");
            ExecuteNonQuery(conn, "CREATE INDEX IF NOT EXISTS IX_pia_prompt_history_task ON pia_prompt_history(TaskId);");
        }

        /// <summary>
        /// Runs one statement that has no parameters; used for the index definitions.
        /// </summary>
        private static void ExecuteNonQuery(SQLiteConnection conn, string sql)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads stored date text as a local time. It first tries a plain invariant parse, which
        /// accepts the FormatDate shape, then an offset-aware parse converted to local time. Blank
        /// or unparseable text yields the current time, so a bad value never throws but cannot be
        /// told apart from a fresh timestamp.
        /// </summary>
        private static DateTime ParseStoredLocal(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return DateTime.Now;
            }

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var localValue))
            {
                return localValue;
            }

            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var offsetValue))
            {
                return offsetValue.LocalDateTime;
            }

            return DateTime.Now;
        }

        /// <summary>
        /// Keeps blank text as null instead of substituting the current time, for optional dates
        /// such as SourceCreatedAt.
        /// </summary>
        private static DateTime? ParseStoredNullableLocal(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (DateTime?)null : ParseStoredLocal(value);
        }

        /// <summary>
        /// Fixed-width, year-first text sorts in the same order as the times it encodes, which the
        /// ORDER BY clauses on CreatedAt and Timestamp depend on. The DateTime kind and any offset
        /// are not written, so values are stored as if local.
        /// </summary>
        private static string FormatDate(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies log.db to the target only when the target file is missing, the target's file name
        /// is ExcelAiAddin.db (in any letter case), and log.db exists in the same directory. The
        /// copy never overwrites. Every exception is swallowed, so a failed copy just leaves the
        /// database to be created empty.
        /// </summary>
        private static void TryMigrateLegacyLogDb(string targetPath)
        {
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                return;
            }

            try
            {
                if (File.Exists(targetPath))
                {
                    return;
                }

                if (!string.Equals(Path.GetFileName(targetPath), "ExcelAiAddin.db", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var directory = Path.GetDirectoryName(targetPath);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    return;
                }

                var legacyPath = Path.Combine(directory, "log.db");
                if (!File.Exists(legacyPath))
                {
                    return;
                }

                // CreateDirectory does nothing and raises no error when the directory already
                // exists.
                Directory.CreateDirectory(directory);
                File.Copy(legacyPath, targetPath, overwrite: false);
            }
            catch
            {
            }
        }

        private static void EnsureCreatedAtColumn(SQLiteConnection conn)
        {
            var hasCreatedAt = false;
            var hasLegacyCreatedAtUtc = false;

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(audit_logs);";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var columnName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                        if (string.Equals(columnName, "CreatedAt", StringComparison.OrdinalIgnoreCase))
                        {
                            hasCreatedAt = true;
                        }
                        else if (string.Equals(columnName, "CreatedAtUtc", StringComparison.OrdinalIgnoreCase))
                        {
                            hasLegacyCreatedAtUtc = true;
                        }
                    }
                }
            }

            if (!hasCreatedAt)
            {
                using (var alterCmd = conn.CreateCommand())
                {
                    alterCmd.CommandText = "ALTER TABLE audit_logs ADD COLUMN CreatedAt TEXT;";
                    alterCmd.ExecuteNonQuery();
                }
            }

            if (hasLegacyCreatedAtUtc)
            {
                using (var cmd = conn.CreateCommand())
                {
                    // Fills only empty CreatedAt cells from non-empty CreatedAtUtc values, so
                    // running this on every start leaves values already present untouched.
                    cmd.CommandText = "UPDATE audit_logs SET CreatedAt = CreatedAtUtc WHERE (CreatedAt IS NULL OR CreatedAt = '') AND (CreatedAtUtc IS NOT NULL AND CreatedAtUtc <> '');";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Maps a row in the column order of the SELECT in GetPromptArchiveItems; changing that
        /// column list means changing these ordinals too.
        /// </summary>
        private static PromptArchiveItemRecord ReadPromptArchiveItem(SQLiteDataReader reader)
        {
            return new PromptArchiveItemRecord
            {
                Id = reader.GetInt64(0),
                FolderId = ReadNullableInt64(reader, 1),
                Title = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                Prompt = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                TaskId = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                SourceType = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                SortOrder = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                SourceCreatedAt = reader.IsDBNull(7) ? null : ParseStoredNullableLocal(reader.GetString(7)),
                CreatedAt = reader.IsDBNull(8) ? DateTime.Now : ParseStoredLocal(reader.GetString(8)),
                UpdatedAt = reader.IsDBNull(9) ? DateTime.Now : ParseStoredLocal(reader.GetString(9))
            };
        }

        /// <summary>
        /// Reads one history row by Id on its own connection, and returns null when the row no
        /// longer exists.
        /// </summary>
        private PiaPromptHistoryRecord ReadPiaPromptHistoryRecord(long id)
        {
            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Id, Timestamp, FlowId, TaskId, ModelDisplayName, Prompt, BackupId, BackupPath, BackupStatus, CreatedAt, UpdatedAt "
                    + "FROM pia_prompt_history WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);

                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? ReadPiaPromptHistoryRecord(reader) : null;
                }
            }
        }

        /// <summary>
        /// The column ordinals follow the SELECT lists in GetPiaPromptHistoryItems and in the Id
        /// overload above; NULL text becomes an empty string and NULL dates become the current
        /// time.
        /// </summary>
        private static PiaPromptHistoryRecord ReadPiaPromptHistoryRecord(SQLiteDataReader reader)
        {
            return new PiaPromptHistoryRecord
            {
                Id = reader.GetInt64(0),
                Timestamp = reader.IsDBNull(1) ? DateTime.Now : ParseStoredLocal(reader.GetString(1)),
                FlowId = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                TaskId = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                ModelDisplayName = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                Prompt = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                BackupId = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                BackupPath = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                BackupStatus = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                CreatedAt = reader.IsDBNull(9) ? DateTime.Now : ParseStoredLocal(reader.GetString(9)),
                UpdatedAt = reader.IsDBNull(10) ? DateTime.Now : ParseStoredLocal(reader.GetString(10))
            };
        }

        /// <summary>
        /// The &lt;&gt; '' guards leave an empty flowId or taskId out of matching, so empty
        /// arguments never match rows that also store empty strings. When several rows match either
        /// id, the highest Id wins.
        /// </summary>
        private static long? FindPiaPromptHistoryId(SQLiteConnection conn, SQLiteTransaction tx, string flowId, string taskId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT Id FROM pia_prompt_history WHERE ((@flowId <> '' AND FlowId = @flowId) OR (@taskId <> '' AND TaskId = @taskId)) ORDER BY Id DESC LIMIT 1";
                cmd.Parameters.AddWithValue("@flowId", flowId ?? string.Empty);
                cmd.Parameters.AddWithValue("@taskId", taskId ?? string.Empty);
                var value = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row matches.
                return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
        }

        private static long? ReadNullableInt64(SQLiteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? (long?)null : reader.GetInt64(ordinal);
        }

        /// <summary>
        /// Passes DBNull.Value for a null value so the IS NULL tests in the SQL see a real NULL.
        /// </summary>
        private static void AddNullableInt64(SQLiteCommand cmd, string name, long? value)
        {
            cmd.Parameters.AddWithValue(name, value.HasValue ? (object)value.Value : DBNull.Value);
        }

        /// <summary>
        /// ExecuteScalar yields 1 when the row exists and null otherwise.
        /// </summary>
        private static bool FolderExists(SQLiteConnection conn, SQLiteTransaction tx, long folderId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT 1 FROM prompt_archive_folders WHERE Id = @id LIMIT 1";
                cmd.Parameters.AddWithValue("@id", folderId);
                return cmd.ExecuteScalar() != null;
            }
        }

        private static bool ItemExists(SQLiteConnection conn, SQLiteTransaction tx, long itemId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT 1 FROM prompt_archive_items WHERE Id = @id LIMIT 1";
                cmd.Parameters.AddWithValue("@id", itemId);
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Returns the siblings' highest SortOrder plus 1000, or 1000 when there are none. A parent
        /// with no child folders and a parent id that does not exist both give 1000.
        /// </summary>
        private static int NextFolderSortOrder(SQLiteConnection conn, SQLiteTransaction tx, long? parentId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COALESCE(MAX(SortOrder), 0) FROM prompt_archive_folders WHERE ((ParentId IS NULL AND @parentId IS NULL) OR ParentId = @parentId)";
                AddNullableInt64(cmd, "@parentId", parentId);
                return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) + 1000;
            }
        }

        /// <summary>
        /// Item version of NextFolderSortOrder: the highest SortOrder among items in folderId, or
        /// among root items when null, plus 1000.
        /// </summary>
        private static int NextItemSortOrder(SQLiteConnection conn, SQLiteTransaction tx, long? folderId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COALESCE(MAX(SortOrder), 0) FROM prompt_archive_items WHERE ((FolderId IS NULL AND @folderId IS NULL) OR FolderId = @folderId)";
                AddNullableInt64(cmd, "@folderId", folderId);
                return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) + 1000;
            }
        }

        /// <summary>
        /// True when candidateFolderId is a child, grandchild or deeper descendant of folderId. The
        /// recursion starts from folderId's children, not folderId itself, so a folder is not its
        /// own descendant here. For the tree 1 &gt; 4 &gt; 9, (9, 1) gives true and (1, 9) gives
        /// false.
        /// </summary>
        private static bool IsFolderDescendant(SQLiteConnection conn, SQLiteTransaction tx, long candidateFolderId, long folderId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "WITH RECURSIVE folder_tree(Id) AS ("
                    + "SELECT Id FROM prompt_archive_folders WHERE ParentId = @folderId "
                    + "UNION ALL "
                    + "SELECT f.Id FROM prompt_archive_folders f INNER JOIN folder_tree t ON f.ParentId = t.Id) "
                    + "SELECT 1 FROM folder_tree WHERE Id = @candidateFolderId LIMIT 1";
                cmd.Parameters.AddWithValue("@folderId", folderId);
                cmd.Parameters.AddWithValue("@candidateFolderId", candidateFolderId);
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Returns null when no folder has that Id.
        /// </summary>
        private static FolderSortRecord ReadFolderSortRecord(SQLiteConnection conn, SQLiteTransaction tx, long folderId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT Id, ParentId, SortOrder FROM prompt_archive_folders WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", folderId);
                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read()
                        ? new FolderSortRecord { Id = reader.GetInt64(0), ParentId = ReadNullableInt64(reader, 1), SortOrder = reader.GetInt32(2) }
                        : null;
                }
            }
        }

        private static ItemSortRecord ReadItemSortRecord(SQLiteConnection conn, SQLiteTransaction tx, long itemId)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT Id, FolderId, SortOrder FROM prompt_archive_items WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", itemId);
                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read()
                        ? new ItemSortRecord { Id = reader.GetInt64(0), FolderId = ReadNullableInt64(reader, 1), SortOrder = reader.GetInt32(2) }
                        : null;
                }
            }
        }

        /// <summary>
        /// The strict comparison skips siblings that share the current SortOrder. ORDER BY picks
        /// the closest one, and Id breaks ties in the same direction.
        /// </summary>
        private static FolderSortRecord ReadSiblingFolderSortRecord(SQLiteConnection conn, SQLiteTransaction tx, long? parentId, int sortOrder, bool moveUp)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT Id, ParentId, SortOrder FROM prompt_archive_folders WHERE ((ParentId IS NULL AND @parentId IS NULL) OR ParentId = @parentId) "
                    + (moveUp ? "AND SortOrder < @sortOrder ORDER BY SortOrder DESC, Id DESC " : "AND SortOrder > @sortOrder ORDER BY SortOrder ASC, Id ASC ")
                    + "LIMIT 1";
                AddNullableInt64(cmd, "@parentId", parentId);
                cmd.Parameters.AddWithValue("@sortOrder", sortOrder);
                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read()
                        ? new FolderSortRecord { Id = reader.GetInt64(0), ParentId = ReadNullableInt64(reader, 1), SortOrder = reader.GetInt32(2) }
                        : null;
                }
            }
        }

        private static ItemSortRecord ReadSiblingItemSortRecord(SQLiteConnection conn, SQLiteTransaction tx, long? folderId, int sortOrder, bool moveUp)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT Id, FolderId, SortOrder FROM prompt_archive_items WHERE ((FolderId IS NULL AND @folderId IS NULL) OR FolderId = @folderId) "
                    + (moveUp ? "AND SortOrder < @sortOrder ORDER BY SortOrder DESC, Id DESC " : "AND SortOrder > @sortOrder ORDER BY SortOrder ASC, Id ASC ")
                    + "LIMIT 1";
                AddNullableInt64(cmd, "@folderId", folderId);
                cmd.Parameters.AddWithValue("@sortOrder", sortOrder);
                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read()
                        ? new ItemSortRecord { Id = reader.GetInt64(0), FolderId = ReadNullableInt64(reader, 1), SortOrder = reader.GetInt32(2) }
                        : null;
                }
            }
        }

        /// <summary>
        /// Both records were read before either write, so each update uses the other record's
        /// original SortOrder.
        /// </summary>
        private static void SwapFolderSortOrder(SQLiteConnection conn, SQLiteTransaction tx, FolderSortRecord left, FolderSortRecord right)
        {
            UpdateSortOrder(conn, tx, "prompt_archive_folders", left.Id, right.SortOrder);
            UpdateSortOrder(conn, tx, "prompt_archive_folders", right.Id, left.SortOrder);
        }

        private static void SwapItemSortOrder(SQLiteConnection conn, SQLiteTransaction tx, ItemSortRecord left, ItemSortRecord right)
        {
            UpdateSortOrder(conn, tx, "prompt_archive_items", left.Id, right.SortOrder);
            UpdateSortOrder(conn, tx, "prompt_archive_items", right.Id, left.SortOrder);
        }

        /// <summary>
        /// tableName is joined into the SQL text because identifiers cannot be parameters; the
        /// callers in this class pass one of the two archive table names.
        /// </summary>
        private static void UpdateSortOrder(SQLiteConnection conn, SQLiteTransaction tx, string tableName, long id, int sortOrder)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE " + tableName + " SET SortOrder = @sortOrder, UpdatedAt = @updatedAt WHERE Id = @id";
                cmd.Parameters.AddWithValue("@sortOrder", sortOrder);
                cmd.Parameters.AddWithValue("@updatedAt", FormatDate(DateTime.Now));
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Trims the name and substitutes Untitled Folder for null or blank names; used for both
        /// the stored value and the returned record.
        /// </summary>
        private static string NormalizeFolderName(string name)
        {
            var normalized = (name ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(normalized) ? "Untitled Folder" : normalized;
        }

        /// <summary>
        /// Trims the title and substitutes Untitled Prompt for null or blank titles, for both the
        /// stored and the returned item.
        /// </summary>
        private static string NormalizeTitle(string title)
        {
            var normalized = (title ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(normalized) ? "Untitled Prompt" : normalized;
        }

        /// <summary>
        /// Small projection of a folder row for the swap logic: its identity, its parent scope and
        /// its position.
        /// </summary>
        private sealed class FolderSortRecord
        {
            public long Id { get; set; }
            public long? ParentId { get; set; }
            public int SortOrder { get; set; }
        }

        /// <summary>
        /// Item version of FolderSortRecord, with FolderId as the scope that bounds sibling
        /// lookups.
        /// </summary>
        private sealed class ItemSortRecord
        {
            public long Id { get; set; }
            public long? FolderId { get; set; }
            public int SortOrder { get; set; }
        }
    }
}
