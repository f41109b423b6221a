using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Serializes and deserializes <c>Dictionary&lt;ElementId, TValue&gt;</c> as a JSON object whose property names
/// are the Revit integer element ids instead of an array of <c>{ Key, Value }</c> objects.
/// </summary>
/// <remarks>
/// Apply on each dictionary property via <c>[JsonConverter(typeof(ElementIdDictionaryKeyConverter&lt;T&gt;))]</c>.
/// System.Text.Json invokes <see cref="Read"/> / <see cref="Write"/> for the dictionary as a whole,
/// not for per-entry CustomConverters bound to the value type.
///
/// Big tricks are:
/// - You need to write out the element id as a long because that's how Revit keeps track of everything.
/// - The value is an object that needs to be treated as normal json.
/// </remarks>
public class ElementIdDictionaryKeyConverter<TValue> : JsonConverter<Dictionary<ElementId, TValue>>
    where TValue : class
{
    public override Dictionary<ElementId, TValue> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A repeated key overwrites the earlier entry rather than throwing.
        var dict = new Dictionary<ElementId, TValue>();
        // Reads the whole object into a document first, so each value can be handed to the
        // serializer as a separate element.
        using var doc = JsonDocument.ParseValue(ref reader);
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            // Throws FormatException when a property name is not an integer.
            var id = new ElementId(long.Parse(prop.Name));
            // A JSON null value is stored as null, despite the non-null marker.
            var value = JsonSerializer.Deserialize<TValue>(prop.Value, options);
            dict[id] = value!;
        }

        return dict;
    }

    public override void Write(
        Utf8JsonWriter writer,
        Dictionary<ElementId, TValue> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var entry in value)
        {
            // Two steps: WritePropertyName(string) always produces a JSON string
            string propertyName = entry.Key.Value.ToString();
            // JSON property names are always strings, so the numeric id is written as text, for
            // example id 1234 becomes "1234".
            writer.WritePropertyName(propertyName);
            // Write the value inline via JsonSerializer.Serialize(writer, val, ...).
            JsonSerializer.Serialize(writer, entry.Value, options);
        }

        writer.WriteEndObject();
    }
}
