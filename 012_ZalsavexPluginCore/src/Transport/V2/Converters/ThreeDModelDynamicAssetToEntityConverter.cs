/*
 * Turns a 3D model dynamic asset into a component-based Entity. ToEntity picks one of two shapes
 * by IsModel. The model root gets the sentinel entity id and document reference, unit settings and
 * orientation components. A nested asset keeps its own ObjectId and gains a member link to its
 * parent and an asset marker. Both start from BuildCommonAssetComponents: two name components, an
 * optional thumbnail, whatever the asset's ToComponents appends, then foreign properties, each
 * stored as a type tag plus the protobuf bytes of its payload.
 */
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Valneren.Georef.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class ThreeDModelDynamicAssetToEntityConverter
{
    /// <summary>
    /// modelAssetId matters only for nested assets, where it helps derive the parent entity id; the
    /// model root ignores it.
    /// </summary>
    public static Entity ToEntity(DomainThreeDModelDynamicAsset threeDAsset, Guid modelAssetId)
    {
        return threeDAsset.IsModel
            ? CreateModelRootEntity(threeDAsset)
            : CreateNestedDynamicAssetEntity(threeDAsset, modelAssetId);
    }

    private static Entity CreateModelRootEntity(DomainThreeDModelDynamicAsset threeDAsset)
    {
        var components = BuildCommonAssetComponents(threeDAsset);

        AddDocumentReferenceComponent(components);
        AddModelUnitSettingsComponentIfPresent(threeDAsset, components);
        AddModelOrientationComponentIfPresent(threeDAsset, components);

        // The root is stored under PersistenceModelIdHelper.SentinelEntityId rather than the
        // asset's ObjectId, so every model root built here carries that same id.
        return ToEntity(PersistenceModelIdHelper.SentinelEntityId, components);
    }

    private static Entity CreateNestedDynamicAssetEntity(DomainThreeDModelDynamicAsset threeDAsset, Guid modelAssetId)
    {
        var components = BuildCommonAssetComponents(threeDAsset);

        // A null or Guid.Empty ParentObjectId leaves the nested asset without a Member component.
        if (threeDAsset.ParentObjectId is { } parentObjectId && parentObjectId != Guid.Empty)
        {
            // The Member link uses the id returned for the pair of parent object id and
            // modelAssetId, not parentObjectId itself.
            var parentEntityId = PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(parentObjectId, modelAssetId);
            components.Add(CreateMemberComponent(parentEntityId));
        }

        components.Add(CreateAssetMarkerComponent());

        return ToEntity(threeDAsset.ObjectId, components);
    }

    private static List<Component> BuildCommonAssetComponents(DomainThreeDModelDynamicAsset threeDAsset)
    {
        // A null name becomes empty, and the same string fills both DefaultName and AssignedName.
        var name = threeDAsset.Name ?? string.Empty;
        var components = new List<Component>
        {
            new()
            {
                TypeTag = ComponentTypeTags.DefaultName,
                Value = new DefaultName { Name = name }.ToByteString()
            },
            new()
            {
                TypeTag = ComponentTypeTags.AssignedName,
                Value = new AssignedName { Name = name }.ToByteString()
            }
        };

        AddThumbnailComponentIfPresent(threeDAsset, components);
        // Runs after the names and thumbnail and before foreign properties, so the components the
        // root or nested callers add always come after these.
        threeDAsset.ToComponents(components);
        // This component is added whatever Properties contains.
        components.Add(CreateForeignPropertiesComponent(threeDAsset.Properties));

        return components;
    }

    private static Entity ToEntity(Guid entityId, List<Component> components)
    {
        return new Entity
        {
            EntityId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(entityId)),
            Components = { components }
        };
    }

    private static Component CreateForeignPropertiesComponent(Dictionary<string, string> properties)
    {
        return new Component
        {
            TypeTag = ComponentTypeTags.ForeignProperties,
            Value = GrpcComponentFactory.CreateForeignProperties(properties).ToByteString()
        };
    }

    private static Component CreateMemberComponent(Guid parentEntityId)
    {
        return new Component
        {
            TypeTag = ComponentTypeTags.Member,
            Value = GrpcRelationshipFactory.CreateMember(parentEntityId).ToByteString()
        };
    }

    private static Component CreateAssetMarkerComponent()
    {
        // The marker sets a type tag but no Value, so only its presence carries meaning.
        return new Component { TypeTag = ComponentTypeTags.Asset };
    }

    private static void AddThumbnailComponentIfPresent(
        DomainThreeDModelDynamicAsset threeDAsset,
        List<Component> components)
    {
        if (threeDAsset.ThumbnailRepresentationId is not { } thumbnailRepresentationId ||
            thumbnailRepresentationId == Guid.Empty)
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
                    RepresentationId = ByteString.CopyFrom(
                        GuidSerializationHelper.ToBigEndianBytes(thumbnailRepresentationId))
                }
            }.ToByteString()
        });
    }

    /// <summary>
    /// Always writes an IfcValue of DocumentReference; nothing from the asset affects it.
    /// </summary>
    private static void AddDocumentReferenceComponent(List<Component> components)
    {
        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.IfcValue,
            Value = new Zalsavex.Data.External.V1.IfcValue
            {
                Value = Zalsavex.Data.External.V1.Ifc.DocumentReference
            }.ToByteString()
        });
    }

    private static void AddModelUnitSettingsComponentIfPresent(
        DomainThreeDModelDynamicAsset threeDAsset,
        List<Component> components)
    {
        // When present, the settings go through ModelUnitSettingsConverter.ToGrpc, which checks
        // the length, area and angle groups for null before copying them.
        if (threeDAsset.ModelUnitSettings is null)
        {
            return;
        }

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.ModelUnitSettings,
            Value = ModelUnitSettingsConverter.ToGrpc(threeDAsset.ModelUnitSettings).ToByteString()
        });
    }

    private static void AddModelOrientationComponentIfPresent(
        DomainThreeDModelDynamicAsset threeDAsset,
        List<Component> components)
    {
        // Only a null angle skips the component; an angle of zero is still written.
        if (threeDAsset.AngleToTrueNorth is not { } angleToTrueNorth)
        {
            return;
        }

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.ModelOrientation,
            Value = new ModelOrientation
            {
                AngleToTrueNorth = angleToTrueNorth
            }.ToByteString()
        });
    }
}
