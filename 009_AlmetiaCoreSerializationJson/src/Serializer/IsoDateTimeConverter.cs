using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetia.Core.Serialization.Json.Serializer;

/// <summary>
/// Writes every DateTime as UTC text with millisecond precision.
/// </summary>
public class IsoDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Parsing uses the invariant culture and keeps a trailing "Z" as UTC; an offset is still
        // converted to local time.
        return DateTime.Parse(reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // Unspecified kinds are treated as local before conversion; for example 10:00:00.1234 UTC
        // is written as "...T10:00:00.123Z", truncating below a millisecond.
        writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
    }
}
