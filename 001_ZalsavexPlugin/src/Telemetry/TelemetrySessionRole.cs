/*
 * PluginOwner creates and holds the session file; Consumer only reads it.
 */
namespace Zalsavex.Plugin.Telemetry;

public enum TelemetrySessionRole
{
    PluginOwner,
    Consumer
}
