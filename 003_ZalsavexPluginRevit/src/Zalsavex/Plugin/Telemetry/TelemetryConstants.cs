/*
 * Telemetry constants: a registry path and value name, a temp directory and session file name, and
 * attribute keys for the diagnostics and session ids.
 */
namespace Zalsavex.Plugin.Telemetry;

public static class TelemetryConstants
{
  public const string RegistryPath = @"Software\Zalsavex\Telemetry";
  public const string DiagnosticsIdValueName = "DiagnosticsId";
  public const string ZalsavexTempDirectoryName = "Zalsavex";
  public const string SessionFileName = ".session";
  public const string DiagnosticsIdAttributeName = "plugins.diagnostics.id";
  public const string SessionIdAttributeName = "plugins.diagnostics.session_id";
}

/// <summary>
/// Role in a telemetry session; PluginOwner is the zero default.
/// </summary>
public enum TelemetrySessionRole
{
  PluginOwner = 0,
  Consumer = 1,
}
