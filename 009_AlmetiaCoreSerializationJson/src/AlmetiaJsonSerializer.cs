using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetia.Core.Serialization.Json;

/// <summary>
/// Static entry point that always uses AlmetiaJsonSerializerOptions.Default, so output carries
/// camelCase names, omitted nulls, numbers written as strings and the registered converters.
/// </summary>
public static class AlmetiaJsonSerializer
{
    /// <summary>
    /// Serialize <typeparamref name="TValue"/> into a UTF-8 JSON string.
    /// </summary>
    /// <param name="value">The value to serialize.</param>
    /// <returns>
    /// Returns the UTF-8 JSON string representation for the value.
    /// Returns null if value is also null.
    /// </returns>
    public static string? Serialize<TValue>(TValue? value)
    {
        // A null value yields a null string, not the JSON literal "null", so callers must handle
        // null rather than persist it.
        return value is null
            ? null
            : JsonSerializer.Serialize(value, AlmetiaJsonSerializerOptions.Default);
    }

    /// <summary>
    /// Deserialize <paramref name="json"/> data into an object of type
    /// <typeparamref name="TValue"/>.
    /// </summary>
    /// <param name="json">The data to deserialize.</param>
    /// <returns>
    /// Returns an object of type <typeparamref name="TValue"/>.
    /// Returns null if <paramref name="json"/> is empty or null.
    /// </returns>
    public static TValue? Deserialize<TValue>(byte[]? json)
    {
        // A null or zero-length array returns default for TValue, which is 0 or false for value
        // types rather than null.
        return json?.Length > 0
            ? JsonSerializer.Deserialize<TValue>(json, AlmetiaJsonSerializerOptions.Default)
            : default;
    }

    /// <summary>
    /// Deserialize <paramref name="json"/> data into an object of type
    /// <typeparamref name="TValue"/>.
    /// </summary>
    /// <param name="json">The data to deserialize.</param>
    /// <returns>
    /// Returns an object of type <typeparamref name="TValue"/>.
    /// Returns null if <paramref name="json"/> is null, empty, or whitespace.
    /// </returns>
    public static TValue? Deserialize<TValue>(string? json)
    {
        // Whitespace-only text is treated like null and returns default instead of raising a
        // JsonException for empty input.
        return !string.IsNullOrWhiteSpace(json)
            ? JsonSerializer.Deserialize<TValue>(json, AlmetiaJsonSerializerOptions.Default)
            : default;
    }

    /// <summary>
    /// Writes the JSON representation of the specified object to a new
    /// <see cref="JsonDocument"/>.
    /// </summary>
    /// <param name="value">The value to serialize.</param>
    /// <returns>The <see cref="JsonDocument"/> representation of the specified object.
    /// Returns null if value is also null.
    /// </returns>
    public static JsonDocument? SerializeToDocument<TValue>(TValue? value)
    {
        // SerializeToDocument returns a JsonDocument, which is IDisposable; the caller owns it and
        // must dispose it.
        return value is not null
            ? JsonSerializer.SerializeToDocument(value, AlmetiaJsonSerializerOptions.Default)
            : null;
    }

    /// <summary>
    /// Convert the provided JsonDocument into an object of type
    /// <typeparamref name="TValue"/>.
    /// </summary>
    /// <param name="jsonDocument">The document to convert.</param>
    /// <returns>
    /// Returns an object of type <typeparamref name="TValue"/>.
    /// Returns null if <paramref name="jsonDocument"/> is null.
    /// </returns>
    public static TValue? Deserialize<TValue>(JsonDocument? jsonDocument)
    {
        // Reads through the same shared options as the other overloads, so documents built by
        // SerializeToDocument round-trip.
        return jsonDocument is not null
            ? JsonSerializer.Deserialize<TValue>(jsonDocument, AlmetiaJsonSerializerOptions.Default)
            : default;
    }
}
