/*
 * Checks how ProviderSettingsStore round-trips its config file under a temp root. A first Load
 * writes defaults. Save leaves out the provider list, the system prompt and the speech token, and
 * a later Load rebuilds them. A config that fails to parse is copied aside and replaced by
 * defaults.
 */
using System;
using System.IO;
using System.Linq;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Configuration;
using ExcelAiAddin.Core.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExcelAiAddin.Tests.Core
{
    public sealed class SettingsTests : IDisposable
    {
        private const string StandInGateway = "http://127.0.0.2:5100/v1";
        private readonly TempFolder _temp = new TempFolder();

        public void Dispose()
        {
            _temp.Dispose();
        }

        [Fact]
        public void FirstLoadWritesDefaultsAndSavedSettingsLoadBack()
        {
            var paths = new AppPaths(_temp.Path);
            var store = new ProviderSettingsStore(paths);

            var settings = store.Load();
            Assert.True(File.Exists(paths.ConfigPath));
            Assert.Equal(ModelAccessModes.Gateway, settings.ModelAccessMode);
            Assert.Equal(600, settings.PiaRunTimeoutSeconds);
            Assert.Contains(settings.Providers, ModelAccessModeResolver.IsGatewayProvider);

            settings.GatewayBaseUrl = StandInGateway;
            // The access mode is padded and lower-case here to show that Load trims it and
            // normalizes it back to Direct.
            settings.ModelAccessMode = " direct ";
            settings.DeveloperModeEnabled = true;
            settings.UiLanguage = "en";
            settings.OperationRunTimeoutSeconds = 120;
            settings.Speech.Aliyun.Token = "speech-secret-token";
            store.Save(settings);

            var text = File.ReadAllText(paths.ConfigPath);
            Assert.DoesNotContain("speech-secret-token", text);
            Assert.DoesNotContain("\"Providers\"", text);
            Assert.DoesNotContain("PiaSystemPrompt", text);

            var loaded = new ProviderSettingsStore(paths).Load();
            // The gateway provider's base URL is rebuilt from GatewayBaseUrl, because the provider
            // list itself was not written.
            Assert.Equal(StandInGateway, loaded.Providers.Single(ModelAccessModeResolver.IsGatewayProvider).BaseUrl);
            Assert.Equal(ModelAccessModes.Direct, loaded.ModelAccessMode);
            // The short code en comes back as en-US, and the operation timeout set above is read
            // back as the run timeout.
            Assert.Equal("en-US", loaded.UiLanguage);
            Assert.Equal(120, loaded.PiaRunTimeoutSeconds);
            Assert.False(string.IsNullOrWhiteSpace(loaded.PiaSystemPrompt));
        }

        [Fact]
        public void CorruptFileIsKeptAsideAndDefaultsTakeItsPlace()
        {
            var paths = new AppPaths(_temp.Path);
            // The folders are created first so the broken text can be written at ConfigPath before
            // any Load.
            paths.EnsureDirectories();
            const string broken = "{ \"UiLanguage\": ";
            File.WriteAllText(paths.ConfigPath, broken);

            var settings = new ProviderSettingsStore(paths).Load();

            Assert.Equal("zh-CN", settings.UiLanguage);
            // The broken file's exact text is kept in one providers.corrupt.*.json file in the
            // root, and the rewritten config holds the Gateway default.
            var aside = Assert.Single(Directory.GetFiles(paths.Root, "providers.corrupt.*.json"));
            Assert.Equal(broken, File.ReadAllText(aside));
            Assert.Equal("Gateway", (string)JObject.Parse(File.ReadAllText(paths.ConfigPath))["ModelAccessMode"]);
        }
    }
}
