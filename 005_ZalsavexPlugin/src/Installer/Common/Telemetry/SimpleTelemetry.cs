using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NLog;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Layouts;
using NLog.Targets;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;
using Zalsavex.Plugin.Telemetry;

using System;
using System.IO;

using ILogger = Microsoft.Extensions.Logging.ILogger;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Zalsavex.Plugin.Installer.Common.Telemetry
{
    /// <summary>
    /// Builds a logger factory that writes to a log file through NLog and sends records at or above
    /// the telemetry level through OpenTelemetry. The factory is built once, in the constructor.
    /// </summary>
    public sealed class SimpleTelemetry : IDisposable
    {
        /// <summary>
        /// Name of the service being reported.  Examples: "Zalsavex.Plugin.SampleRevitPlugin" or "Zalsavex.Installer"
        /// </summary>
        private readonly string ServiceName;
        /// <summary>
        /// Version of the service being reported.  Examples: "1.6.5.0"
        /// </summary>
        private readonly string ServiceVersion;
        /// <summary>
        /// Resource builder to report the telemetry resource properties.
        /// Resources are the Instrumented service's source entity.
        /// </summary>
        private readonly ResourceBuilder ResourceBuilder;
        /// <summary>
        /// Minimum nlog log level that is logged to the log file.
        /// </summary>
        private readonly global::NLog.LogLevel FileLoggingMinLogLevel;
        /// <summary>
        /// Contains the minimum log level that needs to be logged to use the telemetry backend upload.  The default is Warning and above log levels.
        /// </summary>
        private readonly LogLevel TelemetryLoggingMinLogLevel;
        /// <summary>
        /// The NLog config file path.
        /// </summary>
        private readonly string NLogConfigPath;
        /// <summary>
        /// Logs directory path for the log file.
        /// </summary>
        private readonly string LogsDirectoryPaths;
        /// <summary>
        /// Filename for the log file.
        /// </summary>
        private readonly string LogFileName;
        /// <summary>
        /// The fully qualified log file directory path and filename.
        /// </summary>
        private readonly string LogFilePath;
        /// <summary>
        /// The current NLog logger factory
        /// </summary>
        public ILoggerFactory CurrentLoggerFactory { get; private set; } = NullLoggerFactory.Instance;

        /// <param name="serviceName">Name of the service being reported.  Examples: "Zalsavex.Plugin.SampleRevitPlugin" or "Zalsavex.Installer"</param>
        /// <param name="serviceVersion">Version of the service being reported.  Examples: "1.6.5.0"</param>
        /// <param name="telemetryLogLevel">Minimum log level that needs to be logged with the NLog Logger, used for telemetry backend upload.  The default is Warning and above log levels.</param>
        /// <param name="fileLogLogLevel">Minimum log level that needs to be logged with the NLog Logger, used for file logging.  The default is Debug and above log levels.</param>
        public SimpleTelemetry(string serviceName, string serviceVersion, string logsPath, string logFileName, LogLevel telemetryLogLevel, LogLevel fileLogLogLevel)
        {
            this.ServiceName = serviceName;
            this.ServiceVersion = serviceVersion;
            this.ResourceBuilder = TelemetryIdentifiers.AddZalsavexTelemetryIdentifiers(
                ResourceBuilder.CreateDefault(),
                this.ServiceName,
                this.ServiceVersion,
                TelemetrySessionRole.Consumer);

            this.LogsDirectoryPaths = logsPath;
            this.LogFileName = logFileName;
            this.LogFilePath = Path.Combine(this.LogsDirectoryPaths, this.LogFileName);
            this.TelemetryLoggingMinLogLevel = telemetryLogLevel;
            // NLog uses its own level type, so the file threshold is converted here. Any value
            // outside Trace..Critical, such as None, becomes Off.
            this.FileLoggingMinLogLevel = ConvertLogLevel(fileLogLogLevel);

            // An NLog.config placed next to the log file takes precedence over the built-in file
            // target and the file level given here.
            this.NLogConfigPath = Path.Combine(this.LogsDirectoryPaths, "NLog.config");
            ConfigureLoggerFactory();
        }

        /// <summary>
        /// Disposes the logger factory, then suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            CurrentLoggerFactory.Dispose();
            GC.SuppressFinalize(this);
        }

        public ILogger GetCurrentClassLogger()
        {
            // Frame 1 is the caller of this method. If the JIT inlines the caller, the frame, and
            // therefore the logger name, can differ from the expected class.
            var stackFrame = new System.Diagnostics.StackFrame(1);

            var callingClass = stackFrame.GetMethod()?.DeclaringType;
            return GetLogger(callingClass);
        }

        public ILogger GetLogger(Type type)
        {
            // Rebuilds the factory only while it is still the null placeholder. Once configured,
            // the same factory is reused for every logger.
            if (CurrentLoggerFactory is NullLoggerFactory)
            {
                ConfigureLoggerFactory();
            }
            return CurrentLoggerFactory.CreateLogger(type);
        }

        private static global::NLog.LogLevel ConvertLogLevel(LogLevel logLevel)
        {
            return logLevel switch
            {
                LogLevel.Trace => global::NLog.LogLevel.Trace,
                LogLevel.Debug => global::NLog.LogLevel.Debug,
                LogLevel.Information => global::NLog.LogLevel.Info,
                LogLevel.Warning => global::NLog.LogLevel.Warn,
                LogLevel.Error => global::NLog.LogLevel.Error,
                LogLevel.Critical => global::NLog.LogLevel.Fatal,
                _ => global::NLog.LogLevel.Off
            };
        }

        private void ConfigureLoggerFactory()
        {
            // This guard makes configuration idempotent, so calling it from GetLogger after the
            // constructor does nothing.
            if (CurrentLoggerFactory is not NullLoggerFactory)
            {
                return;
            }

            LoggingConfiguration nlogConfiguration = null;

            if (File.Exists(NLogConfigPath))
            {
                nlogConfiguration = new XmlLoggingConfiguration(NLogConfigPath);
            }
            else
            {
                // File logging
                var logfile = new FileTarget
                {
                    FileName = LogFilePath,
                    Layout = "${longdate} [${threadid:padding=2}] ${level:uppercase=true:padding=-5} ${logger} - ${message:withexception=true}"
                };

                // File logging
                nlogConfiguration = new LoggingConfiguration();
                // The file rule covers everything from the configured minimum up to Fatal. Off as
                // the minimum leaves the file with nothing to write.
                nlogConfiguration.AddRule(this.FileLoggingMinLogLevel, global::NLog.LogLevel.Fatal, logfile, "*");
            }

            CurrentLoggerFactory = LoggerFactory.Create(builder =>
            {
                builder.AddOpenTelemetry(options =>
                {
                    // The processor is added before the exporter, so it sees each record before
                    // export.
                    options.AddProcessor(new SensitiveDataLogRecordProcessor());
                    options.IncludeScopes = true;
                    options.IncludeFormattedMessage = true;
                    options.AddOtlpExporter(config =>
                    {
                        config.Protocol = OtlpExportProtocol.HttpProtobuf;
                        config.Endpoint = new Uri((Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT") ?? "https://otlp.nr-data.net:4318") + "/v1/logs");
                        config.Headers = "api-key=<TELEMETRY_API_KEY>";
                    });
                    options.SetResourceBuilder(ResourceBuilder);
                });
                // file logging
                builder.AddNLog(nlogConfiguration);
                // The filter applies only to the OpenTelemetry provider. NLog still receives every
                // level and applies its own file rule.
                builder.AddFilter<OpenTelemetryLoggerProvider>(level => level >= this.TelemetryLoggingMinLogLevel);
            });
        }
    }
}
