/*
 * Keeps a signed-in gateway user's tokens and profile in a DPAPI-protected file. A separate hint
 * file remembers the last email and phone number after sign-out. Both files hold Base64 text of
 * JSON encrypted in current-user scope. Load prefers the file in the auth folder and falls back to
 * an older location under the root, copying that file forward when found. Save writes the session
 * and then refreshes the hint, while Clear reads both files, deletes the session files and
 * rewrites the hint from what it read. Read failures come back as null, and hint and delete
 * failures are swallowed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ExcelAiAddin.Core.Configuration;
using Newtonsoft.Json;

namespace ExcelAiAddin.Core.Services
{
    public sealed class GatewayUserSessionStore
    {
        private readonly string _path;
        /// <summary>
        /// Session file directly under the root; it is read only as a fallback, and Clear deletes
        /// it.
        /// </summary>
        private readonly string _legacyPath;
        /// <summary>
        /// Clear does not delete this file, so LoadHint still returns the last contact details
        /// after sign-out.
        /// </summary>
        private readonly string _hintPath;

        public GatewayUserSessionStore(AppPaths paths)
        {
            var root = paths?.Root;
            if (string.IsNullOrWhiteSpace(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExcelAiAddin");
            }

            var authDir = string.IsNullOrWhiteSpace(paths?.AuthDir)
                ? Path.Combine(root, "auth")
                : paths.AuthDir;
            Directory.CreateDirectory(authDir);
            _path = Path.Combine(authDir, "gateway-user-session.dpapi");
            _legacyPath = Path.Combine(root, "gateway-user-session.dpapi");
            _hintPath = Path.Combine(authDir, "gateway-user-session-hint.dpapi");
        }

        public GatewayUserSession Load()
        {
            var session = LoadFromPath(_path);
            if (session != null)
            {
                return session;
            }

            // Reached only when the current file is missing or cannot be read.
            session = LoadFromPath(_legacyPath);
            if (session != null)
            {
                // The legacy file stays where it is after the copy; Clear deletes both later.
                TryCopyLegacySession();
            }

            return session;
        }

        public GatewayUserSessionHint LoadHint()
        {
            return LoadHintFromPath(_hintPath);
        }

        private static GatewayUserSession LoadFromPath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return null;
                }

                var protectedBytes = Convert.FromBase64String(File.ReadAllText(path, Encoding.UTF8));
                var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<GatewayUserSession>(Encoding.UTF8.GetString(bytes));
            }
            catch
            {
                return null;
            }
        }

        private static GatewayUserSessionHint LoadHintFromPath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return null;
                }

                var protectedBytes = Convert.FromBase64String(File.ReadAllText(path, Encoding.UTF8));
                var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return JsonConvert.DeserializeObject<GatewayUserSessionHint>(Encoding.UTF8.GetString(bytes));
            }
            catch
            {
                return null;
            }
        }

        private void TryCopyLegacySession()
        {
            try
            {
                // Skips the copy when a current file already exists, even an unreadable one. It
                // also skips when both paths name the same file ignoring case, for example when
                // AuthDir equals Root.
                if (string.IsNullOrWhiteSpace(_legacyPath)
                    || !File.Exists(_legacyPath)
                    || File.Exists(_path)
                    || string.Equals(Path.GetFullPath(_legacyPath), Path.GetFullPath(_path), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // No overwrite; if the copy fails, the legacy file simply stays the source for
                // later loads.
                File.Copy(_legacyPath, _path, false);
            }
            catch
            {
            }
        }

        public void Save(GatewayEmailAuthResult result)
        {
            // Results without an access token are ignored, which keeps any earlier session on
            // disk.
            if (result == null || string.IsNullOrWhiteSpace(result.AccessToken))
            {
                return;
            }

            // Only these fields of the auth result are stored.
            var session = new GatewayUserSession
            {
                UserId = result.UserId,
                Email = result.Email,
                PhoneNumber = result.PhoneNumber,
                CountryCode = result.CountryCode,
                Language = result.Language,
                TimeZoneOffsetMinutes = result.TimeZoneOffsetMinutes,
                AccessToken = result.AccessToken,
                RefreshToken = result.RefreshToken,
                AccessTokenExpiresAt = result.AccessTokenExpiresAt,
                RefreshTokenExpiresAt = result.RefreshTokenExpiresAt,
                SavedAt = DateTimeOffset.Now
            };

            var json = JsonConvert.SerializeObject(session);
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            // A failure here throws before the hint is updated; SaveHint swallows only its own
            // errors.
            File.WriteAllText(_path, Convert.ToBase64String(protectedBytes), Encoding.UTF8);
            SaveHint(session.Email, session.PhoneNumber, "sign-in");
        }

        public void Clear()
        {
            // Reads before deleting so the hint can keep contact details. This Load may copy the
            // legacy file forward, and the copy is deleted just below.
            var currentSession = Load();
            var currentHint = LoadHint();
            // The session's value wins when present. For example, a session with a blank email and
            // a hint whose LastEmail is a@b keeps a@b.
            var fallbackEmail = string.IsNullOrWhiteSpace(currentSession?.Email)
                ? currentHint?.LastEmail
                : currentSession.Email;
            var fallbackPhone = string.IsNullOrWhiteSpace(currentSession?.PhoneNumber)
                ? currentHint?.LastPhoneNumber
                : currentSession.PhoneNumber;
            DeleteIfExists(_path);
            DeleteIfExists(_legacyPath);
            // With no session, no hint and no contact details, no hint file is created, so a user
            // who never signed in still gets none.
            if (currentSession != null || currentHint != null || !string.IsNullOrWhiteSpace(fallbackEmail) || !string.IsNullOrWhiteSpace(fallbackPhone))
            {
                SaveHint(fallbackEmail, fallbackPhone, "sign-out");
            }
        }

        private void SaveHint(string email, string phoneNumber, string lastEvent)
        {
            try
            {
                // HasSignedIn is true for both sign-in and sign-out writes; LastEvent is what
                // tells them apart.
                var hint = new GatewayUserSessionHint
                {
                    HasSignedIn = true,
                    LastEmail = (email ?? string.Empty).Trim(),
                    LastPhoneNumber = (phoneNumber ?? string.Empty).Trim(),
                    LastEvent = (lastEvent ?? string.Empty).Trim(),
                    UpdatedAt = DateTimeOffset.Now
                };

                var json = JsonConvert.SerializeObject(hint);
                var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
                File.WriteAllText(_hintPath, Convert.ToBase64String(protectedBytes), Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Best effort: a file that cannot be deleted stays in place and no error reaches the
        /// caller.
        /// </summary>
        private static void DeleteIfExists(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }

    public sealed class GatewayUserSession
    {
        public string UserId { get; set; }

        public string Email { get; set; }

        public string PhoneNumber { get; set; }

        public string CountryCode { get; set; }

        public string Language { get; set; }

        public int TimeZoneOffsetMinutes { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTimeOffset AccessTokenExpiresAt { get; set; }

        public DateTimeOffset RefreshTokenExpiresAt { get; set; }

        /// <summary>
        /// Save sets its own stamp, so this default matters only for objects built elsewhere.
        /// </summary>
        public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.Now;
    }

    public sealed class GatewayUserSessionHint
    {
        public bool HasSignedIn { get; set; }

        public string LastEmail { get; set; }

        public string LastPhoneNumber { get; set; }

        public string LastEvent { get; set; }

        public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
    }
}
