/*
 * Rewrites each finished log record in place before it reaches the exporter. The formatted message
 * and body go through the text sanitizer, and each attribute value is sanitized according to its
 * key.
 */
using System.Collections.Generic;
using OpenTelemetry;
using OpenTelemetry.Logs;

namespace Zalsavex.Plugin.Telemetry;

/// <summary>
/// Sanitizes telemetry log data before OTLP export.
/// </summary>
public sealed class SensitiveDataLogRecordProcessor : BaseProcessor<LogRecord>
{
    public override void OnEnd(LogRecord data)
    {
        if (!string.IsNullOrEmpty(data.FormattedMessage))
        {
            data.FormattedMessage = TelemetryLogSanitizer.SanitizeText(data.FormattedMessage);
        }

        if (data.Body is { } body)
        {
            data.Body = TelemetryLogSanitizer.SanitizeText(body);
        }

        // Attributes are rebuilt as a new list rather than edited, keeping keys and order while
        // swapping each value.
        if (data.Attributes is { Count: > 0 } attributes)
        {
            var sanitized = new List<KeyValuePair<string, object>>(attributes.Count);
            foreach (var attribute in attributes)
            {
                sanitized.Add(new KeyValuePair<string, object>(
                    attribute.Key,
                    TelemetryLogSanitizer.SanitizeAttribute(attribute.Key, attribute.Value)));
            }

            data.Attributes = sanitized;
        }

        base.OnEnd(data);
    }
}
