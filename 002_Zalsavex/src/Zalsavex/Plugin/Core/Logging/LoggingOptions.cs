using Microsoft.Extensions.Logging;
using System.IO;

namespace Zalsavex.Plugin.Core.Logging
{
    /// <summary>
    /// Represents the logging options for the Zalsavex Plugin.
    /// </summary>
    public class LoggingOptions
    {
        /// <summary>
        /// Gets or sets the path to the configuration file for logging.
        /// </summary>
        public string ConfigFilePath { get; set; }

        /// <summary>
        /// Gets or sets the folder path where log files will be stored.
        /// </summary>
        public string LogFileFolder { get; set; }

        /// <summary>
        /// Gets or sets the name of the log file.
        /// </summary>
        public string LogFileName { get; set; }

        /// <summary>
        /// Gets or sets the logging layout format.
        /// </summary>
        public string Layout { get; set; }

        /// <summary>
        /// Gets or sets the log level.
        /// </summary>
        public LogLevel LogLevel { get; set; } = LogLevel.Information;

        /// <summary>
        /// Gets or sets a value indicating whether telemetry is enabled.
        /// </summary>
        public bool EnableTelemetry { get; set; }

        /// <summary>
        /// Gets or sets the telemetry log level.
        /// </summary>
        public LogLevel TelemetryLogLevel { get; set; } = LogLevel.Information;

        /// <summary>
        /// Gets or sets the name of the telemetry plugin.
        /// </summary>
        public string TelemetryPluginName { get; set; }

        /// <summary>
        /// Checks if the logging is initialized from the configuration file.
        /// </summary>
        /// <returns><c>true</c> if the logging is initialized from the configuration file; otherwise, <c>false</c>.</returns>
        public bool IsInitFromConfigFile()
        {
            // A config file counts only if the path is set and the file exists now; this is
            // checked on every call.
            return !string.IsNullOrEmpty(ConfigFilePath) && File.Exists(ConfigFilePath);
        }

        /// <summary>
        /// Checks if the logging is initialized by setting log file name.
        /// </summary>
        /// <returns><c>true</c> if the logging is initialized by setting log file name; otherwise, <c>false</c>.</returns>
        public bool IsInitByProperties()
        {
            // Only the file name decides this; an unset folder still returns true, for example a
            // name of app.log with no folder.
            return !string.IsNullOrEmpty(LogFileName);
        }
    }
}
