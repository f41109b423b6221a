using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetia.Core.Serialization.Json.Serializer
{
    /// <summary>
    /// Any DateTime from Almetia we want to control the serialization to make sure it's an ISO 8601 UTC format.
    /// </summary>
    public class IsoDateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Parses with DateTime.Parse under the invariant culture; a string with a Z suffix comes
            // back as UTC.
            return DateTime.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // Writes UTC with millisecond precision, for example a local 10:30:00 at UTC+2 becomes
            // "2024-01-01T08:30:00.000Z"; finer ticks are dropped.
            writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
