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
            Assert.Equal(StandInGateway, loaded.Providers.Single(ModelAccessModeResolver.IsGatewayProvider).BaseUrl);
            Assert.Equal(ModelAccessModes.Direct, loaded.ModelAccessMode);
            Assert.Equal("en-US", loaded.UiLanguage);
            Assert.Equal(120, loaded.PiaRunTimeoutSeconds);
            Assert.False(string.IsNullOrWhiteSpace(loaded.PiaSystemPrompt));
        }

        [Fact]
        public void CorruptFileIsKeptAsideAndDefaultsTakeItsPlace()
        {
            var paths = new AppPaths(_temp.Path);
            paths.EnsureDirectories();
            const string broken = "{ \"UiLanguage\": ";
            File.WriteAllText(paths.ConfigPath, broken);

            var settings = new ProviderSettingsStore(paths).Load();

            Assert.Equal("zh-CN", settings.UiLanguage);
            var aside = Assert.Single(Directory.GetFiles(paths.Root, "providers.corrupt.*.json"));
            Assert.Equal(broken, File.ReadAllText(aside));
            Assert.Equal("Gateway", (string)JObject.Parse(File.ReadAllText(paths.ConfigPath))["ModelAccessMode"]);
        }

        [Fact]
        public void SavedValuesAreClampedAndLocalGatewayAddressesRewritten()
        {
            var paths = new AppPaths(_temp.Path);
            var store = new ProviderSettingsStore(paths);
            var settings = store.Load();
            settings.GatewayBaseUrl = "http://localhost:5100/v1";
            settings.PiaFileAttachmentMaxBytes = 512000;
            settings.OperationTemperature = 0.125;
            settings.OperationAutoCompileMaxAttempts = 50;
            settings.PiaThinkingEnabled = true;
            store.Save(settings);

            var loaded = store.Load();
            Assert.Equal(ProviderCatalog.ProductionGatewayBaseUrl, loaded.GatewayBaseUrl);
            Assert.Equal(1024 * 1024, loaded.PiaFileAttachmentMaxBytes);
            Assert.Equal(0.13, loaded.PiaTemperature);
            Assert.Equal(10, loaded.PiaAutoCompileMaxAttempts);
            Assert.True(loaded.OperationThinkingEnabled);
        }

        [Fact]
        public void DirectAccessNeedsTheMarkerFileAndTheSetting()
        {
            var paths = new AppPaths(_temp.Path);
            paths.EnsureDirectories();
            var direct = new ProviderSettings { ModelAccessMode = "Direct", DeveloperModeEnabled = true };

            Assert.Equal(ModelAccessModes.Gateway, ModelAccessModeResolver.GetEffectiveModelAccessMode(direct, paths));
            File.WriteAllText(Path.Combine(paths.Root, "developer.mode"), string.Empty);
            Assert.Equal(ModelAccessModes.Direct, ModelAccessModeResolver.GetEffectiveModelAccessMode(direct, paths));
            direct.DeveloperModeEnabled = false;
            Assert.Equal(ModelAccessModes.Gateway, ModelAccessModeResolver.GetEffectiveModelAccessMode(direct, paths));
            Assert.Equal(ModelAccessModes.Gateway, ModelAccessModeResolver.GetEffectiveModelAccessMode(null, paths));

            var providers = ProviderCatalog.CreateProviders();
            var gatewayOnly = ModelAccessModeResolver.FilterProviders(providers, " gateway ");
            Assert.Equal(ProviderCatalog.GatewayProviderName, Assert.Single(gatewayOnly).ProviderName);
            var directOnly = ModelAccessModeResolver.FilterProviders(providers, "Direct");
            Assert.Equal(providers.Count - 1, directOnly.Count);
            Assert.DoesNotContain(directOnly, ModelAccessModeResolver.IsGatewayProvider);
        }
    }
}
