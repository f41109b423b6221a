using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalsavex.Plugin.Core.Text.Json.Serialization;

/// <summary>
/// Reads JSON objects as <see cref="ExpandoObject"/>, nested objects included, so web messages can
/// be read through dynamic member access. Strings stay strings, true and false become bool,
/// whole numbers become int (long when they do not fit), other numbers double, arrays
/// List&lt;object&gt; and null null.
/// </summary>
public class ExpandoObjectConverter : JsonConverter<ExpandoObject>
{
    public override ExpandoObject Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException($"Expected a JSON object, got {reader.TokenType}.");
        }

        return ReadObject(ref reader);
    }

    public override void Write(Utf8JsonWriter writer, ExpandoObject value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, (IDictionary<string, object?>)value, options);
    }

    private static ExpandoObject ReadObject(ref Utf8JsonReader reader)
    {
        var result = new ExpandoObject();
        IDictionary<string, object?> members = result;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                return result;
            }

            string name = reader.GetString()!;
            reader.Read();
            // A repeated name keeps the last value, as JSON parsers commonly do.
            members[name] = ReadValue(ref reader);
        }

        throw new JsonException("Unexpected end of JSON object.");
    }

    private static object? ReadValue(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartObject:
                return ReadObject(ref reader);
            case JsonTokenType.StartArray:
                var items = new List<object?>();
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    items.Add(ReadValue(ref reader));
                }

                return items;
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.True:
                return true;
            case JsonTokenType.False:
                return false;
            case JsonTokenType.Number:
                if (reader.TryGetInt32(out int intValue))
                {
                    return intValue;
                }

                if (reader.TryGetInt64(out long longValue))
                {
                    return longValue;
                }

                return reader.GetDouble();
            case JsonTokenType.Null:
                return null;
            default:
                throw new JsonException($"Unexpected JSON token {reader.TokenType}.");
        }
    }
}
