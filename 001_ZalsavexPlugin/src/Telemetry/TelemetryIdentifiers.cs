/*
 * Gathers the diagnostics id and the role-dependent session id and attaches them, with service
 * name and version, to an OpenTelemetry resource so exported records carry them.
 */
using System.Collections.Generic;
using OpenTelemetry.Resources;

namespace Zalsavex.Plugin.Telemetry;

public static class TelemetryIdentifiers
{
    public static (string DiagnosticsId, string SessionId) Resolve(TelemetrySessionRole role)
    {
        var diagnosticsId = TelemetryDiagnosticsIdProvider.GetOrCreate();
        // Both providers cache their ids, so later calls in the process return the same pair.
        var sessionId = TelemetrySessionIdProvider.ResolveSessionId(role);
        return (diagnosticsId, sessionId);
    }

    public static ResourceBuilder AddZalsavexTelemetryIdentifiers(
        this ResourceBuilder resourceBuilder,
        string serviceName,
        string serviceVersion,
        TelemetrySessionRole role)
    {
        var (diagnosticsId, sessionId) = Resolve(role);
        return resourceBuilder.AddService(serviceName, serviceVersion: serviceVersion)
            .AddAttributes(new[]
            {
                new KeyValuePair<string, object>(TelemetryConstants.DiagnosticsIdAttributeName, diagnosticsId),
                new KeyValuePair<string, object>(TelemetryConstants.SessionIdAttributeName, sessionId),
            });
    }
}
