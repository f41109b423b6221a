/*
 * Turns one domain dynamic asset into a protobuf Entity whose components are serialized messages,
 * each tagged by type. ToEntity branches on IsModel: a model asset becomes a root entity with
 * document-reference, unit-settings and orientation components, and any other asset becomes a
 * nested entity keyed by its own ObjectId. Both paths start from BuildCommonAssetComponents, and
 * every later step appends to that same list. The list order becomes the entity's component order.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Ifc = Zalsavex.Data.External.V1.Ifc;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.External.V1;
using Zalsavex.Data.Valneren.Georef.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
    /// <summary>
    /// Converts <see cref="DomainThreeDModelDynamicAsset"/> to a <see cref="Entity"/> for
    /// <see cref="Key"/><c>.AssetType.ModelDynamic</c> (root) and <see cref="Key"/><c>.AssetType.DynamicSegment</c> (non-root segment).
    /// </summary>
    /// <remarks>
    /// Clients infer root vs nested from presence of <see cref="Key"/><c>.Relationship.Member</c>, not from components alone.
    /// </remarks>
    public static class ThreeDModelDynamicAssetToEntityConverter
    {
        public static Entity ToEntity(DomainThreeDModelDynamicAsset threeDAsset, Guid modelAssetId)
        {
            // modelAssetId is used only on the nested path; the root path ignores it.
            if (!threeDAsset.IsModel)
            {
                return CreateNestedDynamicAssetEntity(threeDAsset, modelAssetId);
            }

            return CreateModelRootEntity(threeDAsset);
        }

        // The sentinel entity_id is _not_ a real persistence identifier for zalsavex it is used as an envelope field for sync_id
        private static Entity CreateModelRootEntity(DomainThreeDModelDynamicAsset threeDAsset)
        {
            var components = BuildCommonAssetComponents(threeDAsset);

            AddDocumentReferenceComponent(components);
            AddModelUnitSettingsComponentIfPresent(threeDAsset, components);
            AddModelOrientationComponentIfPresent(threeDAsset, components);

            return ToEntity(PersistenceModelIdHelper.SentinelEntityId, components);
        }

        private static Entity CreateNestedDynamicAssetEntity(DomainThreeDModelDynamicAsset threeDAsset, Guid modelAssetId)
        {
            var components = BuildCommonAssetComponents(threeDAsset);

            // Member is added only when ParentObjectId is set and not Guid.Empty, so a nested
            // asset without a parent carries no Member component, the signal the class remarks
            // name for nesting.
            if (threeDAsset.ParentObjectId is { } fullParentObjectId
                && fullParentObjectId != Guid.Empty)
            {
                // The full parent id is first mapped together with modelAssetId, and the Member
                // relationship points at that mapped id rather than at ParentObjectId itself.
                var parentForZalsavex2 = PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(
                    fullParentObjectId,
                    modelAssetId);
                components.Add(CreateMemberComponent(parentForZalsavex2));
            }

            // Only nested entities get the Asset marker; root entities never do.
            components.Add(CreateAssetMarkerComponent());

            return ToEntity(threeDAsset.ObjectId, components);
        }

        private static List<Component> BuildCommonAssetComponents(DomainThreeDModelDynamicAsset threeDAsset)
        {
            // A null Name becomes an empty string, and the same value goes into both DefaultName
            // and AssignedName.
            var name = threeDAsset.Name ?? string.Empty;
            var components = new List<Component>
            {
                new Component
                {
                    TypeTag = ComponentTypeTags.DefaultName,
                    Value = new DefaultName { Name = name }.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.AssignedName,
                    Value = new AssignedName { Name = name }.ToByteString()
                }
            };

            // Order of the common part: the two names, the optional thumbnail, whatever the
            // asset's ToComponents appends, then foreign properties last.
            AddThumbnailComponentIfPresent(threeDAsset, components);

            threeDAsset.ToComponents(components);

            // Foreign properties are appended on every path, after all other common components.
            components.Add(CreateForeignPropertiesComponent(threeDAsset.Properties));

            return components;
        }

        /// <summary>
        /// The id bytes from ToBigEndianBytes are copied into a ByteString, and the collection
        /// initializer adds every list element to Components.
        /// </summary>
        private static Entity ToEntity(Guid entityId, List<Component> components) => new()
        {
            EntityId = ByteString.CopyFrom(entityId.ToBigEndianBytes()),
            Components = { components }
        };

        private static Component CreateForeignPropertiesComponent(Dictionary<string, string> properties) => new()
        {
            TypeTag = ComponentTypeTags.ForeignProperties,
            Value = GrpcComponentFactory.CreateForeignProperties(properties).ToByteString()
        };

        private static Component CreateMemberComponent(Guid parentEntityId) => new()
        {
            TypeTag = ComponentTypeTags.Member,
            Value = GrpcRelationshipFactory.CreateMember(parentEntityId).ToByteString()
        };

        /// <summary>
        /// Only the TypeTag is set; Value keeps its protobuf default, so the tag alone marks the
        /// entity.
        /// </summary>
        private static Component CreateAssetMarkerComponent() => new()
        {
            TypeTag = ComponentTypeTags.Asset
        };

        private static void AddThumbnailComponentIfPresent(DomainThreeDModelDynamicAsset threeDAsset, List<Component> components)
        {
            // A missing id or Guid.Empty adds nothing, so the thumbnail component appears only for
            // a real representation id.
            if (threeDAsset.ThumbnailRepresentationId is not { } thumbnailId || thumbnailId == Guid.Empty)
            {
                return;
            }

            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.ThumbnailRepresentation,
                Value = new ThumbnailRepresentation
                {
                    Id = new RepresentationReference
                    {
                        RepresentationId = ByteString.CopyFrom(thumbnailId.ToBigEndianBytes())
                    }
                }.ToByteString()
            });
        }

        /// <summary>
        /// Root entities always get this component, an IfcValue holding the document-reference
        /// value.
        /// </summary>
        private static void AddDocumentReferenceComponent(List<Component> components)
        {
            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.IfcValue,
                Value = new IfcValue { Value = Ifc.DocumentReference }.ToByteString()
            });
        }

        private static void AddModelUnitSettingsComponentIfPresent(DomainThreeDModelDynamicAsset threeDAsset, List<Component> components)
        {
            // Without unit settings no component is added; otherwise they go through
            // ModelUnitSettingsConverter.
            if (threeDAsset.ModelUnitSettings == null)
            {
                return;
            }

            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.ModelUnitSettings,
                Value = ModelUnitSettingsConverter.ToGrpc(threeDAsset.ModelUnitSettings).ToByteString()
            });
        }

        private static void AddModelOrientationComponentIfPresent(DomainThreeDModelDynamicAsset threeDAsset, List<Component> components)
        {
            // The orientation component appears only when AngleToTrueNorth has a value, which is
            // written unchanged.
            if (threeDAsset.AngleToTrueNorth is not { } angle)
            {
                return;
            }

            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.ModelOrientation,
                Value = new ModelOrientation { AngleToTrueNorth = angle }.ToByteString()
            });
        }
    }
}
