/*
 * Builds the graph components for a boundary slab asset entity. The asset declares its slab
 * parameters with defaults, and an extrude behavior reads those parameters back from the same
 * asset and writes the resulting Shape component onto it. A tessellate behavior is also added,
 * along with two horizontal reference planes whose elevations are expressions over the parameters,
 * and a map that ties the thickness parameter to the span between those planes. The parameter
 * names are plain string keys, and each one must match across the declarations, the extrude
 * behavior, the elevation expressions and the parameter map. CanConvert rejects the asset before
 * any of this runs.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;

public sealed class BoundarySlabAssetToEntityConverter : NativeTypeAssetConverter<DomainBoundarySlabAsset>
{
    /// <summary>
    /// Keys of the two reference plane entries; the parameter map refers to them as its start and
    /// end references, so both places must use the same ids.
    /// </summary>
    private const uint HostReferenceId = 1;
    private const uint OppositeReferenceId = 2;
    private const string TopPlaneName = "top";
    private const string BottomPlaneName = "bottom";
    /// <summary>
    /// Both planes get this same priority.
    /// </summary>
    private const int HostingFacePriority = 10;

    protected override bool CanConvert(DomainBoundarySlabAsset asset)
    {
        // Rejects NaN, infinite, zero and negative default thickness: 0.2 passes, while 0 and -0.1
        // fail.
        return MathExtensions.IsFinite(asset.DefaultThicknessMeters)
            && asset.DefaultThicknessMeters > 0;
    }

    protected override void AddGraphComponents(
        List<Component> components,
        DomainBoundarySlabAsset asset,
        ByteString assetIdBytes)
    {
        // The asset's flip flag is passed on under the name extrudeAlongNormal. It becomes the
        // default of flip_extrude_direction and decides which plane is the host.
        bool extrudeAlongNormal = asset.FlipExtrudeDirection;
        components.Add(Component(
            ComponentTypeTags.ParameterDeclarations,
            CreateParameterDeclarations(asset.DefaultThicknessMeters, extrudeAlongNormal)));
        components.Add(Component(
            ComponentTypeTags.ExtrudeBoundaryProfileBehavior,
            CreateExtrudeBehavior(assetIdBytes)));
        components.Add(Component(
            ComponentTypeTags.TessellateShapeBehavior,
            CreateTessellateShapeBehavior(assetIdBytes)));
        components.Add(Component(
            ComponentTypeTags.ReferenceGeometryDefinition,
            CreateReferenceGeometryDefinition(assetIdBytes, extrudeAlongNormal)));
        components.Add(Component(
            ComponentTypeTags.ReferenceGeometryParameterMapDefinition,
            CreateParameterMap()));
    }

    private static Component Component(int typeTag, IMessage value)
    {
        return new Component
        {
            TypeTag = typeTag,
            Value = value.ToByteString()
        };
    }

    /// <summary>
    /// Each dictionary key equals its declaration's name. Only thickness and the flip flag take
    /// their defaults from the asset; base_level_elev and base_offset default to 0.
    /// </summary>
    private static ParameterDeclarations CreateParameterDeclarations(double thicknessMeters, bool extrudeAlongNormal)
    {
        return new ParameterDeclarations
        {
            Declarations =
            {
                ["workplane"] = MessageDeclaration(
                    "workplane",
                    "zalsavex.data.geometry.v1.CoordinateSystem3",
                    "Profile frame."),
                ["profile"] = MessageDeclaration(
                    "profile",
                    "zalsavex.data.geometry.v1.MultiClosedRegion2D",
                    "Closed profile with holes."),
                ["thickness"] = DoubleDeclaration("thickness", "Thickness in meters.", thicknessMeters),
                ["base_level_elev"] = DoubleDeclaration("base_level_elev", "Level elevation in meters.", 0),
                ["base_offset"] = DoubleDeclaration("base_offset", "Offset from the level in meters.", 0),
                ["flip_extrude_direction"] = BoolDeclaration(
                    "flip_extrude_direction", "Extrude along the normal.", extrudeAlongNormal)
            }
        };
    }

    /// <summary>
    /// Every input is a ResolvedParameter on this asset's own id, looked up by declared name, and
    /// the output goes to the asset's Shape component.
    /// </summary>
    private static ExtrudeBoundaryProfileBehavior CreateExtrudeBehavior(ByteString assetIdBytes)
    {
        return new ExtrudeBoundaryProfileBehavior
        {
            Workplane = ResolvedParameter(assetIdBytes, "workplane"),
            Profile = ResolvedParameter(assetIdBytes, "profile"),
            Thickness = ResolvedParameter(assetIdBytes, "thickness"),
            ExtrudeAlongNormal = ResolvedParameter(assetIdBytes, "flip_extrude_direction"),
            BaseLevelElev = ResolvedParameter(assetIdBytes, "base_level_elev"),
            BaseOffset = ResolvedParameter(assetIdBytes, "base_offset"),
            Output = DataReferenceFactory.EntityComponent(assetIdBytes, ComponentTypeTags.Shape)
        };
    }

    private static ReferenceGeometryDefinition CreateReferenceGeometryDefinition(
        ByteString assetIdBytes,
        bool extrudeAlongNormal)
    {
        // Top = base_level_elev + base_offset + flip × max(0, thickness), with normal +Z; bottom =
        // top − max(0, thickness), with normal −Z. If the flag evaluates as 1 or 0, then level 3,
        // offset 0.1, thickness 0.2 give top 3.1 and bottom 2.9 unflipped, but top 3.3 and bottom
        // 3.1 when flipped.
        var topEntry = HorizontalPlane(TopPlaneName, TopElevation(assetIdBytes), 1);
        var bottomEntry = HorizontalPlane(BottomPlaneName, Sub(TopElevation(assetIdBytes), ClampedThickness(assetIdBytes)), -1);
        // With the flag set, the bottom plane becomes the host and the top plane the opposite one;
        // otherwise the top plane hosts.
        var host = extrudeAlongNormal ? bottomEntry : topEntry;
        var opposite = extrudeAlongNormal ? topEntry : bottomEntry;
        return new ReferenceGeometryDefinition
        {
            Entries =
            {
                [HostReferenceId] = host,
                [OppositeReferenceId] = opposite
            }
        };
    }

    /// <summary>
    /// One linear mapping ties thickness to the span from the host plane (start) to the opposite
    /// plane (end), whichever physical planes those are.
    /// </summary>
    private static ReferenceGeometryParameterMapDefinition CreateParameterMap()
    {
        return new ReferenceGeometryParameterMapDefinition
        {
            Entries =
            {
                new ReferenceGeometryParameterMapEntryDefinition
                {
                    ParameterName = "thickness",
                    StartReferenceId = HostReferenceId,
                    EndReferenceId = OppositeReferenceId,
                    Kind = ReferenceGeometryParameterMappingKind.Linear
                }
            }
        };
    }

    /// <summary>
    /// The plane passes through (0, 0, elevation) with normal (0, 0, normalZ); only the origin's Z
    /// is parametric.
    /// </summary>
    private static ReferenceGeometryEntryDefinition HorizontalPlane(
        string name,
        ParametricExpression elevation,
        double normalZ)
    {
        return new ReferenceGeometryEntryDefinition
        {
            Name = name,
            Priority = HostingFacePriority,
            Plane = new PlaneDefinition
            {
                OriginNormal = new PlaneUsingOriginNormalDefinition
                {
                    OriginX = Literal(0),
                    OriginY = Literal(0),
                    OriginZ = elevation,
                    NormalX = Literal(0),
                    NormalY = Literal(0),
                    NormalZ = Literal(normalZ)
                }
            }
        };
    }

    private static ParametricExpression TopElevation(ByteString assetIdBytes)
    {
        return Add(
            Add(
                Binding(ResolvedParameter(assetIdBytes, "base_level_elev")),
                Binding(ResolvedParameter(assetIdBytes, "base_offset"))),
            Mul(Binding(ResolvedParameter(assetIdBytes, "flip_extrude_direction")), ClampedThickness(assetIdBytes)));
    }

    /// <summary>
    /// Thickness is clamped at zero so the bottom plane never sits above the top one. For example,
    /// a bound thickness of −0.5 becomes 0 and the two planes coincide.
    /// </summary>
    private static ParametricExpression ClampedThickness(ByteString assetIdBytes)
    {
        return Max(Literal(0), Binding(ResolvedParameter(assetIdBytes, "thickness")));
    }

    private static ParametricExpression Add(ParametricExpression left, ParametricExpression right)
    {
        return Binary(ParametricOperator.Add, left, right);
    }

    private static ParametricExpression Sub(ParametricExpression left, ParametricExpression right)
    {
        return Binary(ParametricOperator.Sub, left, right);
    }

    private static ParametricExpression Mul(ParametricExpression left, ParametricExpression right)
    {
        return Binary(ParametricOperator.Mul, left, right);
    }

    private static ParametricExpression Max(ParametricExpression left, ParametricExpression right)
    {
        return Binary(ParametricOperator.Max, left, right);
    }

    /// <summary>
    /// Each arithmetic helper wraps one node, so TopElevation nests into the tree (level + offset)
    /// + (flip × max(0, thickness)).
    /// </summary>
    private static ParametricExpression Binary(
        ParametricOperator op,
        ParametricExpression left,
        ParametricExpression right)
    {
        return new ParametricExpression
        {
            BinaryOp = new ParametricBinaryOp
            {
                Operator = op,
                Left = left,
                Right = right
            }
        };
    }

    /// <summary>
    /// The parameter is typed as an optional bool, and its default is packed as a BoolValue inside
    /// an Any.
    /// </summary>
    private static ParameterDeclaration BoolDeclaration(
        string name,
        string description,
        bool defaultValue)
    {
        return new ParameterDeclaration
        {
            Name = name,
            Description = description,
            ExpectedType = new Zalsavex.Extension.V1.TypeSpec
            {
                Cardinality = Google.Protobuf.WellKnownTypes.Field.Types.Cardinality.Optional,
                Kind = Google.Protobuf.WellKnownTypes.Field.Types.Kind.TypeBool
            },
            DefaultValue = Any.Pack(new BoolValue { Value = defaultValue })
        };
    }
}
