using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Utilities;
using System;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>
/// Converts an <see cref="Entity"/> protobuf message into the corresponding domain representation.
/// </summary>
internal static class EntityToDomainConverter
{
    /// <summary>
    /// Creates the top-level document asset for a model by reading metadata from its root entity.
    /// </summary>
    public static DomainThreeDModelDynamicAsset ToDomainDocument(
        Entity entity,
        ParsedComponents components,
        Guid modelId,
        Guid? parentModelId)
    {
        // A sentinel entity id resolves to modelId itself, so the document asset takes the model's
        // identity.
        var objectId = ResolveObjectId(entity, modelId);
        var parentObjectId = ResolveParentObjectId(components.MemberOfId, parentModelId);
        // A parent model id means this model is nested in another one, so the asset is tagged
        // SubDocument instead of Document.
        var tag = parentModelId.HasValue ? "SubDocument" : "Document";
        // isModel: true makes CreateThreeDAsset copy the unit settings and true-north angle, which
        // it leaves null for non-model assets.
        return CreateThreeDAsset(objectId, parentObjectId, components, components.ExternalProperties, tag, isModel: true);
    }

    /// <summary>
    /// Converts an <see cref="Entity"/> into the appropriate domain object based on its parsed components.
    /// </summary>
    public static DomainObject ToDomain(Entity entity, ParsedComponents components, Guid parentModelId)
    {
        ValidationExtensions.ThrowIfNull(entity, nameof(entity));

        // Sentinel ids and room parents are resolved to parentModelId, so an empty value would
        // give those objects Guid.Empty as their identity or parent.
        if (parentModelId == Guid.Empty)
            throw new InvalidOperationException("Unspecified parent model ID.");

        var objectId = ResolveObjectId(entity, parentModelId);
        var externalProperties = components.ExternalProperties;
        var parentObjectId = ResolveParentObjectId(components.MemberOfId, parentModelId);

        // The order of these tests decides the type when several components are present. For
        // example, an entity with both a sheet and an instance becomes a sheet, and one with an
        // instance and a mesh becomes an instance.
        if (components.HasSheet)
            return CreateSheet(objectId, parentObjectId, components, externalProperties);

        if (components.Instance != null)
        {
            // Rooms and openings are recognised by the standard-library asset they point to, not
            // by a component of their own. IsSpace reads the instance's entity, while IsOpening
            // reads the source asset's entity.
            if (IsSpace(components.Instance))
                return CreateSpace(objectId, parentObjectId, components, externalProperties, parentModelId);

            if (IsOpening(components))
                return CreateHostedOpening(objectId, parentObjectId, components, externalProperties);

            return CreateAssetInstance(objectId, parentObjectId, components, externalProperties);
        }

        // Only this branch ignores parentObjectId, so the resulting asset never has a parent.
        if (externalProperties?.CommonTopLevelAsset != null)
            return CreateModelAsset(objectId, components, externalProperties);

        if (externalProperties?.RevitSymbolMetadata != null)
            return CreateSymbolAsset(objectId, parentObjectId, components, externalProperties);

        // A representation alone is not enough. Without Rhino object metadata, the entity falls
        // through to the later tests.
        if (components.Representation != null && externalProperties?.RhinoObjectBase != null)
            return CreateStaticAsset(objectId, parentObjectId, components, externalProperties);

        if (components.IsAsset)
            return CreateNestedAsset(objectId, parentObjectId, components, externalProperties);

        if (components.HasMesh)
            return CreateMesh(objectId, parentObjectId, components, externalProperties);

        if (components.HasProjectedGeometry)
            return CreatePolyline(objectId, parentObjectId, components, externalProperties);

        // Either kind of 2D geometry yields the same DomainCurve.
        if (components.HasCurve2 || components.HasGeometry2d)
            return CreateCurve(objectId, parentObjectId, components, externalProperties);

        if (components.HasLevel)
            return CreateLevel(objectId, parentObjectId, components, externalProperties);

        // The fallback when no component matched keeps only the name, properties, transform and
        // external metadata.
        return CreateDomainObject(objectId, parentObjectId, components, externalProperties);
    }

