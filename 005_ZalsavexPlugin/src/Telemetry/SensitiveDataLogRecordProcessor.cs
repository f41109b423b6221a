/*
 * Scrubs each finished OpenTelemetry log record in place, running its formatted message, body and
 * every attribute value through TelemetryLogSanitizer before handing it to the base processor.
 * Because it changes the record rather than copying it, only processors and exporters that run
 * after it in the pipeline see the redacted data.
 */
using System;
using System.Collections.Generic;
using OpenTelemetry;
using OpenTelemetry.Logs;

namespace Zalsavex.Plugin.Telemetry
{
    public sealed class SensitiveDataLogRecordProcessor : BaseProcessor<LogRecord>
    {
        public override void OnEnd(LogRecord data)
        {
            if (!String.IsNullOrEmpty(data.FormattedMessage))
            {
                data.FormattedMessage = TelemetryLogSanitizer.SanitizeText(data.FormattedMessage);
            }

            if (data.Body != null)
            {
                data.Body = TelemetryLogSanitizer.SanitizeText(data.Body);
            }

            // Attributes is a read-only list, so a new list of sanitized pairs, with the same keys
            // in the same order, replaces it.
            if (data.Attributes != null && data.Attributes.Count > 0)
            {
                var sanitizedAttributes = new List<KeyValuePair<String, Object>>(data.Attributes.Count);
                foreach (KeyValuePair<String, Object> attribute in data.Attributes)
                {
                    sanitizedAttributes.Add(new KeyValuePair<String, Object>(
                        attribute.Key,
                        TelemetryLogSanitizer.SanitizeAttribute(attribute.Key, attribute.Value)));
                }

                data.Attributes = sanitizedAttributes;
            }

            base.OnEnd(data);
        }
    }
}
