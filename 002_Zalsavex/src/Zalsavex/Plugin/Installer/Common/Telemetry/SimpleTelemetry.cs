/*
 * Sets up logging, process metrics and tracing for one service. All three send to the same OTLP
 * endpoint, using a resource that carries the service name and version. Logs go both to
 * OpenTelemetry, filtered by the telemetry level, and to NLog. NLog is configured from an
 * NLog.config in the logs directory if one exists, or otherwise from a single file target in that
 * directory. The constructor stores paths and levels first, then builds the logger factory, the
 * meter provider and the tracer provider in turn, and Dispose releases them in reverse order.
 */
using System;
using System.Diagnostics;
using System.IO;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Layouts;
using NLog.Targets;

using OpenTelemetry;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace Zalsavex.Plugin.Installer.Common.Telemetry
{
  public sealed class SimpleTelemetry : IDisposable
  {
    private readonly string ServiceName;
    private readonly string ServiceVersion;
    private readonly ResourceBuilder ResourceBuilder;
    private readonly NLog.LogLevel FileLoggingMinLogLevel;
    private readonly LogLevel TelemetryLoggingMinLogLevel;
    private readonly string NLogConfigPath;
    private readonly string LogsDirectoryPaths;
    private readonly string LogFileName;
    private readonly string LogFilePath;

    /// <summary>
    /// Starts as NullLoggerFactory. ConfigureLoggerFactory and GetLogger treat that type as the
    /// sign that logging is not yet configured.
    /// </summary>
    public ILoggerFactory CurrentLoggerFactory { get; private set; } = NullLoggerFactory.Instance;

    public MeterProvider ProcessMeterProvider { get; private set; }
    public TracerProvider TracerProvider { get; private set; }
    public Tracer Tracer { get; private set; }

    public SimpleTelemetry(string serviceName, string serviceVersion,
      string logsPath, string logFileName,
      LogLevel telemetryLogLevel, LogLevel fileLogLogLevel)
    {
      ServiceName = serviceName;
      ServiceVersion = serviceVersion;
      ResourceBuilder = ResourceBuilder.CreateDefault().AddService(ServiceName, serviceVersion: ServiceVersion);

      LogsDirectoryPaths = logsPath;
      LogFileName = logFileName;
      LogFilePath = Path.Combine(LogsDirectoryPaths, LogFileName);

      TelemetryLoggingMinLogLevel = telemetryLogLevel;
      FileLoggingMinLogLevel = ConvertLogLevel(fileLogLogLevel);
      NLogConfigPath = Path.Combine(LogsDirectoryPaths, "NLog.config");
      // Must run after the paths and levels above are set, because ConfigureLoggerFactory reads
      // NLogConfigPath, LogFilePath and both minimum levels.
      ConfigureLoggerFactory();
      ConfigureMeterProviders();
      ConfigureTracerProvider();
    }

    /// <summary>
    /// Disposes the providers and the logger factory, then suppresses finalization.
    /// </summary>
    public void Dispose()
    {
      TracerProvider?.Dispose();
      ProcessMeterProvider?.Dispose();
      CurrentLoggerFactory?.Dispose();
      GC.SuppressFinalize(this);
    }

    public ILogger GetCurrentClassLogger()
    {
      // Frame 1 is the method that called this one, so the logger is named after the caller's
      // declaring type.
      var frame = new StackFrame(1);
      return GetLogger(frame.GetMethod()?.DeclaringType);
    }

    public ILogger GetLogger(Type type)
    {
      // Configures again only while the factory is still the null placeholder. After a constructor
      // that completed, this branch is not taken.
      if (CurrentLoggerFactory is NullLoggerFactory)
      {
        ConfigureLoggerFactory();
      }

      return CurrentLoggerFactory.CreateLogger(type);
    }

    private static NLog.LogLevel ConvertLogLevel(LogLevel logLevel)
    {
      switch (logLevel)
      {
        case LogLevel.Trace:
          return NLog.LogLevel.Trace;
        case LogLevel.Debug:
          return NLog.LogLevel.Debug;
        case LogLevel.Information:
          return NLog.LogLevel.Info;
        case LogLevel.Warning:
          return NLog.LogLevel.Warn;
        case LogLevel.Error:
          return NLog.LogLevel.Error;
        case LogLevel.Critical:
          return NLog.LogLevel.Fatal;
        // None and any value not listed map to Off. With Off as the minimum, the default file rule
        // writes nothing.
        case LogLevel.None:
        default:
          return NLog.LogLevel.Off;
      }
    }

    private void ConfigureLoggerFactory()
    {
      if (!(CurrentLoggerFactory is NullLoggerFactory))
      {
        return;
      }

      LoggingConfiguration nlogConfiguration = null;
      // An existing config file replaces the built-in file target entirely, so the file level
      // passed to the constructor is not applied in that case.
      if (File.Exists(NLogConfigPath))
      {
        nlogConfiguration = new XmlLoggingConfiguration(NLogConfigPath);
      }
      else
      {
        var nlogTarget = new FileTarget
        {
          FileName = LogFilePath,
          Layout = CommonConstants.DefaultNLogLayout
        };

        nlogConfiguration = new LoggingConfiguration();
        // Enables every level from the converted file minimum up to Fatal. For example, Warning
        // maps to Warn, so Warn, Error and Fatal are logged.
        nlogConfiguration.AddRule(FileLoggingMinLogLevel, NLog.LogLevel.Fatal, nlogTarget);
      }

      CurrentLoggerFactory = LoggerFactory.Create(builder =>
      {
        builder.AddOpenTelemetry(options =>
        {
          options.IncludeScopes = true;
          options.IncludeFormattedMessage = true;
          options.AddOtlpExporter(config =>
          {
            config.Endpoint = new Uri(CommonConstants.TelemetryNewRelicEndpoint);
            config.Headers = CommonConstants.TelemetryNewRelicHeaders;
          });
          options.SetResourceBuilder(ResourceBuilder);
        });

        builder.AddNLog(nlogConfiguration);

        // This filter applies only to the OpenTelemetry provider. NLog output is governed by the
        // NLog rules above.
        builder.AddFilter<OpenTelemetryLoggerProvider>(level => level >= TelemetryLoggingMinLogLevel);
      });
    }

    private void ConfigureMeterProviders()
    {
      var meterProviderAtBuilder = OpenTelemetry.Sdk.CreateMeterProviderBuilder()
        .SetResourceBuilder(ResourceBuilder)
        .AddProcessInstrumentation()
        .AddOtlpExporter(config =>
        {
          config.Endpoint = new Uri(CommonConstants.TelemetryNewRelicEndpoint);
          config.Headers = CommonConstants.TelemetryNewRelicHeaders;
        });

      ProcessMeterProvider = meterProviderAtBuilder.Build();
    }

    private void ConfigureTracerProvider()
    {
      var tracerProvider = OpenTelemetry.Sdk.CreateTracerProviderBuilder()
        .AddSource(ServiceName)
        .SetResourceBuilder(ResourceBuilder)
        .AddOtlpExporter(config =>
        {
          config.Endpoint = new Uri(CommonConstants.TelemetryNewRelicEndpoint);
          config.Headers = CommonConstants.TelemetryNewRelicHeaders;
        })
        .Build();

      TracerProvider = tracerProvider;

      Tracer = TracerProvider.GetTracer(ServiceName);
    }
  }
}
