using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Serialize and deserialize Revit element ids within a wider object graph.
/// </summary>
public class ElementIdJsonConverter : JsonConverter<ElementId>
{
    /// <summary>
    /// Expects a JSON number; a string token such as "1234" makes GetInt64 throw.
    /// </summary>
    public override ElementId Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        new ElementId(reader.GetInt64());

    /// <summary>
    /// Writes the raw long value, matching what Read accepts.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        ElementId value,
        JsonSerializerOptions options) =>
        writer.WriteNumberValue(value.Value);
}
