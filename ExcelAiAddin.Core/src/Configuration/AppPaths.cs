using System;
using System.IO;

namespace ExcelAiAddin.Core.Configuration
{
    /// <summary>
    /// The add-in's data folders. A null or blank root means %APPDATA%\ExcelAiAddin.
    /// </summary>
    public sealed class AppPaths
    {
        public AppPaths(string root)
        {
            Root = string.IsNullOrWhiteSpace(root)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExcelAiAddin")
                : root;
        }

        public string Root { get; }
        public string AuthDir => Path.Combine(Root, "auth");
        public string BackupsDir => Path.Combine(Root, "backups");
        public string LogsDir => Path.Combine(Root, "logs");
        /// <summary>
        /// A legacy log.db beside this file is copied to it once by SqliteAuditLogService.
        /// </summary>
        public string LogsDbPath => Path.Combine(LogsDir, "ExcelAiAddin.db");
        /// <summary>
        /// A file that fails to parse is kept aside as providers.corrupt.*.json in the same folder.
        /// </summary>
        public string ConfigPath => Path.Combine(Root, "providers.json");

        public void EnsureDirectories()
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(AuthDir);
            Directory.CreateDirectory(BackupsDir);
            Directory.CreateDirectory(LogsDir);
        }
    }
}
