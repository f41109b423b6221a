/*
 * Gathers the two IDs attached to telemetry: the per-user diagnostics ID and the session ID, whose
 * lookup depends on the role. AddZalsavexTelemetryIdentifiers adds the service name and version
 * plus both IDs as resource attributes to an OpenTelemetry ResourceBuilder. Both providers cache
 * their result, so repeated calls return the same pair and the role matters only on the first
 * session lookup.
 */
using System;
using System.Collections.Generic;
using OpenTelemetry.Resources;

namespace Zalsavex.Plugin.Telemetry
{
    public static class TelemetryIdentifiers
    {
        public static (String DiagnosticsId, String SessionId) Resolve(TelemetrySessionRole role)
        {
            String diagnosticsId = TelemetryDiagnosticsIdProvider.GetOrCreate();
            String sessionId = TelemetrySessionIdProvider.ResolveSessionId(role);
            return (diagnosticsId, sessionId);
        }

        public static ResourceBuilder AddZalsavexTelemetryIdentifiers(
            this ResourceBuilder resourceBuilder,
            String serviceName,
            String serviceVersion,
            TelemetrySessionRole role)
        {
            (String diagnosticsId, String sessionId) = Resolve(role);

            // These two attribute keys are the names under which the IDs appear on every exported
            // signal built from this resource.
            return resourceBuilder.AddService(serviceName, serviceVersion: serviceVersion)
                .AddAttributes(new KeyValuePair<String, Object>[]
                {
                    new KeyValuePair<String, Object>("plugins.diagnostics.id", diagnosticsId),
                    new KeyValuePair<String, Object>("plugins.diagnostics.session_id", sessionId)
                });
        }
    }
}