    /// <summary>
    /// Creates a <see cref="DomainThreeDModelDynamicAsset"/> from a <see cref="Model"/>
    /// request and its corresponding root <see cref="Entity"/> payload.
    /// </summary>
    public static DomainThreeDModelDynamicAsset ToDomainDynamicAsset(Model model, Entity? modelRootEntity = null)
    {
        // The model id arrives as big-endian GUID bytes, the same encoding used for entity ids.
        var modelAssetId = GuidSerializationHelper.FromBigEndianBytes(model.ModelId);
        // Without a root entity, empty components are used, so the asset is built from the model
        // id and changeset version alone.
        var components = modelRootEntity != null
            ? ComponentsParser.Parse(modelRootEntity)
            : new ParsedComponents();
        // A root entity whose id is the sentinel maps back to the model id. A root entity with an
        // empty id yields Guid.Empty, not the model id.
        var objectId = modelRootEntity != null
            ? ResolveObjectId(modelRootEntity, modelAssetId)
            : modelAssetId;

        var asset = CreateThreeDAsset(
            objectId,
            parentObjectId: null,
            components,
            components.ExternalProperties,
            sourceTag: "Document",
            isModel: true);
        // CreateThreeDAsset takes no version, so the changeset version is applied afterwards.
        asset.ChangesetVersion = model.ChangesetVersion;
        return asset;
    }

    internal static bool IsSpace(Instance instance)
    {
        // An instance counts as a room only when the entity it references has exactly the standard
        // library's room id.
        return ComponentsParser.ParseGuid(instance.Entity?.EntityId) == StandardLibraryAssets.RoomId;
    }

    internal static bool IsOpening(ParsedComponents components)
    {
        // Unlike IsSpace, this looks at the source asset's entity, not at the instance's.
        return ComponentsParser.ParseGuid(components.SourceAsset?.Entity?.EntityId) == StandardLibraryAssets.OpeningSimpleId;
    }

    private static DomainAssetInstance CreateAssetInstance(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        var inst = parsed.Instance!;
        // A non-empty model id marks a reference into another model. Then ReferenceAssetId is that
        // model's id and Version is its model version. Otherwise ReferenceAssetId is the
        // referenced entity id and Version is fixed at 1.
        var hasCrossModelRef = inst.Model?.ModelId != null && !inst.Model.ModelId.IsEmpty;
        var referencedAssetId = hasCrossModelRef
            ? GuidSerializationHelper.FromBigEndianBytes(inst.Model!.ModelId)
            : ComponentsParser.ParseGuid(inst.Entity?.EntityId);

        return new DomainAssetInstance
        {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            ReferenceAssetId = referencedAssetId,
            IsCrossModel = hasCrossModelRef,
            Version = hasCrossModelRef ? inst.Model!.ModelVersion : 1,
            Properties = parsed.Properties,
            TransformationMatrix = ToTransformationMatrix(parsed.Isometry),
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden,
        };
    }

    private static DomainSheet CreateSheet(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        // The sheet's name is stored twice, as Name and as SheetName. Properties and visibility
        // are not carried over.
        return new DomainSheet
        {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            SheetName = parsed.Name,
            ExternalProperties = externalProperties,
        };
    }

    /// <summary>
    /// Always produces IsModel = true with a Document tag and no source system.
    /// FlatSceneBuilder.AddEntity throws on any such result, so a top-level asset entity can only
    /// come through this path in other callers.
    /// </summary>
    private static DomainThreeDModelDynamicAsset CreateModelAsset(
        Guid objectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        var asset = new DomainThreeDModelDynamicAsset
        {
            ObjectId = objectId,
            Name = parsed.Name,
            IsModel = true,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(tags: ["Document"]),
            IsHidden = parsed.IsHidden,
            ModelUnitSettings = parsed.ModelUnitSettings,
            AngleToTrueNorth = parsed.AngleToTrueNorth,
        };
        return asset;
    }

    private static DomainThreeDModelDynamicAsset CreateSymbolAsset(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        return CreateThreeDAsset(objectId, parentObjectId, parsed, externalProperties, sourceTag: "SubAsset");
    }

