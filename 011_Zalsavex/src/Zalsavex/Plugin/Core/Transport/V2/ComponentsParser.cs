/*
 * Decodes an entity's protobuf components into one ParsedComponents record. Parse walks the
 * components in their stored order and hands each one to ApplyComponent, which picks a branch by
 * type tag, fills the matching field or flag and returns. Payloads are decoded through
 * ParseMessage and ParseGuid. The tags handled after the null-payload check all write into a
 * shared ExternalProperties object that is created on first use. Because every branch writes into
 * the same record, a repeated tag leaves the last component's value, except for the default name,
 * where the first value is kept. Two public arrays list component tags, and the first array is a
 * subset of the second.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Valneren.Georef.V1;
using Zalsavex.Data.External.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Data.Tag.V1;
using Google.Protobuf;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport.V2;

internal static class ComponentsParser
{
    /// <summary>
    /// Holds fifteen tags, and each of them also appears in
    /// FlatSceneReconstructSelectComponentTypeTags. The name, isometry, source-asset, tag,
    /// presents, elevation, extent, workplane, unit, orientation and representation tags appear
    /// only in that other array.
    /// </summary>
    public static readonly int[] FlatSceneReconstructWhereAnyComponentTypeTags =
    [
        ComponentTypeTags.Asset,
        ComponentTypeTags.Member,
        ComponentTypeTags.Instance,
        ComponentTypeTags.PluginTopLevelAsset,
        ComponentTypeTags.RevitObjectBase,
        ComponentTypeTags.RevitSymbolMetadata,
        ComponentTypeTags.RevitCategoryValue,
        ComponentTypeTags.RevitFamilyType,
        ComponentTypeTags.RhinoObjectBase,
        ComponentTypeTags.RevitViewMetadata,
        ComponentTypeTags.Curve2,
        ComponentTypeTags.Geometry2d,
        ComponentTypeTags.Level,
        ComponentTypeTags.Sheet,
        ComponentTypeTags.DrawingContent
    ];

    /// <summary>
    /// Holds twenty-seven tags: the fifteen from the array above plus twelve more. ApplyComponent
    /// has no branch for DefaultWorkplane, so this class reads nothing from such a component.
    /// ForeignProperties, Hidden, Mesh and ProjectedGeometry are handled by ApplyComponent but are
    /// not listed here.
    /// </summary>
    public static readonly int[] FlatSceneReconstructSelectComponentTypeTags =
    [
        ComponentTypeTags.DefaultName,
        ComponentTypeTags.AssignedName,
        ComponentTypeTags.Isometry,
        ComponentTypeTags.Asset,
        ComponentTypeTags.Member,
        ComponentTypeTags.Instance,
        ComponentTypeTags.SourceAsset,
        ComponentTypeTags.PluginTopLevelAsset,
        ComponentTypeTags.RevitObjectBase,
        ComponentTypeTags.RevitSymbolMetadata,
        ComponentTypeTags.RevitCategoryValue,
        ComponentTypeTags.RevitFamilyType,
        ComponentTypeTags.RhinoObjectBase,
        ComponentTypeTags.RevitViewMetadata,
        ComponentTypeTags.Curve2,
        ComponentTypeTags.Geometry2d,
        ComponentTypeTags.Level,
        ComponentTypeTags.Sheet,
        ComponentTypeTags.DrawingContent,
        ComponentTypeTags.Tag,
        ComponentTypeTags.Presents,
        ComponentTypeTags.RelativeElevation,
        ComponentTypeTags.LevelExtent,
        ComponentTypeTags.DefaultWorkplane,
        ComponentTypeTags.ModelUnitSettings,
        ComponentTypeTags.ModelOrientation,
        ComponentTypeTags.Representation
    ];

    /// <summary>
    /// Creates a fresh record for each entity, and applying components in their stored order
    /// matters for fields that more than one component can write. An entity with no components
    /// yields a record with every field left at its default.
    /// </summary>
    public static ParsedComponents Parse(Entity entity)
    {
        var result = new ParsedComponents();
        foreach (var component in entity.Components)
        {
            ApplyComponent(result, component);
        }

        return result;
    }

    internal static void ApplyComponent(ParsedComponents parsed, Component component)
    {
        // Only the membership's target entity id is kept. A missing payload, target or id leaves
        // MemberOfId as Guid.Empty.
        if (component.TypeTag == ComponentTypeTags.Member)
        {
            var member = ParseMessage<Member>(component, Member.Parser);
            parsed.MemberOfId = ParseGuid(member?.Target?.EntityId);
            return;
        }

        if (component.TypeTag == ComponentTypeTags.Instance)
        {
            parsed.Instance = ParseMessage<Instance>(component, Instance.Parser);
            return;
        }

        if (component.TypeTag == ComponentTypeTags.Tag)
        {
            parsed.Tag = ParseMessage<Tag>(component, Tag.Parser);
            return;
        }

        if (component.TypeTag == ComponentTypeTags.SourceAsset)
        {
            parsed.SourceAsset = ParseMessage<SourceAsset>(component, SourceAsset.Parser);
            return;
        }

        if (component.TypeTag == ComponentTypeTags.DefaultName)
        {
            var defaultName = ParseMessage<DefaultName>(component, DefaultName.Parser);
            // The ??= keeps whichever name was set first, so a DefaultName never replaces an
            // assigned name that was already applied. If the DefaultName comes first, a non-empty
            // AssignedName below overwrites it, so the assigned name wins in either order.
            parsed.Name ??= defaultName?.Name;
            return;
        }

        if (component.TypeTag == ComponentTypeTags.AssignedName)
        {
            var assignedName = ParseMessage<AssignedName>(component, AssignedName.Parser);
            if (assignedName?.Name != null)
            {
                parsed.Name = assignedName.Name;
            }

            return;
        }

        if (component.TypeTag == ComponentTypeTags.Isometry)
        {
            parsed.Isometry = ParseMessage<Isometry>(component, Isometry.Parser);
            return;
        }

        if (component.TypeTag == ComponentTypeTags.ForeignProperties)
        {
            // Replaces the whole dictionary, so if an entity has two ForeignProperties components,
            // only the last one's entries remain.
            parsed.Properties = ParseForeignProperties(component);
            return;
        }

        if (component.TypeTag == ComponentTypeTags.Asset)
        {
            // Marker tags like this one only set a flag and never read the payload.
            parsed.IsAsset = true;
            return;
        }

        if (component.TypeTag == ComponentTypeTags.Representation)
        {
            // An empty payload sets Representation to null, even if an earlier component had
            // filled it.
            parsed.Representation = ParseMessage<Representation>(component, Representation.Parser);
            return;
        }

        if (component.TypeTag == ComponentTypeTags.Sheet)
        {
            parsed.HasSheet = true;
            return;
        }

        if (component.TypeTag == ComponentTypeTags.DrawingContent)
        {
            parsed.HasDrawingContent = true;
            return;
        }

        if (component.TypeTag == ComponentTypeTags.Presents)
        {
            var presents = ParseMessage<Presents>(component, Presents.Parser);
            // As with Member, only the source entity id is kept, and it is Guid.Empty when any
            // part is missing.
            parsed.PresentedAssetId = ParseGuid(presents?.Source?.EntityId);
            return;
        }

        if (component.TypeTag == ComponentTypeTags.Hidden)
        {
            parsed.IsHidden = true;
            return;
        }

        if (component.TypeTag == ComponentTypeTags.Mesh)
        {
            parsed.HasMesh = true;
            // HasMesh records that the tag is present even when it carries no bytes.
            // HasMeshGeometry is true only for a non-empty payload, so an empty ByteString gives
            // HasMesh true and HasMeshGeometry false.
            parsed.HasMeshGeometry = component.Value != null && !component.Value.IsEmpty;
            return;
        }

        if (component.TypeTag == ComponentTypeTags.ProjectedGeometry)
        {
            parsed.HasProjectedGeometry = true;
            return;
        }

        if (component.TypeTag == ComponentTypeTags.Curve2)
        {
            parsed.HasCurve2 = true;
            return;
        }

        if (component.TypeTag == ComponentTypeTags.Geometry2d)
        {
            parsed.HasGeometry2d = true;
            return;
        }

        if (component.TypeTag == ComponentTypeTags.Level)
        {
            parsed.HasLevel = true;
            return;
        }

        if (component.TypeTag == ComponentTypeTags.RelativeElevation)
        {
            var relativeElevation = ParseMessage<RelativeElevation>(component, RelativeElevation.Parser);
            // An empty payload leaves any earlier elevation untouched, unlike ModelUnitSettings
            // below, which falls back to default values.
            if (relativeElevation != null)
            {
                parsed.RelativeElevationMeters = relativeElevation.Elevation;
            }

            return;
        }

        if (component.TypeTag == ComponentTypeTags.LevelExtent)
        {
            // All four extent values come from the same message, so they can never be mixed across
            // two LevelExtent components.
            var levelExtent = ParseMessage<LevelExtent>(component, LevelExtent.Parser);
            if (levelExtent != null)
            {
                parsed.LevelExtentWidthMeters = levelExtent.Width;
                parsed.LevelExtentDepthMeters = levelExtent.Depth;
                parsed.LevelExtentCenterXMeters = levelExtent.CenterX;
                parsed.LevelExtentCenterYMeters = levelExtent.CenterY;
            }

            return;
        }

        if (component.TypeTag == ComponentTypeTags.ModelUnitSettings)
        {
            // An empty payload becomes a default message, so this tag always sets
            // ModelUnitSettings, converted from default values when there are no bytes.
            var modelUnitSettings = ParseMessage<ModelUnitSettings>(component, ModelUnitSettings.Parser)
                                   ?? new ModelUnitSettings();
            parsed.ModelUnitSettings = ModelUnitSettingsConverter.FromGrpc(modelUnitSettings);
            return;
        }

        if (component.TypeTag == ComponentTypeTags.ModelOrientation)
        {
            // Uses the same fallback: an empty payload sets AngleToTrueNorth to the default
            // message's angle instead of leaving it unset.
            var modelOrientation = ParseMessage<ModelOrientation>(component, ModelOrientation.Parser)
                                   ?? new ModelOrientation();
            parsed.AngleToTrueNorth = modelOrientation.AngleToTrueNorth;
            return;
        }

        // The branches below call ParseFrom directly on the value, so a null value has to stop
        // here. An empty value still passes and parses to a default message, so unlike the
        // ParseMessage branches it still creates an entry. Tags with no branch, DefaultWorkplane
        // among them, end either here or at the end of the method.
        if (component.Value == null)
        {
            return;
        }

        if (component.TypeTag == ComponentTypeTags.PluginTopLevelAsset)
        {
            var pluginTopLevelAsset = PluginTopLevelAsset.Parser.ParseFrom(component.Value);
            if (pluginTopLevelAsset == null)
            {
                return;
            }

            // ExternalProperties is created by whichever of these tags comes first and then shared
            // by the rest, so one entity can carry several of these sub-objects side by side.
            parsed.ExternalProperties ??= new DomainExternalProperties();
            parsed.ExternalProperties.CommonTopLevelAsset = new DomainCommonTopLevelAsset
            {
                DocumentId = pluginTopLevelAsset.DocumentId,
                Fingerprint = pluginTopLevelAsset.MacAddress,
                ChangesetVersion = pluginTopLevelAsset.ChangesetVersion
            };

            return;
        }

        if (component.TypeTag == ComponentTypeTags.RevitObjectBase)
        {
            var revitObjectBase = RevitObjectBase.Parser.ParseFrom(component.Value);
            if (revitObjectBase == null)
            {
                return;
            }

            parsed.ExternalProperties ??= new DomainExternalProperties();
            parsed.ExternalProperties.RevitObjectBase = new DomainRevitObjectBaseData
            {
                ElementId = revitObjectBase.ElementId,
                Version = ParseGuid(revitObjectBase.Version)
            };

            return;
        }

        if (component.TypeTag == ComponentTypeTags.RevitSymbolMetadata)
        {
            var symbolMetadata = RevitSymbolMetadata.Parser.ParseFrom(component.Value);
            if (symbolMetadata == null)
            {
                return;
            }

            parsed.ExternalProperties ??= new DomainExternalProperties();
            parsed.ExternalProperties.RevitSymbolMetadata = new DomainRevitSymbolMetadataData
            {
                GeometrySymbolId = symbolMetadata.GeometrySymbolId
            };

            return;
        }

        if (component.TypeTag == ComponentTypeTags.RevitCategoryValue)
        {
            var categoryValue = RevitCategoryValue.Parser.ParseFrom(component.Value);
            if (categoryValue == null)
            {
                return;
            }

            parsed.ExternalProperties ??= new DomainExternalProperties();
            parsed.ExternalProperties.RevitCategoryValue = new DomainRevitCategoryValueData
            {
                Value = DomainRevitCategoryToZalsavexMapper.ToDomain(categoryValue.Value)
            };

            return;
        }

        if (component.TypeTag == ComponentTypeTags.RevitFamilyType)
        {
            var familyType = RevitFamilyType.Parser.ParseFrom(component.Value);
            if (familyType == null)
            {
                return;
            }

            parsed.ExternalProperties ??= new DomainExternalProperties();
            parsed.ExternalProperties.RevitFamilyType = new DomainRevitFamilyTypeData
            {
                Family = familyType.Family,
                Type = familyType.Type
            };

            return;
        }

        if (component.TypeTag == ComponentTypeTags.RhinoObjectBase)
        {
            var rhinoObjectBase = RhinoObjectBase.Parser.ParseFrom(component.Value);
            if (rhinoObjectBase == null)
            {
                return;
            }

            parsed.ExternalProperties ??= new DomainExternalProperties();
            parsed.ExternalProperties.RhinoObjectBase = new DomainRhinoObjectBaseData
            {
                RhinoObjectId = ParseGuid(rhinoObjectBase.RhinoObjectId),
                Hash = rhinoObjectBase.Hash
            };

            return;
        }

        if (component.TypeTag == ComponentTypeTags.RevitViewMetadata)
        {
            var viewMetadata = RevitViewMetadata.Parser.ParseFrom(component.Value);
            if (viewMetadata == null)
            {
                return;
            }

            parsed.ExternalProperties ??= new DomainExternalProperties();
            // Hands off to a helper that also maps detail levels and copies the per-category
            // settings.
            parsed.ExternalProperties.RevitViewMetadata = ToDomainRevitViewMetadata(viewMetadata);
        }
    }

    /// <summary>
    /// Treats null or empty bytes as a missing id and returns Guid.Empty. Any other bytes are read
    /// in big-endian order, matching the ToBigEndianBytes encoding used when a request is built.
    /// </summary>
    public static Guid ParseGuid(ByteString? bytes)
    {
        return bytes is null || bytes.IsEmpty
            ? Guid.Empty
            : GuidSerializationHelper.FromBigEndianBytes(bytes);
    }

    /// <summary>
    /// Returns default(T), which is null for these message classes, when the payload is null or
    /// empty, so callers use ?. on the result. Malformed bytes make ParseFrom throw, and nothing in
    /// this class catches that.
    /// </summary>
    public static T? ParseMessage<T>(Component component, MessageParser<T> parser)
        where T : Google.Protobuf.IMessage<T>
    {
        return component.Value is null || component.Value.IsEmpty ? default : parser.ParseFrom(component.Value);
    }

    /// <summary>
    /// Returns null rather than an empty dictionary when there is nothing to copy. Only the
    /// StringValue of each entry's value is kept, and because the source is a map, each key is
    /// written once.
    /// </summary>
    private static Dictionary<string, string>? ParseForeignProperties(Component component)
    {
        var foreignProperties = ParseMessage(component, ForeignProperties.Parser);
        if (foreignProperties is null || foreignProperties.Properties.Count == 0)
        {
            return null;
        }

        var properties = new Dictionary<string, string>();
        foreach (var entry in foreignProperties.Properties)
        {
            properties[entry.Key] = entry.Value.StringValue;
        }

        return properties;
    }

    /// <summary>
    /// Categories stays null when the view has none, so consumers get null rather than an empty
    /// dictionary.
    /// </summary>
    private static DomainRevitViewMetadata ToDomainRevitViewMetadata(RevitViewMetadata metadata)
    {
        if (metadata == null)
        {
            return null;
        }

        Dictionary<long, DomainRevitViewCategoryData> categories = null;
        if (metadata.Categories.Count > 0)
        {
            categories = new Dictionary<long, DomainRevitViewCategoryData>();
            foreach (var kvp in metadata.Categories)
            {
                // A category whose level has no mapping falls back to 3, the same number Undefined
                // gives, while the view-level DetailLevel below stays null in that case. For
                // example, Fine gives 2 in both places, but an unlisted enum value gives 3 for a
                // category and null for the view.
                categories[kvp.Key] = new DomainRevitViewCategoryData
                {
                    DetailLevel =
                        ToDetailLevel(kvp.Value.DetailLevel) ?? 3,
                    Visibility = kvp.Value.Visibility
                };
            }
        }

        return new DomainRevitViewMetadata
        {
            DetailLevel = ToDetailLevel(metadata.DetailLevel),
            Categories = categories
        };
    }

    /// <summary>
    /// Maps Coarse, Medium, Fine and Undefined to 0, 1, 2 and 3 in that order. Any other numeric
    /// value, which a protobuf enum can hold after being read from the wire, returns null.
    /// </summary>
    private static int? ToDetailLevel(RevitDetailLevel detailLevel)
    {
        switch (detailLevel)
        {
            case RevitDetailLevel.Coarse:
                return 0;
            case RevitDetailLevel.Medium:
                return 1;
            case RevitDetailLevel.Fine:
                return 2;
            case RevitDetailLevel.Undefined:
                return 3;
            default:
                return null;
        }
    }
}
