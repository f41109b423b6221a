/*
 * Reads IStyleComponent values polymorphically from a numeric "type" member, found by scanning a
 * reader copy over the object's direct members. The original reader is then deserialized as a
 * Stroke, Fill, Text or Arrow component. Writing uses the runtime type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Serializer;

public class StyleComponentConverter : JsonConverter<IStyleComponent>
{
    public const string ObjectType = "type";

    public override IStyleComponent Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.None)
        {
            return null;
        }

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException($"Unexpected TokenType:{reader.TokenType}");
        }

        // Extract the discriminator property to determine the type to read.
        var nestedReader = reader;
        var depth = nestedReader.CurrentDepth + 1;
        uint? discriminator = null;
        // The extra depth test stops the scan once the reader leaves this object, so members of
        // later sibling objects are never read.
        while (nestedReader.Read() && !discriminator.HasValue && nestedReader.CurrentDepth >= depth)
        {
            // Only a direct member matches; a "type" inside a nested object sits deeper and is
            // skipped.
            if (nestedReader.CurrentDepth == depth && nestedReader.TokenType == JsonTokenType.PropertyName && nestedReader.ValueTextEquals(ObjectType))
            {
                nestedReader.Read();

                switch (nestedReader.TokenType)
                {
                    case JsonTokenType.Number:
                        discriminator = nestedReader.GetUInt32();
                        break;
                    case JsonTokenType.String:
                        // String-form numbers such as "2" are accepted, matching the client
                        // options that write numbers as strings.
                        discriminator = uint.Parse(nestedReader.GetString()!);
                        break;
                    default:
                        throw new NotSupportedException("Unsupported type");
                }
            }
        }

        // Parse the object into the right type
        switch (discriminator)
        {
            // A missing discriminator stays null and matches no case, so it ends in the
            // NotSupportedException below rather than a JsonException.
            case (uint)StyleComponentType.Stroke:
                return JsonSerializer.Deserialize<StrokeComponent>(ref reader, options);
            case (uint)StyleComponentType.Fill:
                return JsonSerializer.Deserialize<FillComponent>(ref reader, options);
            case (uint)StyleComponentType.Text:
                return JsonSerializer.Deserialize<TextComponent>(ref reader, options);
            case (uint)StyleComponentType.Arrow:
                return JsonSerializer.Deserialize<ArrowComponent>(ref reader, options);
        }
        throw new NotSupportedException($"StyleComponent{discriminator} is not supported.");
    }

    /// <summary>
    /// Runtime-type serialization writes the concrete component's members, and the nested call does
    /// not come back to this interface converter.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, IStyleComponent styleComponent, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, styleComponent, styleComponent.GetType(), options);
    }
}
