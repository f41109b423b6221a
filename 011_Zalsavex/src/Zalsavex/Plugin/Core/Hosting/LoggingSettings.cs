/*
 * Holds optional logging and telemetry options; ZalsavexPluginLocator treats an unset
 * LogFileDirectory or TelemetryPluginName as an error, and returns LogFileDirectory as the plugin
 * temp path.
 */
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Core.Hosting;

public class LoggingSettings
{
  public string? ConfigFilePath { get; set; }

  public string? LogFileDirectory { get; set; }

  public string? LogFileName { get; set; }

  public LogLevel? LogLevel { get; set; }

  public string? Layout { get; set; }

  public string? TelemetryPluginName { get; set; }

  public string? TelemetryServiceVersion { get; set; }

  public LogLevel? TelemetryLogLevel { get; set; }

  public bool EnableOpenTelemetryDebug { get; set; }
}
