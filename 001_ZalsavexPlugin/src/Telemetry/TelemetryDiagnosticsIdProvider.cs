/*
 * Supplies a per-user diagnostics id that survives restarts by storing a GUID under the current
 * user's registry key, and caches it in a static field for the rest of the process.
 */
using System;
using Microsoft.Win32;

namespace Zalsavex.Plugin.Telemetry;

public static class TelemetryDiagnosticsIdProvider
{
    private static string cachedDiagnosticsId;

    internal static void ResetForTests()
    {
        cachedDiagnosticsId = null;
    }

    public static string GetOrCreate()
    {
        if (!string.IsNullOrEmpty(cachedDiagnosticsId))
        {
            return cachedDiagnosticsId;
        }

        try
        {
            cachedDiagnosticsId = ReadOrCreateDiagnosticsId();
            return cachedDiagnosticsId;
        }
        catch
        {
            // Any registry failure yields a random GUID that is cached but not stored, so this id
            // is stable only within this process.
            cachedDiagnosticsId = Guid.NewGuid().ToString();
            return cachedDiagnosticsId;
        }
    }

    private static string ReadOrCreateDiagnosticsId()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(TelemetryConstants.RegistryPath))
        {
            var existing = key?.GetValue(TelemetryConstants.DiagnosticsIdValueName)?.ToString();
            if (!string.IsNullOrWhiteSpace(existing))
            {
                return existing;
            }
        }

        var diagnosticsId = Guid.NewGuid().ToString();
        using (var key = Registry.CurrentUser.CreateSubKey(TelemetryConstants.RegistryPath)
            ?? throw new InvalidOperationException("Failed to open Zalsavex telemetry registry key."))
        {
            key.SetValue(TelemetryConstants.DiagnosticsIdValueName, diagnosticsId);
        }

        // The value is read back after writing and that stored value is returned; the generated
        // GUID is used only if the read-back is empty or missing.
        using (var key = Registry.CurrentUser.OpenSubKey(TelemetryConstants.RegistryPath))
        {
            var persisted = key?.GetValue(TelemetryConstants.DiagnosticsIdValueName)?.ToString();
            return string.IsNullOrWhiteSpace(persisted) ? diagnosticsId : persisted;
        }
    }
}