    private static DomainThreeDModelDynamicAsset CreateNestedAsset(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        return CreateThreeDAsset(objectId, parentObjectId, parsed, externalProperties, sourceTag: "SubAsset");
    }

    private static DomainStaticAsset CreateStaticAsset(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        var mimeType = ToDomainMimeType(parsed.Representation?.MimeType);
        var representationId = ComponentsParser.ParseGuid(parsed.Representation?.Id?.RepresentationId);
        // An unparseable or missing representation id leaves PropertyBlobRepresentations null
        // rather than an empty array. Otherwise it holds exactly one entry.
        var propertyBlobRepresentations = representationId == Guid.Empty
            ? null
            : new[]
            {
                new DomainRepresentation
                {
                    RepresentationId = representationId,
                    MimeType = mimeType,
                },
            };

        return new DomainStaticAsset
        {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            MimeType = mimeType,
            PropertyBlobRepresentations = propertyBlobRepresentations,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(systemType: "Rhino", tags: ["Image"]),
            IsHidden = parsed.IsHidden,
        };
    }

    private static DomainMimeType ToDomainMimeType(Zalsavex.Data.Core.V1.MimeType? mimeType)
    {
        // Only Jpeg maps to Jpg. Every other value, including null, becomes Png.
        return mimeType == Zalsavex.Data.Core.V1.MimeType.Jpeg
            ? DomainMimeType.Jpg
            : DomainMimeType.Png;
    }

    private static DomainThreeDModelDynamicAsset CreateThreeDAsset(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties,
        string sourceTag,
        bool isModel = false)
    {
        // The system type comes from whichever external metadata is present, and stays null when
        // there is none.
        var systemType = ResolveSourceSystem(externalProperties);
        var asset = new DomainThreeDModelDynamicAsset
        {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            IsModel = isModel,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(systemType: systemType, tags: [sourceTag]),
            IsHidden = parsed.IsHidden,
            ModelUnitSettings = isModel ? parsed.ModelUnitSettings : null,
            AngleToTrueNorth = isModel ? parsed.AngleToTrueNorth : null,
        };
        return asset;
    }

    private static DomainMesh CreateMesh(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        return new DomainMesh
        {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            TransformationMatrix = ToTransformationMatrix(parsed.Isometry),
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden,
        };
    }

    private static DomainPolyline CreatePolyline(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        return new DomainPolyline
        {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden,
        };
    }

    private static DomainCurve CreateCurve(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        return new DomainCurve
        {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden,
        };
    }

    private static DomainSpace CreateSpace(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties,
        Guid parentModelId)
    {
        // A room with no parent, or with an empty parent, is attached to the model, so it never
        // ends up parentless. No other factory applies this fallback.
        if (parentObjectId == null || parentObjectId == Guid.Empty)
            parentObjectId = parentModelId;

        return new DomainSpace
        {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            TransformationMatrix = ToTransformationMatrix(parsed.Isometry),
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden,
        };
    }

    private static DomainHostedOpening CreateHostedOpening(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        return new DomainHostedOpening
        {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden,
        };
    }

    private static DomainLevel CreateLevel(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        return new DomainLevel
        {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden,
            ElevationMeters = parsed.RelativeElevationMeters ?? 0.0,
            ExtentWidthMeters = parsed.LevelExtentWidthMeters,
            ExtentDepthMeters = parsed.LevelExtentDepthMeters,
            ExtentCenterXMeters = parsed.LevelExtentCenterXMeters,
            ExtentCenterYMeters = parsed.LevelExtentCenterYMeters,
        };
    }

    private static DomainObject CreateDomainObject(
        Guid objectId,
        Guid? parentObjectId,
        ParsedComponents parsed,
        DomainExternalProperties? externalProperties)
    {
        return new DomainObject
        {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            TransformationMatrix = ToTransformationMatrix(parsed.Isometry),
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden,
        };
    }

