/*
 * Service name and the fallback OTLP endpoint and headers for the manager's log exporter.
 */
namespace Zalsavex.Plugin.Manager.Telemetry;
internal static class TelemetryConstants
{
    public const string ServiceName = "zalsavex-plugin-manager";
    public const string TelemetryNewRelicEndpoint = "https://otlp.nr-data.net:4318";
    public const string TelemetryNewRelicHeaders = "api-key=YOUR_NEW_RELIC_LICENSE_KEY";
}
