/*
 * Derives the plugin temp directory, the add-in directory and the telemetry plugin name from the
 * PluginHostSettings given at construction. Each getter reads the settings when it is called, and
 * passes a missing value to ThrowIfNull with a message naming the unset setting.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Zalsavex.Plugin.Core.Hosting;

[SuppressMessage("General", "CA1515:Consider making public types internal", Justification = "Intention is to reuse in adapters")]
public class ZalsavexPluginLocator
{
  private readonly PluginHostSettings pluginHostSettings;

  public ZalsavexPluginLocator(PluginHostSettings pluginHostSettings)
  {
    this.pluginHostSettings = pluginHostSettings.ThrowIfNull(nameof(pluginHostSettings));
  }

  public string GetPluginTempPath()
  {
    return (pluginHostSettings.LoggingSettings?.LogFileDirectory).ThrowIfNull("PluginHostSettings.LoggingSettings.LogFileDirectory is not set.")!;
  }

  public string GetAddinDirectoryPath()
  {
    var settingsPath = pluginHostSettings.SettingPath;
    settingsPath.ThrowIfNull("PluginHostSettings.SettingPath is not set.");
    // GetDirectoryName returns null for a root path such as C:\, so this second check covers a
    // SettingPath that is set but has no parent directory.
    return Path.GetDirectoryName(settingsPath).ThrowIfNull("Unable to resolve add-in directory from PluginHostSettings.SettingPath.")!;
  }

  public string GetZalsavexTelemetryPluginName()
  {
    return (pluginHostSettings.LoggingSettings?.TelemetryPluginName).ThrowIfNull("PluginHostSettings.LoggingSettings.TelemetryPluginName is not set.")!;
  }
}
