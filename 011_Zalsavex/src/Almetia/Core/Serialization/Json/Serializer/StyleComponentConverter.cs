/*
 * Reads and writes IStyleComponent values polymorphically, keyed by a numeric "type" property. A
 * copied reader scans the object's own properties for that key. Values 1 to 4 pick the stroke,
 * fill, text or arrow class, and the original reader then deserializes into that class. Write goes
 * by the runtime type.
 */
using Almetia.Core.Serialization.Json.Model;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetia.Core.Serialization.Json.Serializer
{
    public class StyleComponentConverter : JsonConverter<IStyleComponent>
    {
        /// <summary>
        /// This matches how we serialize it in the StyleComponent class.
        /// </summary>
        public const string ObjectType = "type";
        public override IStyleComponent? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.None)
            {
                return null;
            }
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("Unexpected TokenType:" + reader.TokenType);
            }
            // The struct copy scans ahead without moving reader off StartObject.
            Utf8JsonReader almetiaObjectTypeReader = reader;
            int depth = almetiaObjectTypeReader.CurrentDepth + 1;
            uint? almetiaObjectType = null;
            // The depth test ends the scan at this object's closing brace. With StartObject at
            // depth 0, the properties are at depth 1 and the EndObject is back at 0, so the loop
            // stops there.
            while (almetiaObjectTypeReader.Read() && almetiaObjectType == null && almetiaObjectTypeReader.CurrentDepth >= depth)
            {
                //We are in the object, check for the type property
                if (almetiaObjectTypeReader.CurrentDepth == depth && almetiaObjectTypeReader.TokenType == JsonTokenType.PropertyName
                    && almetiaObjectTypeReader.ValueTextEquals(ObjectType))
                {
                    almetiaObjectTypeReader.Read(); //MOVE to our value
                    // A string such as "2" is parsed with uint.Parse and a number is read with
                    // GetUInt32, while any other token kind throws NotSupportedException.
                    almetiaObjectType = almetiaObjectTypeReader.TokenType switch
                    {
                        JsonTokenType.String => uint.Parse(almetiaObjectTypeReader.GetString()!),
                        JsonTokenType.Number => almetiaObjectTypeReader.GetUInt32(),
                        _ => throw new NotSupportedException("Unsupported type")
                    };
                }
            }
            // A missing type leaves the value null, so it falls to the default arm and throws
            // NotSupportedException, as an unknown number does.
            IStyleComponent styleComponent = almetiaObjectType switch
            {
                (uint)1 => JsonSerializer.Deserialize<StrokeComponent>(ref reader, options)!,
                (uint)2 => JsonSerializer.Deserialize<FillComponent>(ref reader, options)!,
                (uint)3 => JsonSerializer.Deserialize<TextComponent>(ref reader, options)!,
                (uint)4 => JsonSerializer.Deserialize<ArrowComponent>(ref reader, options)!,

                _ => throw new NotSupportedException($"StyleComponent{almetiaObjectType} is not supported."),
            };

            return styleComponent;
        }

        public override void Write(Utf8JsonWriter writer, IStyleComponent styleComponent, JsonSerializerOptions options)
        {
            // Serializing by runtime type writes the concrete component's own properties.
            JsonSerializer.Serialize(writer, styleComponent, styleComponent.GetType(), options);
        }
    }
}
