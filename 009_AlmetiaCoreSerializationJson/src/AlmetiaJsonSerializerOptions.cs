using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using NodaTime;
using NodaTime.Serialization.SystemTextJson;

namespace Almetia.Core.Serialization.Json;

/// <summary>
/// Holds the process-wide options; Default is rebuilt whenever a converter is added.
/// </summary>
public static class AlmetiaJsonSerializerOptions
{
    public static JsonSerializerOptions Default { get; private set; }

    /// <summary>
    /// Keyed by converter type, so adding a second instance of the same converter type replaces the
    /// first instead of adding both.
    /// </summary>
    private static ConcurrentDictionary<Type, JsonConverter> Converters { get; } = new ConcurrentDictionary<Type, JsonConverter>
    {
        [typeof(Serializer.AlmetiaObjectConverter)] = new Serializer.AlmetiaObjectConverter(),
        [typeof(Serializer.StyleComponentConverter)] = new Serializer.StyleComponentConverter(),
        [typeof(Serializer.IsoDateTimeConverter)] = new Serializer.IsoDateTimeConverter(),
    };

    static AlmetiaJsonSerializerOptions()
    {
        // The shared Default uses the client profile, so numbers are written as JSON strings.
        Default = ApplyClientJsonSerializerOptions(new JsonSerializerOptions());
    }

    /// <summary>
    /// Options that are already in use cannot be changed, so a new instance is built and swapped
    /// in. Code that read Default earlier keeps the old instance.
    /// </summary>
    public static void AddConverter(JsonConverter converter)
    {
        Converters[converter.GetType()] = converter;
        Default = ApplyClientJsonSerializerOptions(new JsonSerializerOptions());
    }

    /// <summary>
    /// Applies common default settings configuration for a JsonSerializerOptions.
    /// </summary>
    /// <param name="options"> The JsonSerializerOptions to configure.</param>
    /// <returns>The configured JsonSerializerOptions.</returns>
    public static JsonSerializerOptions ApplyDefaultJsonSerializerOptions(JsonSerializerOptions options)
    {
        // Omitting nulls keeps payloads small. Absent and null members read back the same.
        options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        options.NumberHandling = JsonNumberHandling.AllowReadingFromString;
        // NodaTime types are written as ISO text, with zones resolved against the tz database.
        options.ConfigureForNodaTime(DateTimeZoneProviders.Tzdb);
        options.TypeInfoResolver = new DefaultJsonTypeInfoResolver();
        return options;
    }

    /// <summary>
    /// Applies default settings and configuration for a server JsonSerializerOptions.
    /// </summary>
    /// <param name="options"> The JsonSerializerOptions to configure.</param>
    /// <returns>The configured JsonSerializerOptions.</returns>
    public static JsonSerializerOptions ApplyServerJsonSerializerOptions(JsonSerializerOptions options)
    {
        // The server profile is the default settings plus every registered converter.
        options = ApplyDefaultJsonSerializerOptions(options);
        foreach (JsonConverter converter in Converters.Values)
        {
            options.Converters.Add(converter);
        }
        return options;
    }

    /// <summary>
    /// Applies default settings and configuration for a client JsonSerializerOptions.
    /// </summary>
    /// <param name="options"> The JsonSerializerOptions to configure.</param>
    /// <returns>The configured JsonSerializerOptions.</returns>
    public static JsonSerializerOptions ApplyClientJsonSerializerOptions(JsonSerializerOptions options)
    {
        options = ApplyServerJsonSerializerOptions(options);
        // Numbers are written as strings, for example 12345678901234567 becomes
        // "12345678901234567", so clients that parse JSON numbers as doubles keep full precision.
        // Reading accepts either form.
        options.NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString;
        return options;
    }
}
