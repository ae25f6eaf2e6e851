/*
 * Checks BackupService against a real workbook file in a throwaway folder. The constructor writes
 * "v1" into sales.xlsx next to a data root, and each test snapshots that file, edits it, and then
 * rolls it back or compares the copies. xUnit builds a new instance for each test, so every test
 * gets its own folder, and Dispose deletes it.
 */
using System;
using System.IO;
using System.Linq;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Configuration;
using ExcelAiAddin.Core.Services;
using Xunit;

namespace ExcelAiAddin.Tests.Core
{
    public sealed class BackupTests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();
        private readonly AppPaths _paths;
        private readonly string _workbook;

        public BackupTests()
        {
            _paths = new AppPaths(Path.Combine(_temp.Path, "data"));
            _workbook = Path.Combine(_temp.Path, "sales.xlsx");
            File.WriteAllText(_workbook, "v1");
        }

        public void Dispose()
        {
            _temp.Dispose();
        }

        [Fact]
        public void SnapshotCopiesTheWorkbookAndRollbackRestoresIt()
        {
            var service = new BackupService(_paths);

            // The tag becomes the file-name suffix, so "t1" gives a name ending in _t1.xlsx inside
            // BackupsDir.
            var snapshot = service.CreateSnapshot(_workbook, "t1");
            Assert.Equal(_paths.BackupsDir, Path.GetDirectoryName(snapshot.SnapshotPath));
            Assert.EndsWith("_t1.xlsx", snapshot.SnapshotPath);
            File.WriteAllText(_workbook, "v2");

            Assert.True(service.Rollback(snapshot));
            Assert.Equal("v1", File.ReadAllText(_workbook));
        }

        [Fact]
        public void SnapshotsNeverOverwriteEachOtherAndMissingFilesGiveNone()
        {
            var service = new BackupService(_paths);

            var first = service.CreateSnapshot(_workbook, "t1");
            File.WriteAllText(_workbook, "v2");
            var second = service.CreateSnapshot(_workbook, "t1");

            Assert.NotEqual(first.SnapshotPath, second.SnapshotPath);
            Assert.Equal("v1", File.ReadAllText(first.SnapshotPath));
            Assert.Equal("v2", File.ReadAllText(second.SnapshotPath));
            // Snapshots are listed newest first, so the second one comes before the first.
            Assert.Equal(new[] { second.SnapshotId, first.SnapshotId }, service.ListSnapshots().Select(x => x.SnapshotId));
            Assert.Null(service.CreateSnapshot(Path.Combine(_temp.Path, "missing.xlsx"), "t2"));
            // A snapshot that carries only a path, without the other fields CreateSnapshot fills
            // in, is refused for rollback even though its file exists.
            Assert.False(service.Rollback(new BackupSnapshot { SnapshotPath = first.SnapshotPath }));
        }
    }
}
