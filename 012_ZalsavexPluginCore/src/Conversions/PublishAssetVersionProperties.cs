using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Hosting;

namespace Zalsavex.Plugin.Core.Conversions
{
    /// <summary>
    /// Helper class for enriching asset version properties with plugin and host application information.
    /// Provides standardized keys for tracking which plugin and host application processed an asset.
    /// </summary>
    public static class PublishAssetVersionProperties
    {
        /// <summary>The property key for the plugin version.</summary>
        public const string PluginVersionKey = "aod:plugin/core/Plugin Version";

        /// <summary>The property key for the host application version.</summary>
        public const string HostApplicationVersionKey = "aod:plugin/core/Host Application";

        /// <summary>
        /// Enriches the specified properties dictionary with plugin and host application version information.
        /// </summary>
        /// <param name="properties">The dictionary to enrich.</param>
        /// <param name="pluginHostSettings">The plugin host settings containing version information.</param>
        public static void Enrich(Dictionary<string, string> properties, PluginHostSettings pluginHostSettings)
        {
            properties.ThrowIfNull(nameof(properties));
            pluginHostSettings.ThrowIfNull(nameof(pluginHostSettings));

            // Falls back to the telemetry service version when no plugin version is set, and to an
            // empty string when neither is set.
            properties![PluginVersionKey] = pluginHostSettings!.Version?.ToString() ?? pluginHostSettings.LoggingSettings?.TelemetryServiceVersion ?? string.Empty;
            // Both keys are always written, so existing values under these keys are overwritten.
            properties![HostApplicationVersionKey] = pluginHostSettings.HostApplicationVersion ?? string.Empty;
        }
    }
}
