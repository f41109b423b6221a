using Microsoft.Extensions.Logging;
using NLog.Config;
using NLog.Targets;
using OpenTelemetry.Trace;
using System;
using System.Diagnostics;
using System.IO;

namespace Zalsavex.Plugin.Core.Logging
{
    /// <summary>
    /// The logger factory a plug-in sets up for itself (Grasshopper's Plugin): NLog, configured from the options'
    /// config file when it exists, else one log file in the options' folder.
    /// </summary>
    public sealed class NLogLoggerFactory : ILoggerFactory
    {
        private const string DefaultLayout = "${longdate} [${threadid:padding=2}] ${level:uppercase=true:padding=-5} ${logger} - ${message:withexception=true}";

        private readonly NLog.Extensions.Logging.NLogLoggerFactory factory = new();
        private Tracer tracer;

        public void Init(Action<LoggingOptions> options)
        {
            var loggingOptions = new LoggingOptions();
            options(loggingOptions);

            if (loggingOptions.IsInitFromConfigFile())
            {
                NLog.LogManager.Configuration = new XmlLoggingConfiguration(loggingOptions.ConfigFilePath);
            }
            else
            {
                var config = new LoggingConfiguration();
                var file = new FileTarget
                {
                    FileName = Path.Combine(loggingOptions.LogFileFolder, loggingOptions.LogFileName + ".log"),
                    Layout = loggingOptions.Layout ?? DefaultLayout,
                };
                config.AddRule(NLog.LogLevel.FromOrdinal((int)loggingOptions.LogLevel), NLog.LogLevel.Fatal, file, "*");
                NLog.LogManager.Configuration = config;
            }

            tracer = loggingOptions.EnableTelemetry ? TracerProvider.Default.GetTracer(loggingOptions.TelemetryPluginName) : null;
        }

        public ILogger GetCurrentClassLogger()
        {
            // Frame 1 is the caller, so the logger is named after the caller's declaring type.
            return GetLogger(new StackFrame(1).GetMethod().DeclaringType);
        }

        public ILogger GetLogger(Type type)
        {
            return factory.CreateLogger(type.FullName ?? type.Name);
        }

        public Tracer GetTracer()
        {
            return tracer;
        }
    }
}
