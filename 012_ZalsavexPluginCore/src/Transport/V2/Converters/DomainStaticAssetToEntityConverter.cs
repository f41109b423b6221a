/*
 * Builds image entities from static assets. The work is shared by two entry points that handle
 * missing data differently. ToEntity is for stand-alone assets: it returns null when the asset
 * lacks the Rhino object data or a usable blob representation, and it uses the asset's own
 * ObjectId. ToImageEntity serves the sheet converter: it requires a non-null asset, takes the
 * entity id from the caller, tolerates a missing blob and ensures a Sheets Revit category
 * component. Both go through CreateImageEntity. That method names the entity, parents it, attaches
 * the first valid blob as a Representation, then adds the asset's own components and an IFC
 * annotation tag.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class DomainStaticAssetToEntityConverter
{
    public static Entity? ToEntity(DomainStaticAsset? staticAsset, Guid modelAssetId)
    {
        // A null asset, null external properties or a missing RhinoObjectBase all produce no
        // entity.
        if (staticAsset?.ExternalProperties?.RhinoObjectBase is null)
            return null;

        var blob = TryGetBlob(staticAsset);
        if (blob is null)
            return null;

        var entityId = staticAsset.ObjectId;
        return CreateImageEntity(staticAsset, entityId, blob, modelAssetId);
    }

    internal static Entity ToImageEntity(
        DomainStaticAsset? image,
        Guid entityId,
        Guid modelAssetId)
    {
        image.ThrowIfNull(nameof(image));
        // Here a missing blob is allowed, and the entity is then built without a Representation
        // component.
        var entity = CreateImageEntity(image, entityId, TryGetBlob(image), modelAssetId);

        // The check runs after the asset's own components are in place, so a category already
        // supplied by ToComponents is not duplicated.
        var hasRevitCategory = System.Linq.Enumerable.Any(
            entity.Components,
            component => component.TypeTag == ComponentTypeTags.RevitCategoryValue);
        if (!hasRevitCategory)
        {
            entity.Components.Add(new Component
            {
                TypeTag = ComponentTypeTags.RevitCategoryValue,
                Value = new Zalsavex.Data.External.V1.RevitCategoryValue
                {
                    Value = DomainRevitCategoryToZalsavexMapper.ToZalsavex(DomainRevitCategory.Sheets),
                }.ToByteString(),
            });
        }

        return entity;
    }

    private static Entity CreateImageEntity(
        DomainStaticAsset staticAsset,
        Guid entityId,
        DomainRepresentation? blob,
        Guid modelAssetId)
    {
        // Unlike the sheet name, the image name is not trimmed, and a whitespace-only name becomes
        // the localized Untitled text.
        var name = string.IsNullOrWhiteSpace(staticAsset.Name) ? UIStrings.Untitled : staticAsset.Name;
        // A missing or empty parent id falls back to the model asset id. For example, a
        // ParentObjectId of Guid.Empty yields the modelAssetId before conversion.
        var parentId = staticAsset.ParentObjectId is { } parent && parent != Guid.Empty
            ? parent
            : modelAssetId;
        var instanceParentId = parentId.ToZalsavex2InstanceParentObjectId(modelAssetId);
        var components = new List<Component>
        {
            new()
            {
                TypeTag = ComponentTypeTags.DefaultName,
                Value = new Zalsavex.Data.Core.V1.DefaultName
                {
                    Name = name,
                }.ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.AssignedName,
                Value = new Zalsavex.Data.Core.V1.AssignedName
                {
                    Name = name,
                }.ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.Asset,
            },
            new()
            {
                TypeTag = ComponentTypeTags.Member,
                Value = GrpcRelationshipFactory.CreateMember(instanceParentId).ToByteString(),
            },
        };
        if (blob is not null)
        {
            // The blob's mime type takes precedence over the asset's, and the same choice drives
            // both the enum and the file extension.
            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.Representation,
                Value = new Zalsavex.Data.Core.V1.Representation
                {
                    Id = new RepresentationReference
                    {
                        RepresentationId = ByteString.CopyFrom(blob.RepresentationId.ToBigEndianBytes()),
                    },
                    MimeType = ToGrpcMimeType(blob.MimeType ?? staticAsset.MimeType),
                    Extension = ToExtension(blob.MimeType ?? staticAsset.MimeType),
                }.ToByteString(),
            });
        }

        // The asset's own components go after the built ones, and the IFC annotation tag is always
        // added last.
        staticAsset.ToComponents(components);
        components.Add(new()
        {
            TypeTag = ComponentTypeTags.IfcValue,
            Value = new Zalsavex.Data.External.V1.IfcValue
            {
                Value = Zalsavex.Data.External.V1.Ifc.Annotation,
            }.ToByteString(),
        });
        return new Entity
        {
            EntityId = ByteString.CopyFrom(entityId.ToBigEndianBytes()),
            Components = { components },
        };
    }

    /// <summary>
    /// Returns the first representation with a non-empty id. A null list, an empty list or
    /// all-empty ids give null.
    /// </summary>
    private static DomainRepresentation? TryGetBlob(DomainStaticAsset staticAsset)
    {
        var reps = staticAsset.PropertyBlobRepresentations;
        if (reps is null) return null;
        foreach (var r in reps)
        {
            if (r.RepresentationId != Guid.Empty)
                return r;
        }
        return null;
    }

    /// <summary>
    /// Only Jpg maps to JPEG; every other value, including null, becomes PNG, matching
    /// ToExtension's "jpg"/"png" choice.
    /// </summary>
    private static Zalsavex.Data.Core.V1.MimeType ToGrpcMimeType(DomainMimeType? mimeType)
        => mimeType == DomainMimeType.Jpg
            ? Zalsavex.Data.Core.V1.MimeType.ImageJpg
            : Zalsavex.Data.Core.V1.MimeType.ImagePng;

    private static string ToExtension(DomainMimeType? mimeType)
        => mimeType == DomainMimeType.Jpg ? "jpg" : "png";
}
