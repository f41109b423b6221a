using System;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using V1 = Zalsavex.Api.V1;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
   /// <summary>
   /// Converts V2 wire Entity values from gRPC responses into domain types.
   /// </summary>
   internal static class EntityToDomainConverter
   {
      /// <summary>
      /// The result is always built with IsModel true, so unit settings and true north are kept. A
      /// sentinel MemberOfId becomes parentModelId, which is null for a top-level document, and an
      /// empty MemberOfId gives no parent.
      /// </summary>
      public static DomainThreeDModelDynamicAsset ToDomainDocument(Entity entity, ParsedComponents components, Guid modelId, Guid? parentModelId)
      {
         var objectId = ResolveObjectId(entity, modelId);
         var parentObjectId = ResolveParentObjectId(components.MemberOfId, parentModelId);
         var externalProperties = components.ExternalProperties;

         var tag = parentModelId != null ? "SubDocument" : "Document";
         return CreateThreeDAsset(objectId, parentObjectId, components, externalProperties, tag, isModel: true);
      }

      public static DomainObject ToDomain(Entity entity, ParsedComponents components, Guid parentModelId)
      {
         entity.ThrowIfNull(nameof(entity));

         // An empty parent model ID is rejected because it replaces sentinel object IDs and
         // sentinel parent IDs, and it is the fallback parent for spaces.
         if (parentModelId == Guid.Empty)
            throw new InvalidOperationException("Unspecified parent model ID.");

         var objectId = ResolveObjectId(entity, parentModelId);
         var externalProperties = components.ExternalProperties;
         var parentObjectId = ResolveParentObjectId(components.MemberOfId, parentModelId);

         // The checks run top to bottom and the first one that holds decides the type. For
         // example, an entity that carries both a sheet and an instance becomes a sheet, and one
         // with both a mesh and a level becomes a mesh.
         if (components.HasSheet)
            return CreateSheet(objectId, parentObjectId, components, externalProperties);
         if (components.Instance != null)
         {
            // Space and hosted-opening instances must be checked before the generic instance fallthrough,
            // otherwise they would become plain DomainAssetInstance.
            if (IsSpace(components.Instance))
               return CreateSpace(objectId, parentObjectId, components, externalProperties, parentModelId);

            if (IsOpening(components))
               return CreateHostedOpening(objectId, parentObjectId, components, externalProperties);

            return CreateAssetInstance(objectId, parentObjectId, components, externalProperties);
         }
         // A common top-level asset becomes a model asset with no parent ID, even when MemberOfId
         // is set.
         if (externalProperties?.CommonTopLevelAsset != null)
            return CreateModelAsset(objectId, components, externalProperties);
         if (externalProperties?.RevitSymbolMetadata != null)
            return CreateSymbolAsset(objectId, parentObjectId, components, externalProperties);
         // A static asset needs both a representation and Rhino external properties. A
         // representation without Rhino properties falls through to the checks below.
         if (components.Representation != null && externalProperties?.RhinoObjectBase != null)
            return CreateStaticAsset(objectId, parentObjectId, components, externalProperties);
         if (components.IsAsset)
            return CreateNestedAsset(objectId, parentObjectId, components, externalProperties);
         if (components.HasMesh)
            return CreateMesh(objectId, parentObjectId, components, externalProperties);
         if (components.HasProjectedGeometry)
            return CreatePolyline(objectId, parentObjectId, components, externalProperties);
         if (components.HasCurve2 || components.HasGeometry2d)
            return CreateCurve(objectId, parentObjectId, components, externalProperties);
         if (components.HasLevel)
            return CreateLevel(objectId, parentObjectId, components, externalProperties);
         // Fallback for entities that match no check above: a generic object with only the shared
         // fields and a transform.
         return CreateDomainObject(objectId, parentObjectId, components, externalProperties);
      }

      /// <summary>
      /// Without a root entity, empty components are used and the object ID is the model ID itself.
      /// With a root entity, the entity's own ID is used, and a sentinel ID maps back to the model
      /// ID. The result has no parent and takes the model's changeset version.
      /// </summary>
      public static DomainThreeDModelDynamicAsset ToDomainDynamicAsset(V1.Model model, Entity modelRootEntity = null)
      {
         var modelAssetId = GuidSerializationHelper.FromBigEndianBytes(model.ModelId);

         var parsed = modelRootEntity != null ? ComponentsParser.Parse(modelRootEntity) : new ParsedComponents();

         var objectId = modelRootEntity != null ? ResolveObjectId(modelRootEntity, modelAssetId) : modelAssetId;

         var dsa = CreateThreeDAsset(objectId, null, parsed, parsed.ExternalProperties, "Document", true);
         dsa.ChangesetVersion = model.ChangesetVersion;
         
         return dsa;
      }

      /// <summary>
      /// An instance counts as a space when the entity it references has the standard library room
      /// ID. IsOpening checks the separate source-asset component instead.
      /// </summary>
      internal static bool IsSpace(Instance instance)
      {
         var sourceAssetId = ComponentsParser.ParseGuid(instance.Entity?.EntityId);
         return sourceAssetId == Zalsavex.Plugin.Core.Services.StandardLibrary.StandardLibraryAssets.RoomId;
      }

      internal static bool IsOpening(ParsedComponents components)
      {
         var sourceAssetId = ComponentsParser.ParseGuid(components.SourceAsset?.Entity?.EntityId);
         return sourceAssetId == Zalsavex.Plugin.Core.Services.StandardLibrary.StandardLibraryAssets.OpeningSimpleId;
      }

      /// <summary>
      /// The instance is cross-model when it carries a non-empty model ID. In that case the
      /// reference is that model's ID and the version is its model version. Otherwise the reference
      /// is the referenced entity's ID, with the version fixed at 1.
      /// </summary>
      private static DomainAssetInstance CreateAssetInstance(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         var instance = parsed.Instance;
         var isCrossModel = instance.Model?.ModelId is { IsEmpty: false };
         var referenceAssetId = isCrossModel
            ? GuidSerializationHelper.FromBigEndianBytes(instance.Model.ModelId)
            : ComponentsParser.ParseGuid(instance.Entity?.EntityId);

         return new DomainAssetInstance
         {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            ReferenceAssetId = referenceAssetId,
            IsCrossModel = isCrossModel,
            Version = isCrossModel ? instance.Model.ModelVersion : 1,
            Properties = parsed.Properties,
            TransformationMatrix = ToTransformationMatrix(parsed.Isometry),
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden
         };
      }

      /// <summary>
      /// The parsed name fills both Name and SheetName. No properties or transform are copied.
      /// </summary>
      private static DomainSheet CreateSheet(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         return new DomainSheet
         {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            SheetName = parsed.Name,
            ExternalProperties = externalProperties
         };
      }

      /// <summary>
      /// Built directly rather than through CreateThreeDAsset, so it has no parent ID, a null
      /// source system and the "Document" tag, while unit settings and true north are still kept.
      /// </summary>
      private static DomainThreeDModelDynamicAsset CreateModelAsset(Guid objectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         return new DomainThreeDModelDynamicAsset
         {
            ObjectId = objectId,
            Name = parsed.Name,
            IsModel = true,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            SourceProperties = Conversions.SourcePropertiesProvider.CreateSourcePropertiesDomain(null, null, "Document"),
            IsHidden = parsed.IsHidden,
            ModelUnitSettings = parsed.ModelUnitSettings,
            AngleToTrueNorth = parsed.AngleToTrueNorth
         };
      }

      /// <summary>
      /// Same as CreateNestedAsset: a "SubAsset" asset with IsModel false, so unit settings and
      /// true north are dropped.
      /// </summary>
      private static DomainThreeDModelDynamicAsset CreateSymbolAsset(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         return CreateThreeDAsset(objectId, parentObjectId, parsed, externalProperties, "SubAsset");
      }

      private static DomainThreeDModelDynamicAsset CreateNestedAsset(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         return CreateThreeDAsset(objectId, parentObjectId, parsed, externalProperties, "SubAsset");
      }

      /// <summary>
      /// An empty representation ID leaves PropertyBlobRepresentations null instead of a one-item
      /// list. The MIME type is shared between the asset and its representation.
      /// </summary>
      private static DomainStaticAsset CreateStaticAsset(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         var representation = parsed.Representation;
         var mimeType = ToDomainMimeType(representation?.MimeType);
         var representationId = ComponentsParser.ParseGuid(representation?.Id?.RepresentationId);

         return new DomainStaticAsset
         {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            MimeType = mimeType,
            PropertyBlobRepresentations = representationId != Guid.Empty ? new[] { new DomainRepresentation { RepresentationId = representationId, MimeType = mimeType } } : null,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            SourceProperties = Conversions.SourcePropertiesProvider.CreateSourcePropertiesDomain(null, "Rhino", "Image"),
            IsHidden = parsed.IsHidden
         };
      }

      private static DomainMimeType ToDomainMimeType(MimeType? mimeType)
      {
         // Only PNG maps to Png; every other value, including null, maps to Obj.
         return mimeType == MimeType.ImagePng ? DomainMimeType.Png : DomainMimeType.Obj;
      }

      /// <summary>
      /// The source system comes from the external properties, and unit settings and true north
      /// survive only when isModel is true.
      /// </summary>
      private static DomainThreeDModelDynamicAsset CreateThreeDAsset(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties, string sourceTag, bool isModel = false)
      {
         return new DomainThreeDModelDynamicAsset
         {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            IsModel = isModel,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            SourceProperties = Conversions.SourcePropertiesProvider.CreateSourcePropertiesDomain(null, ResolveSourceSystem(externalProperties), sourceTag),
            IsHidden = parsed.IsHidden,
            ModelUnitSettings = isModel ? parsed.ModelUnitSettings : null,
            AngleToTrueNorth = isModel ? parsed.AngleToTrueNorth : null
         };
      }

      private static DomainMesh CreateMesh(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         return new DomainMesh
         {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            TransformationMatrix = ToTransformationMatrix(parsed.Isometry),
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden
         };
      }

      /// <summary>
      /// Unlike meshes, polylines carry no transformation matrix; the same holds for curves, hosted
      /// openings and levels.
      /// </summary>
      private static DomainPolyline CreatePolyline(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         return new DomainPolyline
         {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden
         };
      }

      private static DomainCurve CreateCurve(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         return new DomainCurve
         {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden
         };
      }

      /// <summary>
      /// Only spaces get a parent fallback. The other Create methods keep a null parent when
      /// MemberOfId is empty.
      /// </summary>
      private static Zalsavex.Plugin.Core.Domain.Data.Spatial.DomainSpace CreateSpace(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties, Guid parentModelId)
      {
         // Fall back to the parent model ID when no parent object ID is set.
         if (parentObjectId is not { } resolved || resolved == Guid.Empty)
            parentObjectId = parentModelId;

         return new Zalsavex.Plugin.Core.Domain.Data.Spatial.DomainSpace
         {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            TransformationMatrix = ToTransformationMatrix(parsed.Isometry),
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden
         };
      }

      private static DomainHostedOpening CreateHostedOpening(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         return new DomainHostedOpening
         {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden
         };
      }

      /// <summary>
      /// A missing relative elevation becomes 0 m. The extent values are copied unchanged.
      /// </summary>
      private static DomainLevel CreateLevel(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         return new DomainLevel
         {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden,
            ElevationMeters = parsed.RelativeElevationMeters ?? 0,
            ExtentWidthMeters = parsed.LevelExtentWidthMeters,
            ExtentDepthMeters = parsed.LevelExtentDepthMeters,
            ExtentCenterXMeters = parsed.LevelExtentCenterXMeters,
            ExtentCenterYMeters = parsed.LevelExtentCenterYMeters
         };
      }

      private static DomainObject CreateDomainObject(Guid objectId, Guid? parentObjectId, ParsedComponents parsed, DomainExternalProperties externalProperties)
      {
         return new DomainObject
         {
            ObjectId = objectId,
            ParentObjectId = parentObjectId,
            Name = parsed.Name,
            Properties = parsed.Properties,
            TransformationMatrix = ToTransformationMatrix(parsed.Isometry),
            ExternalProperties = externalProperties,
            IsHidden = parsed.IsHidden
         };
      }

      /// <summary>
      /// A missing or empty entity ID gives Guid.Empty instead of an error. A sentinel ID becomes
      /// the model asset ID, and any other ID is kept as decoded.
      /// </summary>
      private static Guid ResolveObjectId(Entity entity, Guid modelAssetId)
      {
         if (entity.EntityId is null || entity.EntityId.IsEmpty)
            return Guid.Empty;

         var objectId = GuidSerializationHelper.FromBigEndianBytes(entity.EntityId);

         // Map the model root sentinel to the model asset ID.
         return objectId == PersistenceModelIdHelper.SentinelEntityId ? modelAssetId : objectId;
      }

      private static Guid? ResolveParentObjectId(Guid wireParentId, Guid? modelAssetId)
      {
         if (wireParentId == Guid.Empty)
            return null;

         if (wireParentId == PersistenceModelIdHelper.SentinelEntityId)
            return modelAssetId;

         return wireParentId;
      }

      /// <summary>
      /// Picks the source system string from which external-property set the entity carries.
      /// </summary>
      private static string ResolveSourceSystem(DomainExternalProperties externalProperties)
      {
         // Revit wins when both Revit and Rhino properties are present. With neither present, the
         // source system is null.
         if (externalProperties?.RevitObjectBase != null) return "Revit";
         if (externalProperties?.RhinoObjectBase != null) return "Rhino";
         return null;
      }

      /// <summary>
      /// Builds a row-major 4x4 matrix with translation in the last row; an isometry with neither a
      /// translation nor a rotation means no matrix at all.
      /// </summary>
      private static double[] ToTransformationMatrix(Isometry isometry)
      {
         // A null isometry also returns null here. A translation with no rotation gives an
         // identity rotation block.
         if (isometry?.Translation is null && isometry?.Rotation is null)
            return null;

         // Each missing translation value counts as 0, so a rotation-only isometry sits at the
         // origin.
         var tx = isometry.Translation?.X ?? 0d;
         var ty = isometry.Translation?.Y ?? 0d;
         var tz = isometry.Translation?.Z ?? 0d;

         // Identity rotation by default.
         double r00 = 1, r01 = 0, r02 = 0;
         double r10 = 0, r11 = 1, r12 = 0;
         double r20 = 0, r21 = 0, r22 = 1;

         // The rotation is a rotation vector: its length is the angle in radians and its direction
         // the axis. Example: (0, 0, π/2) turns 90° about Z, giving r00 = 0, r01 = 1, r10 = -1,
         // r11 = 0.
         if (isometry.Rotation is { } rotation)
         {
            var (rx, ry, rz) = (rotation.X, rotation.Y, rotation.Z);
            var angle = Math.Sqrt(rx * rx + ry * ry + rz * rz);

            // Rotation vectors of near-zero length keep the identity, which avoids dividing by an
            // angle close to zero.
            if (angle > 1e-9)
            {
               var ax = rx / angle;
               var ay = ry / angle;
               var az = rz / angle;
               var c = Math.Cos(angle);
               var s = Math.Sin(angle);
               var oneMinusC = 1 - c;

               // Rodrigues' formula for the rotation matrix about a unit axis by the given angle,
               // transposed for row vectors, as the translation sits in the last row.
               r00 = c + ax * ax * oneMinusC;
               r01 = ax * ay * oneMinusC + az * s;
               r02 = ax * az * oneMinusC - ay * s;

               r10 = ay * ax * oneMinusC - az * s;
               r11 = c + ay * ay * oneMinusC;
               r12 = ay * az * oneMinusC + ax * s;

               r20 = az * ax * oneMinusC + ay * s;
               r21 = az * ay * oneMinusC - ax * s;
               r22 = c + az * az * oneMinusC;
            }
         }

         // The translation fills elements 12 to 14. For example, translation (5, 0, 2) with no
         // rotation gives [1,0,0,0, 0,1,0,0, 0,0,1,0, 5,0,2,1].
         return new[]
         {
            r00, r01, r02, 0,
            r10, r11, r12, 0,
            r20, r21, r22, 0,
            tx,  ty,  tz,  1
         };
      }
   }
}
