/*
 * Keeps audit events, a folder tree of archived prompts and a prompt history list in process
 * memory, with every list and id counter guarded by one shared lock object. The audit methods
 * serialize their argument to JSON and pass it to a private Append, which stamps a sequential id
 * and a local timestamp. The archive methods keep sibling order through SortOrder values spaced
 * 1000 apart within each parent folder or containing folder. Archive and history reads and writes
 * hand back copies, so callers never hold the stored objects. Nothing is persisted, so all data
 * ends with the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Abstractions;
using Newtonsoft.Json;

namespace ExcelAiAddin.Core.Services
{
    public sealed class InMemoryAuditLogService : IAuditLogService
    {
        /// <summary>
        /// Single lock for all collections and counters; the private helpers that read the lists
        /// take no lock themselves and rely on the caller already holding this one.
        /// </summary>
        private readonly object _sync = new object();
        private readonly List<AuditLogEntry> _entries = new List<AuditLogEntry>();
        private readonly List<PromptArchiveFolderRecord> _archiveFolders = new List<PromptArchiveFolderRecord>();
        private readonly List<PromptArchiveItemRecord> _archiveItems = new List<PromptArchiveItemRecord>();
        private readonly List<PiaPromptHistoryRecord> _promptHistoryItems = new List<PiaPromptHistoryRecord>();
        /// <summary>
        /// Counters start at 1, only increase under the lock and are never reused after a delete,
        /// so ids stay unique per collection.
        /// </summary>
        private long _nextId = 1;
        private long _nextArchiveFolderId = 1;
        private long _nextArchiveItemId = 1;
        private long _nextPromptHistoryId = 1;

        public void AppendTask(ChatTaskRequest request)
        {
            // A null request still produces an entry, with an empty task id and the JSON text
            // "null" as payload.
            Append("task", request?.TaskId, JsonConvert.SerializeObject(request));
        }

        public void AppendRisk(string taskId, RiskAssessment assessment)
        {
            Append("risk", taskId, JsonConvert.SerializeObject(assessment));
        }

        public void AppendResult(string taskId, ExecutionResult result)
        {
            Append("result", taskId, JsonConvert.SerializeObject(result));
        }

        public void AppendRollback(string taskId, BackupSnapshot snapshot, bool success, string message)
        {
            // Only the snapshot id is recorded, not the whole snapshot, and it is null when no
            // snapshot is given.
            Append("rollback", taskId, JsonConvert.SerializeObject(new
            {
                taskId,
                snapshotId = snapshot?.SnapshotId,
                success,
                message
            }));
        }

        public void AppendEvent(string eventType, string taskId, string payload)
        {
            // The caller's event type and payload are stored as given; Append turns nulls into
            // empty strings.
            Append(eventType, taskId, payload);
        }

        public IReadOnlyList<AuditLogEntry> GetRecent(int limit)
        {
            lock (_sync)
            {
                // Newest first by id; Math.Max means a limit of zero or below still returns one
                // entry when any exist. These are the stored entry objects, not copies.
                return _entries.OrderByDescending(x => x.Id).Take(Math.Max(1, limit)).ToList();
            }
        }

        public IReadOnlyList<PromptArchiveFolderRecord> GetPromptArchiveFolders()
        {
            lock (_sync)
            {
                // Returns a flat list: root folders (no parent) first, then child folders grouped
                // by parent id, each group ordered by SortOrder with name as tie-breaker. Callers
                // rebuild the tree from ParentId.
                return _archiveFolders
                    .OrderBy(x => x.ParentId.HasValue ? 1 : 0)
                    .ThenBy(x => x.ParentId.GetValueOrDefault())
                    .ThenBy(x => x.SortOrder)
                    .ThenBy(x => x.Name)
                    .Select(CloneFolder)
                    .ToList();
            }
        }

        public IReadOnlyList<PromptArchiveItemRecord> GetPromptArchiveItems(long? folderId)
        {
            lock (_sync)
            {
                // A null folderId selects only root-level items because NullableEquals does not
                // treat null as 0; equal SortOrder values fall back to creation time.
                return _archiveItems
                    .Where(x => NullableEquals(x.FolderId, folderId))
                    .OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.CreatedAt)
                    .Select(CloneItem)
                    .ToList();
            }
        }

        public PromptArchiveFolderRecord CreatePromptArchiveFolder(long? parentId, string name)
        {
            lock (_sync)
            {
                // One local timestamp is reused so CreatedAt and UpdatedAt start identical.
                var now = DateTime.Now;
                // The new folder goes after its siblings: if the highest sibling SortOrder is 3000
                // it gets 4000, and with no siblings it gets 1000.
                var record = new PromptArchiveFolderRecord
                {
                    Id = _nextArchiveFolderId++,
                    ParentId = parentId,
                    Name = NormalizeFolderName(name),
                    SortOrder = NextFolderSortOrder(parentId),
                    CreatedAt = now,
                    UpdatedAt = now
                };
                _archiveFolders.Add(record);
                // A copy is returned, so edits to the result do not reach the stored record.
                return CloneFolder(record);
            }
        }

        public bool RenamePromptArchiveFolder(long folderId, string name)
        {
            lock (_sync)
            {
                var folder = _archiveFolders.FirstOrDefault(x => x.Id == folderId);
                if (folder == null)
                {
                    return false;
                }

                // A blank or whitespace-only name becomes "Untitled Folder" rather than failing.
                folder.Name = NormalizeFolderName(name);
                folder.UpdatedAt = DateTime.Now;
                return true;
            }
        }

        public PromptArchiveItemRecord CreatePromptArchiveItem(long? folderId, string title, string prompt, string taskId, DateTime? sourceCreatedAt, string sourceType)
        {
            lock (_sync)
            {
                var now = DateTime.Now;
                // The title falls back to "Untitled Prompt", but the trimmed prompt may be empty;
                // the item is appended after the items already in the same folder.
                var record = new PromptArchiveItemRecord
                {
                    Id = _nextArchiveItemId++,
                    FolderId = folderId,
                    Title = NormalizeTitle(title),
                    Prompt = (prompt ?? string.Empty).Trim(),
                    TaskId = taskId ?? string.Empty,
                    SourceType = sourceType ?? string.Empty,
                    SortOrder = NextItemSortOrder(folderId),
                    SourceCreatedAt = sourceCreatedAt,
                    CreatedAt = now,
                    UpdatedAt = now
                };
                _archiveItems.Add(record);
                return CloneItem(record);
            }
        }

        public bool DeletePromptArchiveFolder(long folderId)
        {
            lock (_sync)
            {
                if (!_archiveFolders.Any(x => x.Id == folderId))
                {
                    return false;
                }

                // Gathers the folder and every descendant. Deleting folder 1 with child 2 and
                // grandchild 3 removes items in folders 1, 2 and 3, then those three folders.
                var folderIds = new HashSet<long>();
                CollectFolderIds(folderId, folderIds);
                // Items with no folder are root-level and are never touched by a folder delete.
                _archiveItems.RemoveAll(x => x.FolderId.HasValue && folderIds.Contains(x.FolderId.Value));
                _archiveFolders.RemoveAll(x => folderIds.Contains(x.Id));
                return true;
            }
        }

        public bool DeletePromptArchiveItem(long itemId)
        {
            lock (_sync)
            {
                // Ids are unique, so at most one item is removed and the count is 0 or 1.
                return _archiveItems.RemoveAll(x => x.Id == itemId) > 0;
            }
        }

        public bool MovePromptArchiveFolder(long folderId, long? targetParentId)
        {
            lock (_sync)
            {
                var folder = _archiveFolders.FirstOrDefault(x => x.Id == folderId);
                // Refuses to put a folder inside itself or inside its own subtree. That would form
                // a parent cycle and cut the subtree off from the root. IsArchiveDescendant walks
                // up from the target. A null target means the root and passes whenever the folder
                // exists.
                if (folder == null || folder.Id == targetParentId || IsArchiveDescendant(targetParentId, folderId))
                {
                    return false;
                }

                folder.ParentId = targetParentId;
                // The folder always goes to the end of its new siblings. This holds even when the
                // target is its current parent, because the max includes the folder's own
                // SortOrder.
                folder.SortOrder = NextFolderSortOrder(targetParentId);
                folder.UpdatedAt = DateTime.Now;
                return true;
            }
        }

        public bool MovePromptArchiveItem(long itemId, long? targetFolderId)
        {
            lock (_sync)
            {
                var item = _archiveItems.FirstOrDefault(x => x.Id == itemId);
                if (item == null)
                {
                    return false;
                }

                item.FolderId = targetFolderId;
                // Like folders, the item is placed last in the target folder; moving it into its
                // current folder sends it to the end.
                item.SortOrder = NextItemSortOrder(targetFolderId);
                item.UpdatedAt = DateTime.Now;
                return true;
            }
        }

        public bool MovePromptArchiveFolderWithinParent(long folderId, bool moveUp)
        {
            lock (_sync)
            {
                var folder = _archiveFolders.FirstOrDefault(x => x.Id == folderId);
                if (folder == null)
                {
                    return false;
                }

                // Siblings are ordered with the same keys GetPromptArchiveFolders uses within a
                // parent, so up and down follow the displayed order.
                var siblings = _archiveFolders
                    .Where(x => NullableEquals(x.ParentId, folder.ParentId))
                    .OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.Name)
                    .ToList();
                // Only the two neighbours swap SortOrder values; the other siblings keep theirs.
                return MoveWithinList(siblings, folder, moveUp);
            }
        }

        public bool MovePromptArchiveItemWithinFolder(long itemId, bool moveUp)
        {
            lock (_sync)
            {
                var item = _archiveItems.FirstOrDefault(x => x.Id == itemId);
                if (item == null)
                {
                    return false;
                }

                var siblings = _archiveItems
                    .Where(x => NullableEquals(x.FolderId, item.FolderId))
                    .OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.CreatedAt)
                    .ToList();
                return MoveWithinList(siblings, item, moveUp);
            }
        }

        public bool ReorderPromptArchiveItems(long? folderId, IReadOnlyList<long> orderedItemIds)
        {
            lock (_sync)
            {
                // A null list is treated as empty, and an empty list changes nothing and returns
                // false.
                var orderedIds = (orderedItemIds ?? Array.Empty<long>()).ToList();
                if (orderedIds.Count == 0)
                {
                    return false;
                }

                // Only items in the given folder are considered. Ids from other folders or unknown
                // ids are skipped without using up a slot, and unlisted items keep their old
                // SortOrder. Example: ids [7, 3] give item 7 the value 1000 and item 3 the value
                // 2000.
                var itemsById = _archiveItems
                    .Where(x => NullableEquals(x.FolderId, folderId))
                    .ToDictionary(x => x.Id);
                var nextSortOrder = 1000;
                var changed = false;
                foreach (var id in orderedIds)
                {
                    if (!itemsById.TryGetValue(id, out var item))
                    {
                        continue;
                    }

                    // UpdatedAt changes only for items whose value moved, and the method returns
                    // true only if at least one did. A repeated id ends up with the later slot.
                    if (item.SortOrder != nextSortOrder)
                    {
                        item.SortOrder = nextSortOrder;
                        item.UpdatedAt = DateTime.Now;
                        changed = true;
                    }

                    nextSortOrder += 1000;
                }

                return changed;
            }
        }

        public IReadOnlyList<PiaPromptHistoryRecord> GetPiaPromptHistoryItems(int limit)
        {
            lock (_sync)
            {
                // Takes the newest limit records by Timestamp, with the higher id winning a tie.
                // Reverse then returns them oldest first: timestamps t1 < t2 < t3 with limit 2
                // give [t2, t3].
                return _promptHistoryItems
                    .OrderByDescending(x => x.Timestamp)
                    .ThenByDescending(x => x.Id)
                    .Take(Math.Max(1, limit))
                    .Select(CloneHistory)
                    .Reverse()
                    .ToList();
            }
        }

        public PiaPromptHistoryRecord UpsertPiaPromptHistoryItem(DateTime timestamp, string flowId, string taskId, string modelDisplayName, string prompt)
        {
            // The prompt is checked before taking the lock; a blank prompt stores nothing and
            // returns null.
            var normalizedPrompt = (prompt ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedPrompt))
            {
                return null;
            }

            lock (_sync)
            {
                var now = DateTime.Now;
                // A record matches on flow id or on task id, compared case-insensitively; a blank
                // id never matches. If several records match, the earliest inserted one wins.
                var existing = _promptHistoryItems.FirstOrDefault(x =>
                    (!string.IsNullOrWhiteSpace(flowId) && string.Equals(x.FlowId ?? string.Empty, flowId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(taskId) && string.Equals(x.TaskId ?? string.Empty, taskId ?? string.Empty, StringComparison.OrdinalIgnoreCase)));
                if (existing == null)
                {
                    existing = new PiaPromptHistoryRecord
                    {
                        Id = _nextPromptHistoryId++,
                        CreatedAt = now
                    };
                    _promptHistoryItems.Add(existing);
                }

                // A default DateTime means the caller gave no time, so the current local time is
                // used.
                existing.Timestamp = timestamp == default ? now : timestamp;
                // All identifying fields are overwritten, so a record matched by task id takes the
                // new flow id, and a null becomes an empty string. Backup fields are left as they
                // were.
                existing.FlowId = flowId ?? string.Empty;
                existing.TaskId = taskId ?? string.Empty;
                existing.ModelDisplayName = modelDisplayName ?? string.Empty;
                existing.Prompt = normalizedPrompt;
                existing.UpdatedAt = now;
                return CloneHistory(existing);
            }
        }

        public bool UpdatePiaPromptHistoryBackup(string flowId, string backupId, string backupPath, string backupStatus)
        {
            // Only a flow id can locate the record here, so without one nothing can be matched.
            if (string.IsNullOrWhiteSpace(flowId))
            {
                return false;
            }

            lock (_sync)
            {
                // Case-insensitive match on flow id only; the first record inserted with that flow
                // id is updated.
                var existing = _promptHistoryItems.FirstOrDefault(x => string.Equals(x.FlowId ?? string.Empty, flowId, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    return false;
                }

                existing.BackupId = backupId ?? string.Empty;
                existing.BackupPath = backupPath ?? string.Empty;
                existing.BackupStatus = backupStatus ?? string.Empty;
                existing.UpdatedAt = DateTime.Now;
                return true;
            }
        }

        public bool DeletePiaPromptHistoryItem(long id)
        {
            lock (_sync)
            {
                return _promptHistoryItems.RemoveAll(x => x.Id == id) > 0;
            }
        }

        private void Append(string eventType, string taskId, string payload)
        {
            // The lock is taken here rather than in the public Append methods, so JSON
            // serialization runs outside the lock.
            lock (_sync)
            {
                _entries.Add(new AuditLogEntry
                {
                    Id = _nextId++,
                    TaskId = taskId ?? string.Empty,
                    EventType = eventType ?? string.Empty,
                    Payload = payload ?? string.Empty,
                    CreatedAt = DateTime.Now
                });
            }
        }

        private int NextFolderSortOrder(long? parentId)
        {
            // Casting to int? makes Max over an empty sequence return null instead of throwing, so
            // an empty parent yields 0 + 1000 = 1000. The caller must hold _sync.
            return _archiveFolders.Where(x => NullableEquals(x.ParentId, parentId)).Select(x => (int?)x.SortOrder).Max().GetValueOrDefault() + 1000;
        }

        private int NextItemSortOrder(long? folderId)
        {
            return _archiveItems.Where(x => NullableEquals(x.FolderId, folderId)).Select(x => (int?)x.SortOrder).Max().GetValueOrDefault() + 1000;
        }

        private void CollectFolderIds(long folderId, HashSet<long> folderIds)
        {
            // HashSet.Add returns false for an id already collected, which stops the recursion
            // even if parent links form a loop.
            if (!folderIds.Add(folderId))
            {
                return;
            }

            // ToList takes a snapshot of the children before recursing. Recursion depth equals the
            // depth of the subtree.
            foreach (var child in _archiveFolders.Where(x => x.ParentId == folderId).ToList())
            {
                CollectFolderIds(child.Id, folderIds);
            }
        }

        private bool IsArchiveDescendant(long? candidateFolderId, long folderId)
        {
            // Walks up the parent chain from the candidate. The walk ends with false when it
            // reaches a root or an id with no folder, since the missing folder gives a null
            // parent.
            var current = candidateFolderId;
            while (current.HasValue)
            {
                if (current.Value == folderId)
                {
                    return true;
                }

                var folder = _archiveFolders.FirstOrDefault(x => x.Id == current.Value);
                current = folder?.ParentId;
            }

            return false;
        }

        private static bool MoveWithinList<T>(IList<T> siblings, T item, bool moveUp) where T : class
        {
            // IndexOf uses reference equality for these record classes, so the item must be the
            // same instance taken from the store.
            var index = siblings.IndexOf(item);
            var target = moveUp ? index - 1 : index + 1;
            // Fails at the ends and when the item is absent: the first sibling moving up gives
            // target -1, and a missing item gives index -1.
            if (index < 0 || target < 0 || target >= siblings.Count)
            {
                return false;
            }

            var current = siblings[index];
            var swap = siblings[target];
            // The generic list is matched by runtime type to the right SortOrder swap; any other
            // element type returns false.
            if (current is PromptArchiveFolderRecord currentFolder && swap is PromptArchiveFolderRecord swapFolder)
            {
                SwapSortOrder(currentFolder, swapFolder);
                return true;
            }

            if (current is PromptArchiveItemRecord currentItem && swap is PromptArchiveItemRecord swapItem)
            {
                SwapSortOrder(currentItem, swapItem);
                return true;
            }

            return false;
        }

        private static void SwapSortOrder(PromptArchiveFolderRecord left, PromptArchiveFolderRecord right)
        {
            // Exchanges the two SortOrder values and stamps both records as updated.
            var sortOrder = left.SortOrder;
            left.SortOrder = right.SortOrder;
            right.SortOrder = sortOrder;
            left.UpdatedAt = DateTime.Now;
            right.UpdatedAt = DateTime.Now;
        }

        private static void SwapSortOrder(PromptArchiveItemRecord left, PromptArchiveItemRecord right)
        {
            // Same swap as the folder overload, applied to archive items.
            var sortOrder = left.SortOrder;
            left.SortOrder = right.SortOrder;
            right.SortOrder = sortOrder;
            left.UpdatedAt = DateTime.Now;
            right.UpdatedAt = DateTime.Now;
        }

        private static bool NullableEquals(long? left, long? right)
        {
            // Null equals only null: null and 0 both default to 0, but their HasValue differs, so
            // they compare unequal.
            return left.GetValueOrDefault() == right.GetValueOrDefault() && left.HasValue == right.HasValue;
        }

        private static string NormalizeFolderName(string name)
        {
            var normalized = (name ?? string.Empty).Trim();
            // Trimming happens first, so a name of spaces alone also gets the default.
            return string.IsNullOrWhiteSpace(normalized) ? "Untitled Folder" : normalized;
        }

        private static string NormalizeTitle(string title)
        {
            var normalized = (title ?? string.Empty).Trim();
            // Same rule as folder names, with "Untitled Prompt" as the fallback.
            return string.IsNullOrWhiteSpace(normalized) ? "Untitled Prompt" : normalized;
        }

        private static PromptArchiveFolderRecord CloneFolder(PromptArchiveFolderRecord folder)
        {
            if (folder == null)
            {
                return null;
            }

            // The copy has every field of the stored folder; strings are shared because they are
            // immutable.
            return new PromptArchiveFolderRecord
            {
                Id = folder.Id,
                ParentId = folder.ParentId,
                Name = folder.Name,
                SortOrder = folder.SortOrder,
                CreatedAt = folder.CreatedAt,
                UpdatedAt = folder.UpdatedAt
            };
        }

        private static PromptArchiveItemRecord CloneItem(PromptArchiveItemRecord item)
        {
            if (item == null)
            {
                return null;
            }

            // Copies every field, including SourceCreatedAt, so callers see the complete item
            // without access to the stored instance.
            return new PromptArchiveItemRecord
            {
                Id = item.Id,
                FolderId = item.FolderId,
                Title = item.Title,
                Prompt = item.Prompt,
                TaskId = item.TaskId,
                SourceType = item.SourceType,
                SortOrder = item.SortOrder,
                SourceCreatedAt = item.SourceCreatedAt,
                CreatedAt = item.CreatedAt,
                UpdatedAt = item.UpdatedAt
            };
        }

        private static PiaPromptHistoryRecord CloneHistory(PiaPromptHistoryRecord item)
        {
            if (item == null)
            {
                return null;
            }

            // Copies every field, including the backup fields set by UpdatePiaPromptHistoryBackup.
            return new PiaPromptHistoryRecord
            {
                Id = item.Id,
                Timestamp = item.Timestamp,
                FlowId = item.FlowId,
                TaskId = item.TaskId,
                ModelDisplayName = item.ModelDisplayName,
                Prompt = item.Prompt,
                BackupId = item.BackupId,
                BackupPath = item.BackupPath,
                BackupStatus = item.BackupStatus,
                CreatedAt = item.CreatedAt,
                UpdatedAt = item.UpdatedAt
            };
        }
    }
}
