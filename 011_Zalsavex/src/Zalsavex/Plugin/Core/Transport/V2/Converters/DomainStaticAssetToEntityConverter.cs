/*
 * Turns a static image asset into an entity message. ToEntity returns null when the asset is
 * missing, has no Rhino object base or has no representation blob with a non-empty id; otherwise
 * it uses the asset's own ObjectId. ToImageEntity builds the entity even without a blob under a
 * caller-given id, then makes sure a raster-images Revit category is present. Both paths share
 * CreateImageEntity, which adds names, an asset marker, a membership link to the parent, an
 * optional representation, the asset's own components and an IFC annotation tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.External.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;
using ProtobufByteString = Google.Protobuf.ByteString;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>
/// Converts native static assets captured from the Rhino idea document into Zalsavex.Entity messages.
/// </summary>
public static class DomainStaticAssetToEntityConverter
{
    /// <summary>
    /// Converts a native static asset into an Entity.
    /// </summary>
    public static Entity? ToEntity(DomainStaticAsset? staticAsset, Guid modelAssetId)
    {
        // A null asset, null ExternalProperties or null RhinoObjectBase all lead to no entity.
        if (staticAsset?.ExternalProperties?.RhinoObjectBase is null)
        {
            return null;
        }

        // On this path an asset with no usable blob yields no entity.
        var blob = TryGetBlob(staticAsset);
        if (blob is null)
        {
            return null;
        }

        return CreateImageEntity(staticAsset, staticAsset.ObjectId, blob, modelAssetId);
    }

    /// <summary>
    /// Converts a native image asset into an Entity using the instance entity's compact id.
    /// </summary>
    internal static Entity ToImageEntity(DomainStaticAsset image, Guid entityId, Guid modelAssetId)
    {
        // Unlike ToEntity, a missing blob does not stop conversion here; the entity is simply
        // built without a Representation component.
        var entity = CreateImageEntity(
            image.ThrowIfNull(nameof(image)), entityId, TryGetBlob(image), modelAssetId);
        // The category is added only when no component already carries this tag, so a category
        // supplied by the asset's own components is kept and no duplicate appears.
        if (!entity.Components.Any(component => component.TypeTag == ComponentTypeTags.RevitCategoryValue))
        {
            entity.Components.Add(new Component
            {
                TypeTag = ComponentTypeTags.RevitCategoryValue,
                Value = new RevitCategoryValue
                {
                    Value = DomainRevitCategoryToZalsavexMapper.ToZalsavex(DomainRevitCategory.RasterImages),
                }.ToByteString(),
            });
        }

        return entity;
    }

    private static Entity CreateImageEntity(
        DomainStaticAsset staticAsset, Guid entityId, DomainRepresentation? blob, Guid modelAssetId)
    {
        // A null, empty or whitespace-only name becomes UIStrings.Untitled, and the same name
        // fills both DefaultName and AssignedName.
        var name = string.IsNullOrWhiteSpace(staticAsset.Name) ? UIStrings.Untitled : staticAsset.Name!;
        // A null or Guid.Empty parent falls back to the model asset, so the entity is always a
        // member of something.
        var parentObjectId = staticAsset.ParentObjectId is { } parent && parent != Guid.Empty ? parent : modelAssetId;
        var parentMemberId = parentObjectId.ToZalsavex2InstanceParentObjectId(modelAssetId);

        var components = new List<Component>
        {
            new() { TypeTag = ComponentTypeTags.DefaultName, Value = new DefaultName { Name = name }.ToByteString() },
            new() { TypeTag = ComponentTypeTags.AssignedName, Value = new AssignedName { Name = name }.ToByteString() },
            new() { TypeTag = ComponentTypeTags.Asset },
            new() { TypeTag = ComponentTypeTags.Member, Value = GrpcRelationshipFactory.CreateMember(parentMemberId).ToByteString() },
        };

        if (blob is not null)
        {
            // The blob's MIME type takes precedence over the asset's. Any value other than Jpg,
            // including null, maps to Png and "png".
            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.Representation,
                Value = new Representation
                {
                    Id = new RepresentationReference
                    {
                        RepresentationId = ProtobufByteString.CopyFrom(
                            blob.RepresentationId.ToBigEndianBytes()),
                    },
                    MimeType = ToGrpcMimeType(blob.MimeType ?? staticAsset.MimeType),
                    Extension = ToExtension(blob.MimeType ?? staticAsset.MimeType),
                }.ToByteString(),
            });
        }

        // The asset's own components go after the base set and before the IFC tag, so the tag
        // always comes last.
        staticAsset.ToComponents(components);
        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.IfcValue,
            Value = new IfcValue { Value = Ifc.Annotation }.ToByteString(),
        });

        // Ids are serialised as big-endian bytes, in the same form used for the representation id.
        return new Entity
        {
            EntityId = ProtobufByteString.CopyFrom(entityId.ToBigEndianBytes()),
            Components = { components },
        };
    }

    private static DomainRepresentation? TryGetBlob(DomainStaticAsset staticAsset)
    {
        var blobs = staticAsset.PropertyBlobRepresentations;
        if (blobs is null)
        {
            return null;
        }

        // The first blob with a non-empty id wins. For blobs [Empty, A, B] the result is A, and if
        // none qualify the result is null.
        foreach (var blob in blobs)
        {
            if (blob.RepresentationId != Guid.Empty)
            {
                return blob;
            }
        }

        return null;
    }

    private static MimeType ToGrpcMimeType(DomainMimeType? mimeType)
    {
        // Only Jpg maps to Jpeg; every other value, null included, becomes Png.
        return mimeType == DomainMimeType.Jpg ? MimeType.Jpeg : MimeType.Png;
    }

    private static string ToExtension(DomainMimeType? mimeType)
    {
        return mimeType == DomainMimeType.Jpg ? "jpg" : "png";
    }
}
