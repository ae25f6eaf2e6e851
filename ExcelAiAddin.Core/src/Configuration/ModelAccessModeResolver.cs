/*
 * Decides whether models are reached through the gateway or directly, and filters provider lists
 * to match that decision. Direct access needs both a developer.mode marker file under the app root
 * and the DeveloperModeEnabled setting; without both, gateway mode is forced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExcelAiAddin.Contracts;

namespace ExcelAiAddin.Core.Configuration
{
    public static class ModelAccessModeResolver
    {
        public const string GatewayProviderType = "excelai_gateway";

        /// <summary>
        /// With no root path, the marker is looked for in an ExcelAiAddin folder under the roaming
        /// application data folder; any exception while resolving or checking counts as
        /// unavailable.
        /// </summary>
        public static bool IsDeveloperModeAvailable(AppPaths paths)
        {
            try
            {
                var root = paths?.Root;
                if (string.IsNullOrWhiteSpace(root))
                {
                    root = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "ExcelAiAddin");
                }

                return File.Exists(Path.Combine(root, "developer.mode"));
            }
            catch
            {
                return false;
            }
        }

        public static string GetEffectiveModelAccessMode(ProviderSettings settings, AppPaths paths)
        {
            var configured = ModelAccessModes.Normalize(settings?.ModelAccessMode);
            if (string.Equals(configured, ModelAccessModes.Gateway, StringComparison.OrdinalIgnoreCase))
            {
                return ModelAccessModes.Gateway;
            }

            // Example: the configured mode is not gateway and the marker is present, but
            // DeveloperModeEnabled is false or null, so the result is Gateway; only the marker
            // together with true keeps the configured value.
            if (!IsDeveloperModeAvailable(paths) || settings?.DeveloperModeEnabled != true)
            {
                return ModelAccessModes.Gateway;
            }

            return configured;
        }

        public static IReadOnlyList<ProviderDefinition> FilterProviders(IEnumerable<ProviderDefinition> providers, string effectiveMode)
        {
            // Gateway mode keeps only gateway-type providers, every other mode keeps only
            // non-gateway ones, and null entries are dropped.
            var gatewayMode = string.Equals(ModelAccessModes.Normalize(effectiveMode), ModelAccessModes.Gateway, StringComparison.OrdinalIgnoreCase);
            return (providers ?? Enumerable.Empty<ProviderDefinition>())
                .Where(x => x != null && IsGatewayProvider(x) == gatewayMode)
                .ToList();
        }

        public static bool IsGatewayProvider(ProviderDefinition provider)
        {
            return string.Equals((provider?.ProviderType ?? string.Empty).Trim(), GatewayProviderType, StringComparison.OrdinalIgnoreCase);
        }
    }
}
