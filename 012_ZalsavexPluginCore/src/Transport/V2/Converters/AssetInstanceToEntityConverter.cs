/*
 * Turns a domain asset instance into an API Entity. Its components describe an instance
 * relationship, an isometry and names, and optionally parent membership, foreign properties and 2D
 * placement. CreateInstanceRelationship asks TryGetLinkedModelId whether the referenced asset is
 * another model. If it is, the link is cross-model and carries the instance's Version; otherwise
 * it points at ReferenceAssetId within the same model. The optional modelAssets list is scanned
 * only when the instance is not already flagged as cross-model.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Google.Protobuf;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class AssetInstanceToEntityConverter
{
    public static Entity ToEntity(
        DomainAssetInstance assetInstance,
        Guid modelAssetId,
        IEnumerable<DomainThreeDModelDynamicAsset> modelAssets = null,
        bool includeProperties = false)
    {
        if (assetInstance == null)
        {
            return null;
        }

        // An instance without an ObjectId gets a fresh random Guid, so converting the same such
        // instance twice gives two different entity ids.
        var assetInstanceId = assetInstance.ObjectId == Guid.Empty ? Guid.NewGuid() : assetInstance.ObjectId;

        var assetInstanceIdBytes = GuidSerializationHelper.ToBigEndianBytes(assetInstanceId);
        var entityId = ByteString.CopyFrom(assetInstanceIdBytes);

        var assetInstanceRel = CreateInstanceRelationship(assetInstance, modelAssetId, modelAssets);

        var assetInstanceTransform = GrpcComponentFactory.CreateIsometry(assetInstance.TransformationMatrix);

        // Start with required components
        var components = new List<Zalsavex.Api.V1.Component>
        {
            new() { TypeTag = ComponentTypeTags.Instance, Value = assetInstanceRel.ToByteString() },
            new() { TypeTag = ComponentTypeTags.Isometry, Value = assetInstanceTransform.ToByteString() },
            new() { TypeTag = ComponentTypeTags.DefaultName, Value = new DefaultName { Name = assetInstance.Name ?? string.Empty }.ToByteString() },
            new() { TypeTag = ComponentTypeTags.AssignedName, Value = new AssignedName { Name = assetInstance.Name ?? string.Empty }.ToByteString() },
        };

        // Member is added only for a parent that is both non-null and non-empty; both checks are
        // needed because Guid.Empty is a valid non-null value.
        if (assetInstance.ParentObjectId != null)
        {
            if (assetInstance.ParentObjectId.Value != Guid.Empty)
            {
                var parentRefId = PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(assetInstance.ParentObjectId.Value,  modelAssetId);
                var parentMeshRel = GrpcRelationshipFactory.CreateMember(parentRefId);
                components.Add(new Zalsavex.Api.V1.Component { TypeTag = ComponentTypeTags.Member, Value = parentMeshRel.ToByteString() });
            }
        }

        // Add foreign properties only if requested
        if (includeProperties && assetInstance.Properties != null)
        {
            // Besides the caller's flag, Properties must be non-null; otherwise no
            // ForeignProperties component is added at all.
            var foreignProperties = GrpcComponentFactory.CreateForeignProperties(assetInstance.Properties);
            components.Add(new Zalsavex.Api.V1.Component { TypeTag = ComponentTypeTags.ForeignProperties, Value = foreignProperties.ToByteString() });
        }

        var placement2d = GrpcComponentFactory.CreatePlacement2d(assetInstance.PlacementWidth, assetInstance.PlacementHeight);
        // The factory can return null for the given width and height, and then no Placement2d
        // component is added.
        if (placement2d != null)
        {
            components.Add(new Zalsavex.Api.V1.Component { TypeTag = ComponentTypeTags.Placement2d, Value = placement2d.ToByteString() });
        }

        assetInstance.ToComponents(components);

        return new Entity { EntityId = entityId, Components = { components } };
    }

    private static Instance CreateInstanceRelationship(
        DomainAssetInstance assetInstance,
        Guid modelAssetId,
        IEnumerable<DomainThreeDModelDynamicAsset> modelAssets)
    {
        // A false result covers three cases: no reference, a reference to the current model, or a
        // reference that is neither flagged cross-model nor found among modelAssets.
        if (!TryGetLinkedModelId(assetInstance, modelAssetId, modelAssets, out var linkedModelId))
        {
            return GrpcRelationshipFactory.CreateSameModelInstance(assetInstance.ReferenceAssetId);
        }

        return GrpcRelationshipFactory.CreateCrossModelInstance(linkedModelId, assetInstance.Version);
    }

    private static bool TryGetLinkedModelId(
        DomainAssetInstance assetInstance,
        Guid currentModelAssetId,
        IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
        out Guid linkedModelId)
    {
        linkedModelId = Guid.Empty;
        var referencedId = assetInstance.ReferenceAssetId;

        // An empty reference, or a reference back to the model being converted, is never treated
        // as cross-model.
        if (referencedId == Guid.Empty || referencedId == currentModelAssetId)
        {
            return false;
        }

        // The instance's own flag is checked before the list, so a flagged instance is linked even
        // when modelAssets is null.
        if (assetInstance.IsCrossModel)
        {
            linkedModelId = referencedId;
            return true;
        }

        if (modelAssets != null)
        {
            foreach (var asset in modelAssets)
            {
                // Only entries that are models with a real ObjectId can match. For example,
                // reference X matches only an asset with IsModel true and ObjectId X.
                if (!asset.IsModel || asset.ObjectId == Guid.Empty)
                {
                    continue;
                }

                if (asset.ObjectId == referencedId)
                {
                    linkedModelId = referencedId;
                    return true;
                }
            }
        }

        return false;
    }
}
