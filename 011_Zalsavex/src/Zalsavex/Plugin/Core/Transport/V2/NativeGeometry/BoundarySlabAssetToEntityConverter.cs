/*
 * Builds the graph components of a boundary slab asset entity. It declares six parameters and
 * wires an extrude behavior that reads their resolved values and writes the asset's Shape
 * component. It also adds a tessellate behavior and defines two horizontal reference planes whose
 * elevations are parametric expressions over the same parameters. AddGraphComponents is the single
 * entry point, and every helper is a static builder. Parameter names must be spelled identically
 * in the declarations, the extrude inputs, the plane expressions and the thickness map, because
 * each reference is made by name. The FlipExtrudeDirection flag decides which plane gets the host
 * reference id.
 */
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;

public sealed class BoundarySlabAssetToEntityConverter
    : NativeTypeAssetConverter<DomainBoundarySlabAsset>
{
    /// <summary>
    /// Ids used as keys of the reference geometry entries; the parameter map runs thickness from
    /// the host id to the opposite id, so both places must use these constants.
    /// </summary>
    private const uint HostReferenceId = 1;
    private const uint OppositeReferenceId = 2;
    private const string TopPlaneName = "top";
    private const string BottomPlaneName = "bottom";
    /// <summary>
    /// Shared by both planes, so neither face outranks the other by priority.
    /// </summary>
    private const int HostingFacePriority = 10;

    /// <summary>
    /// Rejects assets whose default thickness is NaN, infinite, zero or negative, since that value
    /// becomes the declared thickness default.
    /// </summary>
    protected override bool CanConvert(DomainBoundarySlabAsset asset)
    {
        return asset.DefaultThicknessMeters.IsFinite() && asset.DefaultThicknessMeters > 0;
    }

    protected override void AddGraphComponents(
        List<Component> components,
        DomainBoundarySlabAsset asset,
        ByteString assetIdBytes
    )
    {
        // The asset's FlipExtrudeDirection value feeds both the flag's default and the choice of
        // host plane.
        var extrudeAlongNormal = asset.FlipExtrudeDirection;
        components.Add(
            Component(
                ComponentTypeTags.ParameterDeclarations,
                CreateParameterDeclarations(asset.DefaultThicknessMeters, extrudeAlongNormal)
            )
        );
        components.Add(
            Component(ComponentTypeTags.ExtrudeBoundaryProfileBehavior, CreateExtrudeBehavior(assetIdBytes))
        );
        components.Add(
            Component(
                ComponentTypeTags.TessellateShapeBehavior,
                CreateTessellateShapeBehavior(assetIdBytes)
            )
        );
        components.Add(
            Component(
                ComponentTypeTags.ReferenceGeometryDefinition,
                CreateReferenceGeometryDefinition(assetIdBytes, extrudeAlongNormal)
            )
        );
        components.Add(
            Component(ComponentTypeTags.ReferenceGeometryParameterMapDefinition, CreateParameterMap())
        );
    }

    /// <summary>
    /// Wraps a message as a component by serializing it to bytes under the given type tag.
    /// </summary>
    private static Component Component(int typeTag, IMessage value)
    {
        return new Component { TypeTag = typeTag, Value = value.ToByteString() };
    }

    private static ParameterDeclarations CreateParameterDeclarations(
        double thicknessMeters,
        bool extrudeAlongNormal
    )
    {
        // Keys equal each declaration's name. Workplane and profile are declared by message type
        // name, while the doubles and the bool take default values, with level elevation and
        // offset starting at 0.0.
        return new ParameterDeclarations
        {
            Declarations =
            {
                ["workplane"] = MessageDeclaration(
                    "workplane",
                    "zalsavex.data.geometry.v1.CoordinateSystem3",
                    "Profile frame."
                ),
                ["profile"] = MessageDeclaration(
                    "profile",
                    "zalsavex.data.geometry.v1.MultiClosedRegion2D",
                    "Closed profile with holes."
                ),
                ["thickness"] = DoubleDeclaration(
                    "thickness",
                    "Thickness in meters.",
                    thicknessMeters
                ),
                ["base_level_elev"] = DoubleDeclaration(
                    "base_level_elev",
                    "Level elevation in meters.",
                    0.0
                ),
                ["base_offset"] = DoubleDeclaration("base_offset", "Offset from the level in meters.", 0.0),
                ["flip_extrude_direction"] = BoolDeclaration(
                    "flip_extrude_direction",
                    "Extrude along the normal.",
                    extrudeAlongNormal
                ),
            },
        };
    }

    /// <summary>
    /// Each input points at the resolved value of the same-named parameter on this asset, and the
    /// extruded result goes to the asset's Shape component.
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
            Output = DataReferenceFactory.EntityComponent(assetIdBytes, ComponentTypeTags.Shape),
        };
    }

    private static ReferenceGeometryDefinition CreateReferenceGeometryDefinition(
        ByteString assetIdBytes,
        bool extrudeAlongNormal
    )
    {
        // Top faces up (normal z = 1) and bottom faces down (z = -1), with bottom one clamped
        // thickness under top. Example: level 3.0, offset 0.5, thickness 0.2 and the flag
        // evaluated as 1 give top 3.7 and bottom 3.5. With the flag as 0, top is 3.5 and bottom is
        // 3.3.
        var topEntry = HorizontalPlane(TopPlaneName, TopElevation(assetIdBytes), 1.0);
        var bottomEntry = HorizontalPlane(
            BottomPlaneName,
            Sub(TopElevation(assetIdBytes), ClampedThickness(assetIdBytes)),
            -1.0
        );
        return new ReferenceGeometryDefinition
        {
            Entries =
            {
                [HostReferenceId] = extrudeAlongNormal ? bottomEntry : topEntry,
                [OppositeReferenceId] = extrudeAlongNormal ? topEntry : bottomEntry,
            },
        };
    }

    /// <summary>
    /// One linear mapping ties thickness to the span from the host reference to the opposite
    /// reference.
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
                    Kind = ReferenceGeometryParameterMappingKind.Linear,
                },
            },
        };
    }

    /// <summary>
    /// Builds a plane through (0, 0, elevation) with normal (0, 0, normalZ); only the z origin is
    /// parametric.
    /// </summary>
    private static ReferenceGeometryEntryDefinition HorizontalPlane(
        string name,
        ParametricExpression elevation,
        double normalZ
    )
    {
        return new ReferenceGeometryEntryDefinition
        {
            Name = name,
            Priority = HostingFacePriority,
            Plane = new PlaneDefinition
            {
                OriginNormal = new PlaneUsingOriginNormalDefinition
                {
                    OriginX = Literal(0.0),
                    OriginY = Literal(0.0),
                    OriginZ = elevation,
                    NormalX = Literal(0.0),
                    NormalY = Literal(0.0),
                    NormalZ = Literal(normalZ),
                },
            },
        };
    }

    /// <summary>
    /// Level elevation plus offset, plus the flag times the clamped thickness, so the top rises by
    /// a thickness only when the flag contributes a nonzero factor.
    /// </summary>
    private static ParametricExpression TopElevation(ByteString assetIdBytes)
    {
        var elevation = Binding(ResolvedParameter(assetIdBytes, "base_level_elev"));
        var offset = Binding(ResolvedParameter(assetIdBytes, "base_offset"));
        var sign = Binding(ResolvedParameter(assetIdBytes, "flip_extrude_direction"));
        return Add(Add(elevation, offset), Mul(sign, ClampedThickness(assetIdBytes)));
    }

    /// <summary>
    /// Clamps the bound thickness at zero. A resolved thickness of -0.1 yields 0, which collapses
    /// both planes onto one elevation instead of swapping them.
    /// </summary>
    private static ParametricExpression ClampedThickness(ByteString assetIdBytes)
    {
        var thickness = Binding(ResolvedParameter(assetIdBytes, "thickness"));
        return Max(Literal(0.0), thickness);
    }

    /// <summary>
    /// Add, Sub, Mul and Max are thin wrappers over Binary, and each call builds a new expression
    /// node.
    /// </summary>
    private static ParametricExpression Add(
        ParametricExpression left,
        ParametricExpression right
    )
    {
        return Binary(ParametricOperator.Add, left, right);
    }

    private static ParametricExpression Sub(
        ParametricExpression left,
        ParametricExpression right
    )
    {
        return Binary(ParametricOperator.Sub, left, right);
    }

    private static ParametricExpression Mul(
        ParametricExpression left,
        ParametricExpression right
    )
    {
        return Binary(ParametricOperator.Mul, left, right);
    }

    private static ParametricExpression Max(
        ParametricExpression left,
        ParametricExpression right
    )
    {
        return Binary(ParametricOperator.Max, left, right);
    }

    /// <summary>
    /// Operands keep their order, which matters for Sub: Sub(top, thickness) is top minus
    /// thickness.
    /// </summary>
    private static ParametricExpression Binary(
        ParametricOperator op,
        ParametricExpression left,
        ParametricExpression right
    )
    {
        return new ParametricExpression
        {
            BinaryOp = new ParametricBinaryOp
            {
                Operator = op,
                Left = left,
                Right = right,
            },
        };
    }

    /// <summary>
    /// Declares an optional bool parameter whose default is packed as a BoolValue inside Any.
    /// </summary>
    private static ParameterDeclaration BoolDeclaration(
        string name,
        string description,
        bool defaultValue
    )
    {
        return new ParameterDeclaration
        {
            Name = name,
            Description = description,
            ExpectedType = new Zalsavex.Extension.V1.TypeSpec
            {
                Cardinality = Field.Types.Cardinality.Optional,
                Kind = Field.Types.Kind.TypeBool,
            },
            DefaultValue = Any.Pack(new BoolValue { Value = defaultValue }),
        };
    }
}
