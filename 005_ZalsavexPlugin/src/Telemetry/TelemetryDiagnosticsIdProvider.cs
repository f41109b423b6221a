/*
 * Gives each user a stable diagnostics ID: a GUID stored as DiagnosticsId under
 * HKEY_CURRENT_USER\Software\Zalsavex\Telemetry, created on first use and then cached in a static
 * field for the rest of the process.
 */
using System;
using Microsoft.Win32;

namespace Zalsavex.Plugin.Telemetry
{
    public static class TelemetryDiagnosticsIdProvider
    {
        private static String cachedDiagnosticsId;

        internal static void ResetForTests()
        {
            cachedDiagnosticsId = null;
        }

        public static String GetOrCreate()
        {
            if (!String.IsNullOrEmpty(cachedDiagnosticsId))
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
                cachedDiagnosticsId = Guid.NewGuid().ToString();
                return cachedDiagnosticsId;
            }
        }

        private static String ReadOrCreateDiagnosticsId()
        {
            String newId;

            using (RegistryKey existingKey = Registry.CurrentUser.OpenSubKey(@"Software\Zalsavex\Telemetry"))
            {
                String existingId = existingKey?.GetValue("DiagnosticsId")?.ToString();
                // A missing key, a missing value and a blank value all count as no ID and lead to
                // creating one.
                if (!String.IsNullOrWhiteSpace(existingId))
                {
                    return existingId;
                }
            }

            newId = Guid.NewGuid().ToString();

            using (RegistryKey writableKey = Registry.CurrentUser.CreateSubKey(@"Software\Zalsavex\Telemetry"))
            {
                if (writableKey == null)
                {
                    throw new InvalidOperationException("Failed to open Zalsavex telemetry registry key.");
                }

                writableKey.SetValue("DiagnosticsId", newId);
            }

            // Reads the value back so that if another process wrote its own ID between the write
            // and this read, both processes settle on the stored one.
            using (RegistryKey verificationKey = Registry.CurrentUser.OpenSubKey(@"Software\Zalsavex\Telemetry"))
            {
                String storedId = verificationKey?.GetValue("DiagnosticsId")?.ToString();
                if (!String.IsNullOrWhiteSpace(storedId))
                {
                    return storedId;
                }
            }

            // Reached only if the read-back finds nothing; the freshly generated ID is used
            // anyway.
            return newId;
        }
    }
}
