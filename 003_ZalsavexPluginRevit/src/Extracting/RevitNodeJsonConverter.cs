/*
 * Converts IRevitNode values to and from JSON objects tagged with a "$type" property holding the
 * runtime type's short name. Writing emits the tag and then every public property that is not
 * marked JsonIgnore. Reading looks the tag up in a name-to-type map and deserializes the whole
 * object as that concrete type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Serialize and deserialize polymorphic Revit nodes.
/// </summary>
public class RevitNodeJsonConverter : JsonConverter<IRevitNode>
{
    /// <summary>
    /// Maps the "$type" value, a short class name, to the concrete node type that Read deserializes
    /// into.
    /// </summary>
    private readonly Dictionary<string, Type> nameTypeMap;

    public RevitNodeJsonConverter()
    {
        nameTypeMap = new RevitNodeTypesMap().NameTypeMap;
    }

    public override IRevitNode Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        using var doc = System.Text.Json.JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        if (!root.TryGetProperty("$type", out var typeProp))
        {
            throw new JsonException("Missing $type discriminator");
        }

        string typeName = typeProp.GetString()!;

        if (!nameTypeMap.TryGetValue(typeName, out var concreteType))
        {
            throw new JsonException($"Unknown type: {typeName}");
        }

        // Deserializing as the concrete type rather than IRevitNode keeps this converter from
        // being chosen again for the same object. The "$type" property is still present in the raw
        // text passed along.
        return (IRevitNode)JsonSerializer.Deserialize(root.GetRawText(), concreteType, options)!;
    }

    public override void Write(
        Utf8JsonWriter writer,
        IRevitNode value,
        JsonSerializerOptions options)
    {
        var runtimeType = value.GetType();

        writer.WriteStartObject();
        writer.WriteString("$type", runtimeType.Name);

        // Serialize all public properties of the runtime type using declared property type
        foreach (var prop in runtimeType.GetProperties())
        {
            if (Attribute.IsDefined(prop, typeof(JsonIgnoreAttribute)))
            {
                continue;
            }

            object? propValue = prop.GetValue(value);
            writer.WritePropertyName(prop.Name);
            // Serializing with the declared property type means properties declared as IRevitNode
            // pass back through this converter, so nested nodes also get their "$type" tag.
            JsonSerializer.Serialize(writer, propValue, prop.PropertyType, options);
        }

        writer.WriteEndObject();
    }
}
