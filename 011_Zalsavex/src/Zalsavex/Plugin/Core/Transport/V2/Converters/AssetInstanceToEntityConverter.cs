/*
 * Turns an asset instance into a wire Entity. Its core components are the Instance relationship,
 * the isometry and both name components. These are followed by optional Member, ForeignProperties
 * and Placement2d components and whatever the instance's ToComponents adds. TryGetLinkedModelId
 * decides whether the referenced asset is another model. If it is, CreateInstanceRelationship
 * writes a cross-model link carrying the instance's Version; otherwise it writes a same-model
 * reference to ReferenceAssetId. Unlike the mesh converter, membership and properties are
 * conditional here rather than always emitted.
 */
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Collections.Generic;
using Instance = Zalsavex.Data.Core.V1.Instance;
using Placement2d = Zalsavex.Data.Core.V1.Placement2d;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
    /// <summary>
    /// Converts <see cref="DomainAssetInstance"/> instances to grpc <see cref="Entity"/> instances.
    /// </summary>
    /// <remarks>
    /// This converter produces 1 component per concern (instance, isometry, name, member, properties, placement).
    /// </remarks>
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

            // An empty ObjectId is replaced with a fresh random GUID, so repeated conversions of
            // such an instance produce a different entity id each time.
            var entityIdBytes = ByteString.CopyFrom(
                GuidSerializationHelper.ToBigEndianBytes(
                    assetInstance.ObjectId == Guid.Empty ? Guid.NewGuid() : assetInstance.ObjectId));

            var instance = CreateInstanceRelationship(assetInstance, modelAssetId, modelAssets);

            var isometry = GrpcComponentFactory.CreateIsometry(assetInstance.TransformationMatrix);

            var components = new List<Component>
            {
                new Component
                {
                    // Name components are written even when Name is null; as in the mesh and
                    // level converters, an empty-string fallback is applied here.
                    TypeTag = ComponentTypeTags.Instance,
                    Value = instance.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Isometry,
                    Value = isometry.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.DefaultName,
                    Value = (new DefaultName { Name = assetInstance.Name ?? string.Empty }).ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.AssignedName,
                    Value = (new AssignedName { Name = assetInstance.Name ?? string.Empty }).ToByteString()
                },
            };

            // Member is added only when the parent id is present and not Guid.Empty, so a
            // root-level instance gets no Member component at all.
            if (assetInstance.ParentObjectId.HasValue)
            {
                var parentId = assetInstance.ParentObjectId.Value;
                if (parentId != Guid.Empty)
                {
                    var parentZalsavex2Id =
                        PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(parentId, modelAssetId);
                    var member = GrpcRelationshipFactory.CreateMember(parentZalsavex2Id);
                    components.Add(new Component
                    {
                        TypeTag = ComponentTypeTags.Member,
                        Value = member.ToByteString()
                    });
                }
            }

            // Properties are opt-in. They are skipped by default, and also when the property
            // collection is null, even if includeProperties is true.
            if (includeProperties && assetInstance.Properties != null)
            {
                var foreignProperties = GrpcComponentFactory.CreateForeignProperties(assetInstance.Properties);
                components.Add(new Component
                {
                    TypeTag = ComponentTypeTags.ForeignProperties,
                    Value = foreignProperties.ToByteString()
                });
            }

            var placement2d =
                GrpcComponentFactory.CreatePlacement2d(
                    assetInstance.PlacementWidth,
                    assetInstance.PlacementHeight);
            // CreatePlacement2d can return null, in which case no Placement2d component is
            // written.
            if (placement2d != null)
            {
                components.Add(new Component
                {
                    TypeTag = ComponentTypeTags.Placement2d,
                    Value = placement2d.ToByteString()
                });
            }

            // Extra components from the instance are appended after all the optional ones.
            assetInstance.ToComponents(components);

            return new Entity
            {
                EntityId = entityIdBytes,
                Components = { components }
            };
        }

        /// <summary>
        /// Picks between the two relationship shapes. When no linked model is found, the reference
        /// asset id is used directly as a same-model reference, even if it is Guid.Empty.
        /// </summary>
        private static Instance CreateInstanceRelationship(
            DomainAssetInstance assetInstance,
            Guid modelAssetId,
            IEnumerable<DomainThreeDModelDynamicAsset> modelAssets)
        {
            if (!TryGetLinkedModelId(assetInstance, modelAssetId, modelAssets, out var linkedModelId))
            {
                return GrpcRelationshipFactory.CreateSameModelInstance(assetInstance.ReferenceAssetId);
            }

            return GrpcRelationshipFactory.CreateCrossModelInstance(linkedModelId, assetInstance.Version);
        }

        /// <summary>
        /// Returns true, with linkedModelId set to ReferenceAssetId, only when the referenced asset
        /// is known to be a different model; on every false path linkedModelId stays Guid.Empty.
        /// </summary>
        private static bool TryGetLinkedModelId(
            DomainAssetInstance assetInstance,
            Guid currentModelAssetId,
            IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
            out Guid linkedModelId)
        {
            linkedModelId = Guid.Empty;

            var referenceAssetId = assetInstance.ReferenceAssetId;
            // An empty reference, or a reference back to the current model, is never treated as
            // cross-model.
            if (referenceAssetId == Guid.Empty || referenceAssetId == currentModelAssetId)
            {
                return false;
            }

            // The instance's own IsCrossModel flag decides the result without consulting
            // modelAssets.
            if (assetInstance.IsCrossModel)
            {
                linkedModelId = referenceAssetId;
                return true;
            }

            // Otherwise the reference counts as a model only if a supplied asset has IsModel set
            // and the same non-empty ObjectId. For example, reference A, current model B and an
            // entry with ObjectId A and IsModel true give true with A, while a null modelAssets
            // gives false.
            if (modelAssets != null)
            {
                foreach (var modelAsset in modelAssets)
                {
                    if (!modelAsset.IsModel ||
                        modelAsset.ObjectId == Guid.Empty ||
                        modelAsset.ObjectId != referenceAssetId)
                    {
                        continue;
                    }

                    linkedModelId = referenceAssetId;
                    return true;
                }
            }

            return false;
        }
    }
}
