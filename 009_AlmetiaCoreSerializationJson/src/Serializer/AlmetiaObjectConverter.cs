/*
 * Converts JSON objects to and from the IAlmetiaObject interface. Read first looks ahead for a
 * numeric type discriminator, then hands the whole object to the serializer as the matching
 * concrete model type. The look-ahead runs on a copy of the reader, so the real reader still sits
 * on the opening brace when the concrete deserialization consumes the object through its closing
 * brace. Write serializes by runtime type. The converter is registered in the shared serializer
 * options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AlmetiaObjectType = Almetia.Core.Model.AlmetiaObjectType;
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Serializer;

/// <summary>
/// Reads polymorphic drawing objects by a numeric "almetiaObjectType" property that may appear
/// anywhere among the object's members.
/// </summary>
public class AlmetiaObjectConverter : JsonConverter<IAlmetiaObject>
{
    /// <summary>
    /// The name is matched byte for byte against the raw JSON text, so it must already be in
    /// camelCase; the naming policy is not applied to this lookup.
    /// </summary>
    public const string ObjectType = "almetiaObjectType";

    public override IAlmetiaObject Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A reader not yet positioned on any token yields null instead of an error.
        if (reader.TokenType == JsonTokenType.None)
        {
            return null;
        }

        // Anything other than an object, such as an array or a bare number, is rejected before any
        // look-ahead.
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException($"Unexpected TokenType:{reader.TokenType}");
        }

        // Extract the discriminator property to determine the type to read.
        var nestedReader = reader;
        // Utf8JsonReader is a struct, so the copy above scans ahead without moving the caller's
        // reader. Direct members sit one level below the start token. For an object at depth 0,
        // its property names are at depth 1, and a same-named property inside a nested object at
        // depth 2 is not matched.
        var depth = nestedReader.CurrentDepth + 1;
        uint? discriminator = null;
        while (nestedReader.Read() && !discriminator.HasValue)
        {
            if (nestedReader.CurrentDepth == depth && nestedReader.TokenType == JsonTokenType.PropertyName && nestedReader.ValueTextEquals(ObjectType))
            {
                // Step from the property name onto its value.
                nestedReader.Read();

                switch (nestedReader.TokenType)
                {
                    case JsonTokenType.Number:
                        discriminator = nestedReader.GetUInt32();
                        break;
                    // A quoted value such as "3" is accepted because the client options write
                    // numbers as strings; a non-numeric string makes uint.Parse throw.
                    case JsonTokenType.String:
                        discriminator = uint.Parse(nestedReader.GetString()!);
                        break;
                    // Null, boolean, object or array values for the discriminator are refused.
                    default:
                        throw new NotSupportedException("Unsupported almetiaObjectType");
                }
            }
        }

        // Reached when the scan found no discriminator at member depth.
        if (!discriminator.HasValue)
        {
            throw new JsonException($"Missing or invalid '{ObjectType}' property in AlmetiaObject.");
        }

        // Parse the object into the right type
        switch ((AlmetiaObjectType)discriminator.Value)
        {
            // The number is cast to the enum without a range check, so values that match no case
            // fall through to the throw below. Each branch deserializes from the original reader
            // to a concrete type. A concrete type does not match this IAlmetiaObject converter, so
            // default object handling runs instead of recursing here.
            case AlmetiaObjectType.Deleted:
                return JsonSerializer.Deserialize<DeletedObject>(ref reader, options);
            case AlmetiaObjectType.Reference:
                return JsonSerializer.Deserialize<Reference>(ref reader, options);
            case AlmetiaObjectType.Comment:
                return JsonSerializer.Deserialize<Comment>(ref reader, options);
            case AlmetiaObjectType.Point:
                return JsonSerializer.Deserialize<Model.Geometry.Point>(ref reader, options);
            case AlmetiaObjectType.Line:
                return JsonSerializer.Deserialize<Model.Geometry.Line>(ref reader, options);
            case AlmetiaObjectType.PolyLine:
                return JsonSerializer.Deserialize<Model.Geometry.PolyLine>(ref reader, options);
            case AlmetiaObjectType.Mesh:
                return JsonSerializer.Deserialize<Model.Geometry.Mesh>(ref reader, options);
            case AlmetiaObjectType.Board:
                return JsonSerializer.Deserialize<Board>(ref reader, options);
            case AlmetiaObjectType.StaticAsset:
                return JsonSerializer.Deserialize<Model.Assets.StaticAsset>(ref reader, options);
            case AlmetiaObjectType.Sheet:
                return JsonSerializer.Deserialize<Model.Assets.Sheet>(ref reader, options);
            case AlmetiaObjectType.ViewAsset:
                return JsonSerializer.Deserialize<Model.Assets.ViewAsset>(ref reader, options);
            case AlmetiaObjectType.SheetSet:
                return JsonSerializer.Deserialize<Model.Assets.SheetSet>(ref reader, options);
            case AlmetiaObjectType.View:
                return JsonSerializer.Deserialize<View>(ref reader, options);
            case AlmetiaObjectType.Viewport:
                return JsonSerializer.Deserialize<Viewport>(ref reader, options);
            case AlmetiaObjectType.ViewSymbol:
                return JsonSerializer.Deserialize<ViewAnnotationSymbol>(ref reader, options);
            case AlmetiaObjectType.AssetInstance:
                return JsonSerializer.Deserialize<Model.Assets.AssetInstance>(ref reader, options);
            case AlmetiaObjectType.ThreeDModelDynamicAsset:
                return JsonSerializer.Deserialize<Model.Assets.ThreeDModelDynamicAsset>(ref reader, options);
            case AlmetiaObjectType.Frame:
                return JsonSerializer.Deserialize<Frame>(ref reader, options);
            case AlmetiaObjectType.Transform:
                return JsonSerializer.Deserialize<Model.Math.Transform>(ref reader, options);
            case AlmetiaObjectType.GeneratedStaticAsset:
                return JsonSerializer.Deserialize<Model.Assets.GeneratedStaticAsset>(ref reader, options);
            case AlmetiaObjectType.Sketch:
                return JsonSerializer.Deserialize<Model.Assets.Sketch>(ref reader, options);
            case AlmetiaObjectType.SketchFreehand:
                return JsonSerializer.Deserialize<SketchFreehand>(ref reader, options);
            case AlmetiaObjectType.SketchLine:
                return JsonSerializer.Deserialize<SketchLine>(ref reader, options);
            case AlmetiaObjectType.SketchRectangle:
                return JsonSerializer.Deserialize<SketchRectangle>(ref reader, options);
            case AlmetiaObjectType.SketchPolyline:
                return JsonSerializer.Deserialize<SketchPolyline>(ref reader, options);
            case AlmetiaObjectType.SketchText:
                return JsonSerializer.Deserialize<TextObject>(ref reader, options);
            case AlmetiaObjectType.EcsObject:
                return JsonSerializer.Deserialize<EcsObject>(ref reader, options);
        }
        // The message shows the raw number; for example, 999 gives "ObjectType999 is not
        // supported."
        throw new NotSupportedException($"ObjectType{discriminator} is not supported.");
    }

    /// <summary>
    /// Because the runtime type is a concrete class rather than IAlmetiaObject, this converter is
    /// not chosen again for the nested call.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, IAlmetiaObject almetiaObject, JsonSerializerOptions options)
    {
        // Writing uses the runtime type so all of the subtype's members are emitted, including its
        // almetiaObjectType property that Read depends on.
        JsonSerializer.Serialize(writer, almetiaObject, almetiaObject.GetType(), options);
    }
}
