/*
 * Reads and writes IAlmetiaObject values polymorphically. Read first scans a copy of the reader
 * for the numeric almetiaObjectType property among the object's own properties. It maps that
 * number through the AlmetiaObjectType enum to one concrete class, then deserializes the whole
 * object into that class from the original reader, which has not moved. Write serializes by the
 * value's runtime type, so the concrete class's properties are written.
 */
using AlmetiaObjectType = Almetia.Core.Model.AlmetiaObjectType;
using Almetia.Core.Serialization.Json.Model;
using Almetia.Core.Serialization.Json.Model.Assets;
using Almetia.Core.Serialization.Json.Model.Geometry;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetia.Core.Serialization.Json.Serializer
{
    /// <summary>
    /// Polymorphic converter for IAlmetiaObject that picks the concrete type from the numeric
    /// "almetiaObjectType" property, which may appear anywhere among the object's top-level
    /// properties.
    /// </summary>
    public class AlmetiaObjectConverter : JsonConverter<IAlmetiaObject>
    {
        /// <summary>
        /// This matches how we serialize it in the AlmetiaObject class.
        /// </summary>
        public const string ObjectType = "almetiaObjectType";
        /// <summary>
        /// Expects the reader on the object's StartObject. The concrete Deserialize call below
        /// moves it through the matching end of the object.
        /// </summary>
        public override IAlmetiaObject? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // None means no token has been read yet, so there is nothing to convert.
            if (reader.TokenType == JsonTokenType.None)
            {
                return null;
            }
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                // Any other token, such as an array or a number, cannot hold a typed object.
                throw new JsonException("Unexpected TokenType:" + reader.TokenType);
            }
            // Utf8JsonReader is a struct, so this assignment makes an independent copy. Scanning
            // ahead with it leaves reader on StartObject for the real deserialization.
            Utf8JsonReader almetiaObjectTypeReader = reader;
            // The object's own properties sit one level below its StartObject, and a same-named
            // property in a nested object is deeper still and is ignored. Example: for
            // {'a':{'almetiaObjectType':5},'almetiaObjectType':3} the 5 is skipped and 3 is
            // chosen.
            int depth = almetiaObjectTypeReader.CurrentDepth + 1;
            uint? almetiaObjectType = null;
            // Stops after the first match, and the property may come after any number of other
            // properties, so a type written last is still found.
            while (almetiaObjectTypeReader.Read() && almetiaObjectType == null)
            {
                //We are in the object, check for the AlmetiaObjectType property
                if (almetiaObjectTypeReader.CurrentDepth == depth && almetiaObjectTypeReader.TokenType == JsonTokenType.PropertyName
                    && almetiaObjectTypeReader.ValueTextEquals(ObjectType))
                {
                    almetiaObjectTypeReader.Read(); //MOVE to our value
                    // A quoted value such as "12" goes through uint.Parse and a number through
                    // GetUInt32. A negative, fractional or too-large value throws from those
                    // calls, and any other token kind throws NotSupportedException.
                    almetiaObjectType = almetiaObjectTypeReader.TokenType switch
                    {
                        JsonTokenType.String => uint.Parse(almetiaObjectTypeReader.GetString()!),
                        JsonTokenType.Number => almetiaObjectTypeReader.GetUInt32(),
                        _ => throw new NotSupportedException("Unsupported almetiaObjectType")
                    };
                }
            }
            // Reached when no matching property was found at this object's own level.
            if (!almetiaObjectType.HasValue)
            {
                throw new JsonException("Missing or invalid 'almetiaObjectType' property in AlmetiaObject.");
            }

            // Each enum value listed maps to one concrete class. A number without a case throws
            // NotSupportedException, so a new object type needs a case here to be readable.
            IAlmetiaObject almetiaObject = ((AlmetiaObjectType)almetiaObjectType.Value) switch
            {
                AlmetiaObjectType.DeletedObject => JsonSerializer.Deserialize<DeletedObject>(ref reader, options)!,
                AlmetiaObjectType.Reference => JsonSerializer.Deserialize<Reference>(ref reader, options)!,
                AlmetiaObjectType.Comment => JsonSerializer.Deserialize<Comment>(ref reader, options)!,
                AlmetiaObjectType.Point => JsonSerializer.Deserialize<Point>(ref reader, options)!,
                AlmetiaObjectType.Line => JsonSerializer.Deserialize<Line>(ref reader, options)!,
                AlmetiaObjectType.PolyLine => JsonSerializer.Deserialize<PolyLine>(ref reader, options)!,
                AlmetiaObjectType.Mesh => JsonSerializer.Deserialize<Mesh>(ref reader, options)!,
                AlmetiaObjectType.Board => JsonSerializer.Deserialize<Board>(ref reader, options)!,
                AlmetiaObjectType.StaticAsset => JsonSerializer.Deserialize<StaticAsset>(ref reader, options)!,
                AlmetiaObjectType.Sheet => JsonSerializer.Deserialize<Sheet>(ref reader, options)!,
                AlmetiaObjectType.ViewAsset => JsonSerializer.Deserialize<ViewAsset>(ref reader, options)!,
                AlmetiaObjectType.SheetSet => JsonSerializer.Deserialize<SheetSet>(ref reader, options)!,
                AlmetiaObjectType.View => JsonSerializer.Deserialize<View>(ref reader, options)!,
                AlmetiaObjectType.Viewport => JsonSerializer.Deserialize<Viewport>(ref reader, options)!,
                AlmetiaObjectType.ViewAnnotationSymbol => JsonSerializer.Deserialize<ViewAnnotationSymbol>(ref reader, options)!,
                AlmetiaObjectType.AssetInstance => JsonSerializer.Deserialize<AssetInstance>(ref reader, options)!,
                AlmetiaObjectType.ThreeDModelDynamicAsset => JsonSerializer.Deserialize<ThreeDModelDynamicAsset>(ref reader, options)!,
                AlmetiaObjectType.Frame => JsonSerializer.Deserialize<Frame>(ref reader, options)!,
                AlmetiaObjectType.Transform => JsonSerializer.Deserialize<Model.Math.Transform>(ref reader, options)!,
                AlmetiaObjectType.GeneratedStaticAsset => JsonSerializer.Deserialize<GeneratedStaticAsset>(ref reader, options)!,
                AlmetiaObjectType.Sketch => JsonSerializer.Deserialize<Sketch>(ref reader, options)!,
                AlmetiaObjectType.SketchFreehand => JsonSerializer.Deserialize<SketchFreehand>(ref reader, options)!,
                AlmetiaObjectType.SketchLine => JsonSerializer.Deserialize<SketchLine>(ref reader, options)!,
                AlmetiaObjectType.SketchRectangle => JsonSerializer.Deserialize<SketchRectangle>(ref reader, options)!,
                AlmetiaObjectType.SketchPolyline => JsonSerializer.Deserialize<SketchPolyline>(ref reader, options)!,
                AlmetiaObjectType.TextObject => JsonSerializer.Deserialize<TextObject>(ref reader, options)!,
                AlmetiaObjectType.EcsObject => JsonSerializer.Deserialize<EcsObject>(ref reader, options)!,

                _ => throw new NotSupportedException($"ObjectType{almetiaObjectType} is not supported."),
            };

            return almetiaObject!;
        }

        public override void Write(Utf8JsonWriter writer, IAlmetiaObject almetiaObject, JsonSerializerOptions options)
        {
            // Passing GetType() instead of the interface makes the serializer use the concrete
            // class's own contract. Because this converter's type is the interface, it is not
            // chosen again for that call, so there is no recursion.
            JsonSerializer.Serialize(writer, almetiaObject, almetiaObject.GetType(), options);
        }
    }
}
