/*
 * Runs the same audit and prompt-archive scenarios against SqliteAuditLogService in a temporary
 * folder and against InMemoryAuditLogService, chosen by Create from the theory data. They cover
 * event order in GetRecent, archive folders and items with trimming, defaults, cascading delete,
 * cycle checks and ordering, and prompt history upserted by flow id. Two SQLite-only facts check
 * that a legacy logs/log.db is brought into the current layout, and that TryCreate reports a
 * failure through its out values.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Abstractions;
using ExcelAiAddin.Core.Configuration;
using ExcelAiAddin.Core.Services;
using Xunit;

namespace ExcelAiAddin.Tests.Core
{
    // Both stores run the scenarios where they promise the same behaviour.
    public sealed class AuditLogTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per test, so every test gets its own folder, removed in
        /// Dispose.
        /// </summary>
        private readonly TempFolder _temp = new TempFolder();

        public void Dispose()
        {
            _temp.Dispose();
        }

        /// <summary>
        /// Any kind other than "sqlite" yields the in-memory store.
        /// </summary>
        private IAuditLogService Create(string kind)
        {
            return kind == "sqlite"
                ? (IAuditLogService)new SqliteAuditLogService(new AppPaths(_temp.Path))
                : new InMemoryAuditLogService();
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("memory")]
        public void AuditTrailComesBackNewestFirst(string kind)
        {
            var log = Create(kind);
            log.AppendTask(new ChatTaskRequest { TaskId = "t1", UserPrompt = "汇总" });
            log.AppendRisk("t1", new RiskAssessment { Level = OperationalRiskLevel.Confirm });
            log.AppendRollback("t1", new BackupSnapshot { SnapshotId = "s9" }, true, "ok");

            // With three events appended, a limit of 2 returns the newest two, rollback before
            // risk, and leaves out the task event.
            var recent = log.GetRecent(2);
            Assert.Equal(new[] { "rollback", "risk" }, recent.Select(x => x.EventType));
            Assert.Contains("s9", recent[0].Payload);
            Assert.Equal("t1", recent[1].TaskId);
            // A limit below 1 still returns one entry.
            Assert.Single(log.GetRecent(0));
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("memory")]
        public void ArchiveFoldersAndItemsAreCreatedListedAndDeletedWithTheirSubtree(string kind)
        {
            var log = Create(kind);
            // Folder names are trimmed and a blank name becomes "Untitled Folder"; item prompts
            // are trimmed and a null title becomes "Untitled Prompt".
            var a = log.CreatePromptArchiveFolder(null, "  报表 ");
            var b = log.CreatePromptArchiveFolder(a.Id, " ");
            var i1 = log.CreatePromptArchiveItem(b.Id, "one", " p1 ", "t1", null, "history");
            var i2 = log.CreatePromptArchiveItem(b.Id, null, "p2", null, DateTime.Now, null);
            var atRoot = log.CreatePromptArchiveItem(null, "root", "p3", "t3", null, "manual");

            Assert.Equal("报表", a.Name);
            Assert.Equal("Untitled Folder", b.Name);
            Assert.Equal(a.Id, b.ParentId);
            Assert.Equal("p1", i1.Prompt);
            Assert.Equal("Untitled Prompt", i2.Title);
            // Folders and items are listed in creation order, and a null folder id lists only the
            // items at the root.
            Assert.Equal(new[] { a.Id, b.Id }, log.GetPromptArchiveFolders().Select(x => x.Id));
            Assert.Equal(new[] { i1.Id, i2.Id }, log.GetPromptArchiveItems(b.Id).Select(x => x.Id));
            Assert.Equal(new[] { atRoot.Id }, log.GetPromptArchiveItems(null).Select(x => x.Id));
            Assert.True(log.RenamePromptArchiveFolder(b.Id, "子目录"));

            // Deleting A also removes B and B's items, so a later delete of i1 finds nothing and
            // returns false.
            Assert.True(log.DeletePromptArchiveFolder(a.Id));
            Assert.Empty(log.GetPromptArchiveFolders());
            Assert.Empty(log.GetPromptArchiveItems(b.Id));
            Assert.False(log.DeletePromptArchiveItem(i1.Id));
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("memory")]
        public void ArchiveMovesRefuseCyclesAndKeepSiblingOrder(string kind)
        {
            var log = Create(kind);
            var a = log.CreatePromptArchiveFolder(null, "A");
            var b = log.CreatePromptArchiveFolder(a.Id, "B");
            var i1 = log.CreatePromptArchiveItem(b.Id, "1", "p1", "t1", null, "manual");
            var i2 = log.CreatePromptArchiveItem(b.Id, "2", "p2", "t2", null, "manual");
            var i3 = log.CreatePromptArchiveItem(null, "3", "p3", "t3", null, "manual");

            // A folder cannot move into itself or into its own child; moving B to null makes it a
            // root folder.
            Assert.False(log.MovePromptArchiveFolder(a.Id, a.Id));
            Assert.False(log.MovePromptArchiveFolder(a.Id, b.Id));
            Assert.True(log.MovePromptArchiveFolder(b.Id, null));
            Assert.Null(log.GetPromptArchiveFolders().Single(x => x.Id == b.Id).ParentId);

            // Passing true moves i2 ahead of i1. A second move fails because i2 is already first.
            Assert.True(log.MovePromptArchiveItemWithinFolder(i2.Id, true));
            Assert.False(log.MovePromptArchiveItemWithinFolder(i2.Id, true));
            Assert.Equal(new[] { i2.Id, i1.Id }, log.GetPromptArchiveItems(b.Id).Select(x => x.Id));
            // A full id list reorders the folder, and an empty list is refused.
            Assert.True(log.ReorderPromptArchiveItems(b.Id, new[] { i1.Id, i2.Id }));
            Assert.False(log.ReorderPromptArchiveItems(b.Id, new long[0]));
            // A moved item goes after the last item of its new folder.
            Assert.True(log.MovePromptArchiveItem(i3.Id, b.Id));
            Assert.Equal(new[] { i1.Id, i2.Id, i3.Id }, log.GetPromptArchiveItems(b.Id).Select(x => x.Id));
        }

        [Theory]
        [InlineData("sqlite")]
        [InlineData("memory")]
        public void PromptHistoryUpsertsByFlowAndListsTheNewestOldestFirst(string kind)
        {
            var log = Create(kind);
            var t0 = new DateTime(2024, 5, 1, 9, 0, 0);
            // Entries are keyed by flow id and prompts trimmed. Upserting f1 again replaces its
            // prompt, task id and timestamp but keeps the same Id, and a blank prompt stores
            // nothing and returns null.
            var first = log.UpsertPiaPromptHistoryItem(t0, "f1", "t1", "glm", " 汇总销售额 ");
            log.UpsertPiaPromptHistoryItem(t0.AddMinutes(1), "f2", "t2", "glm", "second");
            var revised = log.UpsertPiaPromptHistoryItem(t0.AddMinutes(2), "f1", "t1b", "glm", "汇总并排序");
            log.UpsertPiaPromptHistoryItem(t0.AddMinutes(3), "f3", "t3", "glm", "third");

            Assert.Equal("汇总销售额", first.Prompt);
            Assert.Equal(first.Id, revised.Id);
            Assert.Null(log.UpsertPiaPromptHistoryItem(t0, "f4", "t4", "glm", "   "));
            // The backup is attached by flow id; a blank flow id is refused.
            Assert.True(log.UpdatePiaPromptHistoryBackup("f1", "b1", "/backups/b1.xlsx", "ok"));
            Assert.False(log.UpdatePiaPromptHistoryBackup(" ", "b", "p", "s"));

            // A limit of 2 keeps the two newest, f1 at +2 minutes and f3 at +3, and returns them
            // oldest first. Three flows were stored, so deleting f1 leaves 2.
            var items = log.GetPiaPromptHistoryItems(2);
            Assert.Equal(new[] { "汇总并排序", "third" }, items.Select(x => x.Prompt));
            Assert.Equal("b1", items[0].BackupId);
            Assert.Equal(t0.AddMinutes(2), items[0].Timestamp);
            Assert.True(log.DeletePiaPromptHistoryItem(first.Id));
            Assert.Equal(2, log.GetPiaPromptHistoryItems(10).Count);
        }

        [Fact]
        public void LegacyLogDbIsCopiedOnceAndBroughtUpToTheCurrentLayout()
        {
            var paths = new AppPaths(_temp.Path);
            Directory.CreateDirectory(paths.LogsDir);
            // The legacy file sits under LogsDir and stamps rows in CreatedAtUtc only.
            var legacy = Path.Combine(paths.LogsDir, "log.db");
            using (var conn = new SQLiteConnection("Data Source=" + legacy + ";Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // The older layout stamped rows in CreatedAtUtc and had no CreatedAt column.
                    cmd.CommandText = "CREATE TABLE audit_logs (Id INTEGER PRIMARY KEY AUTOINCREMENT, TaskId TEXT, EventType TEXT NOT NULL, Payload TEXT, CreatedAtUtc TEXT);"
                        + "INSERT INTO audit_logs(TaskId, EventType, Payload, CreatedAtUtc) VALUES('old', 'task', '{}', '2023-03-04 05:06:07.000');";
                    cmd.ExecuteNonQuery();
                }
            }

            // The legacy file is still there afterwards, and its row comes back with CreatedAt
            // holding the same wall-clock time as the old CreatedAtUtc text.
            Assert.True(SqliteAuditLogService.TryCreate(paths, out var service, out var error), error);
            Assert.True(File.Exists(legacy));
            var entry = Assert.Single(service.GetRecent(10));
            Assert.Equal("old", entry.TaskId);
            Assert.Equal(new DateTime(2023, 3, 4, 5, 6, 7), entry.CreatedAt);

            // The new row survives opening a second service on the same paths, so that open did
            // not copy the legacy file over the current data again.
            service.AppendEvent("note", "new", "x");
            var reopened = new SqliteAuditLogService(paths);
            Assert.Equal(new[] { "new", "old" }, reopened.GetRecent(10).Select(x => x.TaskId));
        }

        [Fact]
        public void TryCreateReportsAFailureInsteadOfThrowing()
        {
            // A plain file sits where the data folder would go, so creating the store fails.
            // TryCreate reports this as false, a null service and a non-blank error, and does not
            // throw.
            var blocker = Path.Combine(_temp.Path, "blocked");
            File.WriteAllText(blocker, "a file where the data folder should be");

            Assert.False(SqliteAuditLogService.TryCreate(new AppPaths(blocker), out var service, out var error));
            Assert.Null(service);
            Assert.False(string.IsNullOrWhiteSpace(error));
        }
    }
}
