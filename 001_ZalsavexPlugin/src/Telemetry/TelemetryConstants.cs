/*
 * Shared names for the per-user diagnostics id registry value, the session file location, and the
 * resource attribute keys that carry both ids.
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