    /// <summary>
    /// Resolves the effective object id for an entity: a size-0 wire ID becomes <see cref="Guid.Empty"/>,
    /// and the sentinel is replaced with the model asset's own ID.
    /// </summary>
    private static Guid ResolveObjectId(Entity entity, Guid modelAssetId)
    {
        // An absent or zero-length id yields Guid.Empty rather than the model id. Only the
        // explicit sentinel is mapped to the model.
        if (entity.EntityId == null || entity.EntityId.IsEmpty)
            return Guid.Empty;

        var guid = GuidSerializationHelper.FromBigEndianBytes(entity.EntityId);
        if (guid == PersistenceModelIdHelper.SentinelEntityId)
            return modelAssetId;

        return guid;
    }

    /// <summary>
    /// Resolves a wire MemberOf value to its output-graph identity: size-0 (Guid.Empty)
    /// yields no parent, the sentinel becomes the model asset id,
    /// and any other explicit id passes through.
    /// </summary>
    private static Guid? ResolveParentObjectId(Guid wireParentId, Guid? modelAssetId)
    {
        if (wireParentId == Guid.Empty)
            return null;
        if (wireParentId == PersistenceModelIdHelper.SentinelEntityId)
            return modelAssetId;
        return wireParentId;
    }

    private static string? ResolveSourceSystem(DomainExternalProperties? externalProperties)
    {
        // Revit is checked first, so an object that carries both Revit and Rhino metadata is
        // reported as Revit.
        if (externalProperties?.RevitObjectBase != null)
            return "Revit";
        if (externalProperties?.RhinoObjectBase != null)
            return "Rhino";
        return null;
    }

    private static double[]? ToTransformationMatrix(Isometry? isometry)
    {
        // Without a translation no matrix is produced at all, even if a rotation is present.
        if (isometry?.Translation == null)
            return null;

        var tx = isometry.Translation.X;
        var ty = isometry.Translation.Y;
        var tz = isometry.Translation.Z;

        double m00, m01, m02, m10, m11, m12, m20, m21, m22;

        if (isometry.Rotation != null)
        {
            var rx = isometry.Rotation.X;
            var ry = isometry.Rotation.Y;
            var rz = isometry.Rotation.Z;
            // The rotation is an axis-angle vector: its length is the angle in radians, and its
            // direction is the axis.
            var angle = Math.Sqrt(rx * rx + ry * ry + rz * rz);

            // A near-zero length would make the axis division unstable, so such a rotation is
            // treated as identity.
            if (angle > 1e-9)
            {
                var ax = rx / angle;
                var ay = ry / angle;
                var az = rz / angle;
                var cos = Math.Cos(angle);
                var sin = Math.Sin(angle);
                var t = 1.0 - cos;

                // Rodrigues' rotation formula, transposed for row vectors. For a 90° turn about Z
                // this gives m01 = 1 and m10 = -1.
                m00 = cos + ax * ax * t;
                // Example: with axis (0,0,1) and angle π/2, cos = 0 and sin = 1, so m01 = az·sin =
                // 1 and m10 = −az·sin = −1.
                m01 = ax * ay * t + az * sin;
                m02 = ax * az * t - ay * sin;
                m10 = ay * ax * t - az * sin;
                m11 = cos + ay * ay * t;
                m12 = ay * az * t + ax * sin;
                m20 = az * ax * t + ay * sin;
                m21 = az * ay * t - ax * sin;
                m22 = cos + az * az * t;
            }
            else
            {
                m00 = 1.0; m01 = 0.0; m02 = 0.0;
                m10 = 0.0; m11 = 1.0; m12 = 0.0;
                m20 = 0.0; m21 = 0.0; m22 = 1.0;
            }
        }
        else
        {
            m00 = 1.0; m01 = 0.0; m02 = 0.0;
            m10 = 0.0; m11 = 1.0; m12 = 0.0;
            m20 = 0.0; m21 = 0.0; m22 = 1.0;
        }

        // The rows are the rotated basis vectors, and the last row is the translation. For
        // example, no rotation with translation (1,2,3) gives the identity with a last row of 1,
        // 2, 3, 1.
        return
        [
            m00, m01, m02, 0.0,
            m10, m11, m12, 0.0,
            m20, m21, m22, 0.0,
            tx,  ty,  tz,  1.0,
        ];
    }
}
