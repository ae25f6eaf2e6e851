/*
 * Copies a workbook file into a backups folder as a timestamped snapshot, and can copy that
 * snapshot back over the original to undo changes. The constructor prepares the folders.
 * CreateSnapshot writes the copy and records it in an in-memory list. Rollback restores from a
 * snapshot. ListSnapshots reports only the snapshots this instance created, newest first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ExcelAiAddin.Core.Abstractions;
using ExcelAiAddin.Core.Configuration;
using ExcelAiAddin.Contracts;

namespace ExcelAiAddin.Core.Services
{
    public sealed class BackupService : IBackupService
    {
        private readonly AppPaths _paths;
        private readonly string _backupsDir;
        /// <summary>
        /// Starts empty on each construction, so snapshot files already in the backups folder are
        /// never listed.
        /// </summary>
        private readonly List<BackupSnapshot> _snapshots = new List<BackupSnapshot>();

        /// <summary>
        /// Snapshots go to backupsDir, or to AppPaths.BackupsDir when it is blank.
        /// </summary>
        public BackupService(AppPaths paths, string backupsDir = null)
        {
            _paths = paths;
            _paths.EnsureDirectories();
            _backupsDir = string.IsNullOrWhiteSpace(backupsDir) ? _paths.BackupsDir : backupsDir;
            Directory.CreateDirectory(_backupsDir);
        }

        public BackupSnapshot CreateSnapshot(string workbookPath, string taskId)
        {
            // Returns null instead of throwing when the path is blank or the file does not exist.
            if (string.IsNullOrWhiteSpace(workbookPath) || !File.Exists(workbookPath)) return null;
            string extension = System.IO.Path.GetExtension(workbookPath);
            DateTime createdAt = DateTime.Now;
            string timestampPrefix = createdAt.ToString("yyyyMMddHHmmss");
            string baseName = string.IsNullOrWhiteSpace(taskId)
                ? timestampPrefix
                : timestampPrefix + "_" + taskId;
            // With timestamp T and task t1 the first id is T_t1; further snapshots in the same
            // second get T_t1_01, T_t1_02 and so on.
            string id = baseName;
            string snapshotPath = System.IO.Path.Combine(_backupsDir, id + extension);
            int duplicateIndex = 1;
            while (File.Exists(snapshotPath))
            {
                id = baseName + "_" + duplicateIndex.ToString("00");
                snapshotPath = System.IO.Path.Combine(_backupsDir, id + extension);
                duplicateIndex++;
            }
            // No overwrite, so a file that appears between the existence check and the copy makes
            // Copy throw rather than replace it.
            File.Copy(workbookPath, snapshotPath, false);
            var snapshot = new BackupSnapshot
            {
                SnapshotId = id,
                TaskId = taskId,
                SourceWorkbookPath = workbookPath,
                SnapshotPath = snapshotPath,
                CreatedAt = createdAt
            };
            _snapshots.Add(snapshot);
            return snapshot;
        }

        public bool Rollback(BackupSnapshot snapshot)
        {
            if (snapshot == null || !File.Exists(snapshot.SnapshotPath) || string.IsNullOrWhiteSpace(snapshot.SourceWorkbookPath)) return false;
            // Overwrites the source file and keeps the snapshot, so the same snapshot can be
            // restored again later.
            File.Copy(snapshot.SnapshotPath, snapshot.SourceWorkbookPath, true);
            return true;
        }

        public IReadOnlyList<BackupSnapshot> ListSnapshots()
        {
            // Returns a new sorted list, so callers cannot change the internal list through it.
            return _snapshots.OrderByDescending(x => x.CreatedAt).ToList();
        }
    }
}
