using Zalsavex.Plugin.Core.Hosting;

namespace Zalsavex.Plugin.Core.Conversions;

/// <summary>
/// Sets <c>Plugin Version</c> and <c>Host Application</c> on converted assets from <see cref="PluginHostSettings"/>.
/// Keys are the same regardless of host.
/// </summary>
public static class PublishAssetVersionProperties
{
    /// <summary>
    /// Metadata key written to published assets.
    /// </summary>
    public const string PluginVersionKey = "aod:plugin/core/Plugin Version";

    /// <summary>
    /// Metadata key written to published assets.
    /// </summary>
    public const string HostApplicationVersionKey = "aod:plugin/core/Host Application";

    /// <summary>
    /// Writes host version metadata so published assets are traceable to the current plugin build.
    /// </summary>
    public static void Enrich(Dictionary<string, string> properties, PluginHostSettings pluginHostSettings)
    {
        ThrowIfNull(properties);
        ThrowIfNull(pluginHostSettings);

        // The plugin version falls back from Version to the telemetry service version and then to
        // an empty string, so the key is always written.
        properties[PluginVersionKey] = pluginHostSettings.Version?.ToString() ?? pluginHostSettings.LoggingSettings?.TelemetryServiceVersion ?? string.Empty;
        // Existing values under these keys are overwritten by the indexer.
        properties[HostApplicationVersionKey] = pluginHostSettings.HostApplicationVersion ?? string.Empty;
    }
}
