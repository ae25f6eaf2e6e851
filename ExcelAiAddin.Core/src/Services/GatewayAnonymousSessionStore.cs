/*
 * Persists one anonymous gateway session for the current Windows user as a single file. The file
 * holds JSON encrypted with DPAPI in current-user scope and stored as Base64 text. Save stamps the
 * session and writes it. Load reverses that chain and yields null on any failure. Clear deletes
 * the file. GatewayAnonymousSession is the serialized shape.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ExcelAiAddin.Core.Configuration;
using Newtonsoft.Json;

namespace ExcelAiAddin.Core.Services
{
    public sealed class GatewayAnonymousSessionStore
    {
        private readonly string _path;

        public GatewayAnonymousSessionStore(AppPaths paths)
        {
            // Falls back to ApplicationData\ExcelAiAddin when paths or its Root is missing, and to
            // an auth subfolder when AuthDir is blank.
            var root = paths?.Root;
            if (string.IsNullOrWhiteSpace(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExcelAiAddin");
            }

            var authDir = string.IsNullOrWhiteSpace(paths?.AuthDir)
                ? Path.Combine(root, "auth")
                : paths.AuthDir;
            Directory.CreateDirectory(authDir);
            _path = Path.Combine(authDir, "gateway-anonymous-session.dpapi");
        }

        public GatewayAnonymousSession Load()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_path) || !File.Exists(_path))
                {
                    return null;
                }

                // The steps must mirror Save in reverse: Base64 decode, DPAPI unprotect, then JSON
                // parse.
                var protectedBytes = Convert.FromBase64String(File.ReadAllText(_path, Encoding.UTF8));
                var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<GatewayAnonymousSession>(Encoding.UTF8.GetString(bytes));
            }
            catch
            {
                // A corrupt file, bad JSON or data another Windows user encrypted all end up as
                // null, the same as having no file.
                return null;
            }
        }

        public void Save(GatewayAnonymousSession session)
        {
            // A session lacking either the id or the token is dropped silently, and any existing
            // file is left untouched.
            if (session == null || string.IsNullOrWhiteSpace(session.AnonymousId) || string.IsNullOrWhiteSpace(session.AnonymousToken))
            {
                return;
            }

            // Changes the caller's object, so its SavedAt matches what was written.
            session.SavedAt = DateTimeOffset.Now;
            var json = JsonConvert.SerializeObject(session);
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            // Write errors propagate from here, unlike in Load and Clear.
            File.WriteAllText(_path, Convert.ToBase64String(protectedBytes), Encoding.UTF8);
        }

        public void Clear()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_path) && File.Exists(_path))
                {
                    File.Delete(_path);
                }
            }
            catch
            {
            }
        }
    }

    public sealed class GatewayAnonymousSession
    {
        public string AnonymousId { get; set; }

        public string AnonymousToken { get; set; }

        public string UserId { get; set; }

        public string DisplayName { get; set; }

        public string TrialStatus { get; set; }

        public int GrantedUses { get; set; }

        public int UsedUses { get; set; }

        public int RemainingUses { get; set; }

        public int RegisterBonusUses { get; set; }

        public int WarningRemainingUses { get; set; }

        /// <summary>
        /// This default applies on construction; deserialization replaces it when the JSON contains
        /// SavedAt.
        /// </summary>
        public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.Now;
    }
}
