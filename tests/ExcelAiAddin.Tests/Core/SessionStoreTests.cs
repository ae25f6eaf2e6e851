/*
 * Checks the two gateway session stores, which keep the signed-in user's session and the anonymous
 * session in files under AuthDir. Decoded reads a session file as base64 and UTF-8, so the tests
 * can confirm the stored text does not contain the token. Loading through a fresh store instance
 * shows the data comes from disk. The tests also cover the hint that survives sign-out, a session
 * file found at the root folder, and inputs that are ignored.
 */
using System;
using System.IO;
using System.Text;
using ExcelAiAddin.Core.Configuration;
using ExcelAiAddin.Core.Services;
using Xunit;

namespace ExcelAiAddin.Tests.Core
{
    public sealed class SessionStoreTests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();
        private readonly AppPaths _paths;

        public SessionStoreTests()
        {
            _paths = new AppPaths(_temp.Path);
        }

        public void Dispose()
        {
            _temp.Dispose();
        }

        private static string Decoded(string path)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(path)));
        }

        [Fact]
        public void UserSessionIsStoredProtectedAndSignOutLeavesAHint()
        {
            var store = new GatewayUserSessionStore(_paths);
            store.Save(new GatewayEmailAuthResult { UserId = "u1", Email = "a@b.test", AccessToken = "acc-123", RefreshToken = "ref-456" });

            var file = Path.Combine(_paths.AuthDir, "gateway-user-session.dpapi");
            Assert.DoesNotContain("acc-123", Decoded(file));
            var loaded = new GatewayUserSessionStore(_paths).Load();
            Assert.Equal("u1", loaded.UserId);
            Assert.Equal("acc-123", loaded.AccessToken);
            Assert.Equal("sign-in", store.LoadHint().LastEvent);

            // Clear removes the session but keeps the hint, which then records sign-out along with
            // the last email.
            store.Clear();
            Assert.Null(store.Load());
            var hint = store.LoadHint();
            Assert.True(hint.HasSignedIn);
            Assert.Equal("a@b.test", hint.LastEmail);
            Assert.Equal("sign-out", hint.LastEvent);
        }

        [Fact]
        public void LegacyUserSessionIsCarriedForwardAndTokenlessResultsIgnored()
        {
            var store = new GatewayUserSessionStore(_paths);
            store.Save(new GatewayEmailAuthResult { Email = "old@b.test", AccessToken = "legacy-token" });
            var current = Path.Combine(_paths.AuthDir, "gateway-user-session.dpapi");
            var legacy = Path.Combine(_paths.Root, "gateway-user-session.dpapi");
            // This puts the saved file at the root location, which the store also reads from.
            File.Move(current, legacy);

            // Loading falls back to the root-level file and leaves a copy under AuthDir.
            Assert.Equal("legacy-token", store.Load().AccessToken);
            Assert.True(File.Exists(current));
            // A result whose token is whitespace is not saved, so the earlier token survives.
            store.Save(new GatewayEmailAuthResult { Email = "new@b.test", AccessToken = " " });
            Assert.Equal("legacy-token", store.Load().AccessToken);

            store.Clear();
            Assert.False(File.Exists(legacy));
            Assert.Null(store.Load());
        }

        [Fact]
        public void AnonymousSessionRoundTripsUntilCleared()
        {
            var store = new GatewayAnonymousSessionStore(_paths);
            Assert.Null(store.Load());

            store.Save(new GatewayAnonymousSession { AnonymousId = "anon-1", AnonymousToken = "anon-token", RemainingUses = 3 });
            // Without a token the session is dropped and the stored one stays.
            store.Save(new GatewayAnonymousSession { AnonymousId = "anon-2" });

            var file = Path.Combine(_paths.AuthDir, "gateway-anonymous-session.dpapi");
            Assert.DoesNotContain("anon-token", Decoded(file));
            var loaded = new GatewayAnonymousSessionStore(_paths).Load();
            Assert.Equal("anon-1", loaded.AnonymousId);
            Assert.Equal(3, loaded.RemainingUses);

            File.WriteAllText(file, "not protected data");
            // Content that cannot be unprotected loads as null instead of throwing.
            Assert.Null(store.Load());
            store.Clear();
            Assert.False(File.Exists(file));
        }
    }
}
