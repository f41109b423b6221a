/*
 * Names the places where telemetry identity is kept. These are a registry path and value name for
 * the diagnostics id, a temp directory and session file, and dotted attribute names for both ids.
 */
namespace Zalsavex.Plugin.Telemetry
{
    public static class TelemetryConstants
    {
        /// <summary>
        /// A verbatim string, so the backslashes are literal registry path separators.
        /// </summary>
        public const string RegistryPath = @"Software\Zalsavex\Telemetry";
        public const string DiagnosticsIdValueName = "DiagnosticsId";
        public const string ZalsavexTempDirectoryName = "Zalsavex";
        public const string SessionFileName = ".session";

        public const string DiagnosticsIdAttributeName = "plugins.diagnostics.id";
        public const string SessionIdAttributeName = "plugins.diagnostics.session_id";
    }
}
