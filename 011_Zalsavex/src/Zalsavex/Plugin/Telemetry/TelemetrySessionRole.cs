/*
 * Two roles in a telemetry session: the plugin that owns it, or a consumer of it.
 */
namespace Zalsavex.Plugin.Telemetry
{
    public enum TelemetrySessionRole
    {
        PluginOwner,

        Consumer
    }
}
