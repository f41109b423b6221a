/*
 * Owns the logger factory for the manager process. The constructor fixes the exported resource:
 * service name, version, and the diagnostics and session ids, resolved as a consumer. The first
 * GetLogger call builds a factory that writes to the console and to an OTLP log exporter, and
 * Dispose shuts that factory down. Until a logger is requested, CurrentLoggerFactory is the null
 * factory, which GetLogger, ConfigureLoggerFactory and Dispose all treat as the not-yet-built
 * marker.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;
using Zalsavex.Plugin.Telemetry;

namespace Zalsavex.Plugin.Manager.Telemetry;
internal sealed class SimpleTelemetry : IDisposable
{
    private readonly ResourceBuilder resourceBuilder;
    private readonly LogLevel telemetryLoggingMinLogLevel;

    public ILoggerFactory CurrentLoggerFactory { get; private set; } = NullLoggerFactory.Instance;

    public SimpleTelemetry(
        string serviceName,
        string serviceVersion,
        LogLevel telemetryLogLevel)
    {
        resourceBuilder = TelemetryIdentifiers.AddZalsavexTelemetryIdentifiers(
            ResourceBuilder.CreateDefault(),
            serviceName,
            serviceVersion,
            TelemetrySessionRole.Consumer);
        telemetryLoggingMinLogLevel = telemetryLogLevel;
    }

    public void Dispose()
    {
        // Only a factory built by ConfigureLoggerFactory is disposed; disposing it shuts down its
        // providers, including the exporter.
        if (CurrentLoggerFactory is not NullLoggerFactory)
        {
            CurrentLoggerFactory.Dispose();
        }

        GC.SuppressFinalize(this);
    }

    public ILogger GetCurrentClassLogger()
    {
        // Frame 1 is the caller of this method, so the logger is named after the calling method's
        // declaring type.
        var stackFrame = new System.Diagnostics.StackFrame(1);
        return GetLogger(stackFrame.GetMethod()?.DeclaringType);
    }

    public ILogger GetLogger(Type type)
    {
        if (CurrentLoggerFactory is NullLoggerFactory)
        {
            ConfigureLoggerFactory();
        }

        return CurrentLoggerFactory.CreateLogger(type);
    }

    private void ConfigureLoggerFactory()
    {
        if (CurrentLoggerFactory is not NullLoggerFactory)
        {
            return;
        }

        CurrentLoggerFactory = LoggerFactory.Create(builder =>
        {
            builder.AddConsole();
            builder.AddOpenTelemetry(options =>
            {
                // Added before the exporter, so each record is sanitized before it is exported.
                options.AddProcessor(new SensitiveDataLogRecordProcessor());
                options.IncludeScopes = true;
                options.IncludeFormattedMessage = true;
                options.AddOtlpExporter(config =>
                {
                    config.Protocol = OtlpExportProtocol.HttpProtobuf;
                    config.Endpoint = new Uri($"{Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT") ?? TelemetryConstants.TelemetryNewRelicEndpoint}/v1/logs");
                    config.Headers = TelemetryConstants.TelemetryNewRelicHeaders;
                });
                options.SetResourceBuilder(resourceBuilder);
            });

            // The minimum level applies only to the OpenTelemetry provider; console output keeps
            // the builder's default filtering.
            builder.AddFilter<OpenTelemetryLoggerProvider>(level => level >= telemetryLoggingMinLogLevel);
        });
    }
}
