/*
 * Builds a wall type asset's parametric pipeline as a set of components, all pointing back at the
 * same asset entity. The base converter adds the identity components, and then AddGraphComponents
 * adds the parameter declarations and the behaviors that read them. The compose behavior turns the
 * workplane, level and offset parameters into a ResolvedWallSweepInputs component. The sweep
 * behavior reads that component's coordinate system and height, together with the resolved width
 * and curve, and writes a Shape. The inherited tessellation behavior meshes that Shape, and the
 * reference geometry definition derives named planes from the same resolved inputs.
 */
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry
{
    /// <summary>
    /// Writes <see cref="DomainParametricWallAsset"/> descriptors as protocol entities that use the
    /// built-in native parametric wall semantics.
    /// </summary>
    public sealed class ParametricWallAssetToEntityConverter : NativeTypeAssetConverter<DomainParametricWallAsset>
    {
        /// <summary>
        /// Keys of the ReferenceGeometryDefinition.Entries map, one for each named plane below;
        /// each id is paired with the plane name in the same position of the list.
        /// </summary>
        private const uint StartReferenceId = 1;
        private const uint EndReferenceId = 2;
        private const uint CenterReferenceId = 3;
        private const uint LeftFaceReferenceId = 4;
        private const uint RightFaceReferenceId = 5;
        private const uint TopReferenceId = 6;
        private const uint BottomReferenceId = 7;
        private const string StartPlaneName = "start";
        private const string EndPlaneName = "end";
        private const string CenterPlaneName = "center";
        private const string LeftFacePlaneName = "left_face";
        private const string RightFacePlaneName = "right_face";
        private const string TopPlaneName = "top";
        private const string BottomPlaneName = "bottom";
        /// <summary>
        /// Field numbers inside the ResolvedWallSweepInputs message that the compose behavior
        /// writes: field 1 holds the coordinate system and field 2 the height. The sweep behavior
        /// and the reference planes read those fields by number, so both must match that message's
        /// schema.
        /// </summary>
        private const uint ResolvedWallSweepInputsCoordinateSystemField = 1;
        private const uint ResolvedWallSweepInputsHeightField = 2;
        /// <summary>
        /// Every plane entry uses priority 100 except the center plane, which uses 10.
        /// </summary>
        private const int DefaultReferencePriority = 100;
        private const int HostingHintPriority = 10;

        /// <inheritdoc />
        protected override void AddGraphComponents(List<Component> components, DomainParametricWallAsset asset, ByteString assetIdBytes)
        {
            // Each behavior refers to its inputs and outputs through data references on
            // assetIdBytes, so all five components describe one self-contained graph on this asset
            // entity.
            components.Add(Component(ComponentTypeTags.ParameterDeclarations,
                CreateParameterDeclarations(asset.DefaultWidthMeters)));
            components.Add(Component(ComponentTypeTags.ComposeParametricWallSweepInputsBehavior,
                CreateComposeBehavior(assetIdBytes)));
            components.Add(Component(ComponentTypeTags.SweepWidthHeightAlongCurveBehavior,
                CreateSweepBehavior(assetIdBytes)));
            components.Add(Component(ComponentTypeTags.TessellateShapeBehavior,
                CreateTessellateShapeBehavior(assetIdBytes)));
            components.Add(Component(ComponentTypeTags.ReferenceGeometryDefinition,
                CreateReferenceGeometryDefinition(assetIdBytes)));
        }

        /// <summary>
        /// Packs any protobuf message as a component by storing its serialized bytes under the
        /// given type tag.
        /// </summary>
        private static Component Component(int typeTag, Google.Protobuf.IMessage value)
        {
            return new Component { TypeTag = typeTag, Value = value.ToByteString() };
        }

        /// <summary>
        /// The map keys must be the same strings that ResolvedParameter looks up in the behaviors
        /// below, because a renamed key would leave that binding without a value.
        /// </summary>
        private static ParameterDeclarations CreateParameterDeclarations(double defaultWidthMeters)
        {
            ParameterDeclarations declarations = new ParameterDeclarations();
            // Only width takes its default from the asset descriptor; for example,
            // DefaultWidthMeters = 0.2 gives the width declaration a default of 0.2.
            declarations.Declarations["width"] = DoubleDeclaration("width", "Wall width in meters.", defaultWidthMeters);
            declarations.Declarations["curve"] = MessageDeclaration("curve", "zalsavex.data.geometry.v1.Curve2",
                "Wall centerline in workplane space.");
            declarations.Declarations["workplane"] = MessageDeclaration("workplane", "zalsavex.data.geometry.v1.CoordinateSystem3",
                "Horizontal workplane at the wall base.");
            // These double declarations omit the default argument, so their default is 0, which
            // matches the unattached case the descriptions mention.
            declarations.Declarations["base_level_elev"] = DoubleDeclaration("base_level_elev",
                "Base level elevation in meters (literal 0 when unattached).");
            declarations.Declarations["base_offset"] = DoubleDeclaration("base_offset",
                "Offset above the base level elevation in meters.");
            declarations.Declarations["top_level_elev"] = DoubleDeclaration("top_level_elev",
                "Top level elevation in meters (literal 0 when unattached).");
            declarations.Declarations["top_offset"] = DoubleDeclaration("top_offset",
                "Top offset in meters relative to the top attachment.");
            // The string default "unattachedUp" is packed as a StringValue, while the other
            // defaults are DoubleValue or, for curve and workplane, absent.
            declarations.Declarations["top_attachment_mode"] = StringDeclaration("top_attachment_mode",
                "Top attachment mode: unattachedUp or levelAbove.",
                "unattachedUp");
            return declarations;
        }

        /// <summary>
        /// Reads six resolved parameters and writes the combined result to this asset's
        /// ResolvedWallSweepInputs component. The sweep behavior and the top reference plane depend
        /// on that output.
        /// </summary>
        private static ComposeParametricWallSweepInputsBehavior CreateComposeBehavior(Google.Protobuf.ByteString assetIdBytes)
        {
            return new ComposeParametricWallSweepInputsBehavior
            {
                Workplane = ResolvedParameter(assetIdBytes, "workplane"),
                BaseLevelElev = ResolvedParameter(assetIdBytes, "base_level_elev"),
                BaseOffset = ResolvedParameter(assetIdBytes, "base_offset"),
                TopLevelElev = ResolvedParameter(assetIdBytes, "top_level_elev"),
                TopOffset = ResolvedParameter(assetIdBytes, "top_offset"),
                TopAttachmentMode = ResolvedParameter(assetIdBytes, "top_attachment_mode"),
                Output = DataReferenceFactory.EntityComponent(assetIdBytes, ComponentTypeTags.ResolvedWallSweepInputs)
            };
        }

        /// <summary>
        /// The sweep takes width and curve straight from the resolved parameters, but takes height
        /// and coordinate system from the composed ResolvedWallSweepInputs. Its Shape output is the
        /// input of the TessellateShapeBehavior added next.
        /// </summary>
        private static SweepWidthHeightAlongCurveBehavior CreateSweepBehavior(Google.Protobuf.ByteString assetIdBytes)
        {
            return new SweepWidthHeightAlongCurveBehavior
            {
                Width = ResolvedParameter(assetIdBytes, "width"),
                Height = DataReferenceFactory.EntityField(assetIdBytes, ComponentTypeTags.ResolvedWallSweepInputs,
                    [ResolvedWallSweepInputsHeightField]),
                Curve = ResolvedParameter(assetIdBytes, "curve"),
                CoordinateSystem = DataReferenceFactory.EntityField(assetIdBytes, ComponentTypeTags.ResolvedWallSweepInputs,
                    [ResolvedWallSweepInputsCoordinateSystemField]),
                Output = DataReferenceFactory.EntityComponent(assetIdBytes, ComponentTypeTags.Shape)
            };
        }

        /// <summary>
        /// All seven entries share one curve reference and one coordinate-system reference, and the
        /// Clone calls inside the helpers give each entry its own copy.
        /// </summary>
        private static ReferenceGeometryDefinition CreateReferenceGeometryDefinition(Google.Protobuf.ByteString assetIdBytes)
        {
            DataReference curve = ResolvedParameter(assetIdBytes, "curve");
            DataReference coordinateSystem = DataReferenceFactory.EntityField(assetIdBytes, ComponentTypeTags.ResolvedWallSweepInputs,
                [ResolvedWallSweepInputsCoordinateSystemField]);
            DataReference height = DataReferenceFactory.EntityField(assetIdBytes, ComponentTypeTags.ResolvedWallSweepInputs,
                [ResolvedWallSweepInputsHeightField]);
            // The face offset is half the wall width, computed when the expression is evaluated.
            // For example, width 0.3 gives +0.15 for the left face and −0.15 for the right face,
            // so the two faces lie symmetrically about the centerline at offset 0.
            ParametricExpression thicknessHalf = Divide(Binding(ResolvedParameter(assetIdBytes, "width")), 2);
            ParametricExpression thicknessNegativeHalf = Negate(thicknessHalf);

            return new ReferenceGeometryDefinition
            {
                Entries =
                {
                    [StartReferenceId] = CurveLocationPlane(StartPlaneName, DefaultReferencePriority, curve, coordinateSystem,
                        CurveLocationDefinition.Types.NamedLocation.Start),
                    [EndReferenceId] = CurveLocationPlane(EndPlaneName, DefaultReferencePriority, curve, coordinateSystem,
                        CurveLocationDefinition.Types.NamedLocation.End),
                    [CenterReferenceId] = CurveBasedOffset(CenterPlaneName, HostingHintPriority, curve, coordinateSystem, Literal(0)),
                    [LeftFaceReferenceId] = CurveBasedOffset(LeftFacePlaneName, DefaultReferencePriority, curve, coordinateSystem, thicknessHalf),
                    [RightFaceReferenceId] = CurveBasedOffset(RightFacePlaneName, DefaultReferencePriority, curve, coordinateSystem, thicknessNegativeHalf),
                    [TopReferenceId] = CurveLocationZOffsetPlane(TopPlaneName, DefaultReferencePriority, curve, coordinateSystem, Binding(height),
                        PlaneUsingCurveLocationZOffsetDefinition.Types.NormalDirection.PositiveZ),
                    [BottomReferenceId] = CurveLocationZOffsetPlane(BottomPlaneName, DefaultReferencePriority, curve, coordinateSystem, Literal(0),
                        PlaneUsingCurveLocationZOffsetDefinition.Types.NormalDirection.NegativeZ)
                }
            };
        }

        /// <summary>
        /// Builds a plane placed at a named location on the curve (Start or End here), evaluated in
        /// the composed coordinate system.
        /// </summary>
        private static ReferenceGeometryEntryDefinition CurveLocationPlane(
            string name,
            int priority,
            DataReference curve,
            DataReference coordinateSystem,
            CurveLocationDefinition.Types.NamedLocation location)
        {
            return new ReferenceGeometryEntryDefinition
            {
                Name = name,
                Priority = priority,
                Plane = new PlaneDefinition
                {
                    UsingCurveLocation = new PlaneUsingCurveLocationDefinition
                    {
                        Curve = CurveInput(curve),
                        CoordinateSystem = CoordinateSystemInput(coordinateSystem),
                        Location = new CurveLocationDefinition { NamedLocation = location }
                    }
                }
            };
        }

        /// <summary>
        /// Builds an entry with two alternative cases driven by the same offset: a plane offset
        /// from the curve as a line, and a cylinder whose radius is offset from the curve's radius.
        /// Each case receives its own clone of the offset, so the two cases never share one
        /// expression object.
        /// </summary>
        private static ReferenceGeometryEntryDefinition CurveBasedOffset(
            string name,
            int priority,
            DataReference curve,
            DataReference coordinateSystem,
            ParametricExpression offset)
        {
            return new ReferenceGeometryEntryDefinition
            {
                Name = name,
                Priority = priority,
                CurveBased = new CurveBasedGeometryDefinition
                {
                    Cases =
                    {
                        new CurveBasedGeometryCase
                        {
                            LineOffset = new PlaneUsingLineOffsetDefinition
                            {
                                Curve = CurveInput(curve),
                                CoordinateSystem = CoordinateSystemInput(coordinateSystem),
                                Offset = offset.Clone()
                            }
                        },
                        new CurveBasedGeometryCase
                        {
                            CircleRadius = new CylinderUsingCurveRadiusDefinition
                            {
                                Curve = CurveInput(curve),
                                CoordinateSystem = CoordinateSystemInput(coordinateSystem),
                                RadiusOffset = offset.Clone()
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds a plane at the curve's midpoint, shifted along Z by zOffset. The top plane uses
        /// the composed height with a +Z normal, and the bottom plane uses literal 0 with a −Z
        /// normal, so the two planes face away from each other. zOffset is assigned without
        /// cloning, and each caller passes a freshly built expression.
        /// </summary>
        private static ReferenceGeometryEntryDefinition CurveLocationZOffsetPlane(
            string name,
            int priority,
            DataReference curve,
            DataReference coordinateSystem,
            ParametricExpression zOffset,
            PlaneUsingCurveLocationZOffsetDefinition.Types.NormalDirection normalDirection)
        {
            return new ReferenceGeometryEntryDefinition
            {
                Name = name,
                Priority = priority,
                Plane = new PlaneDefinition
                {
                    UsingCurveLocationZOffset = new PlaneUsingCurveLocationZOffsetDefinition
                    {
                        Curve = CurveInput(curve),
                        CoordinateSystem = CoordinateSystemInput(coordinateSystem),
                        Location = new CurveLocationDefinition { NamedLocation = CurveLocationDefinition.Types.NamedLocation.Midpoint },
                        ZOffset = zOffset,
                        NormalDirection = normalDirection
                    }
                }
            };
        }

        /// <summary>
        /// Clones the reference because the shared curve reference is used in many entries.
        /// </summary>
        private static Curve2Input CurveInput(DataReference curve)
        {
            return new Curve2Input { DataRef = curve.Clone() };
        }

        private static CoordinateSystem3Input CoordinateSystemInput(DataReference coordinateSystem)
        {
            return new CoordinateSystem3Input { DataRef = coordinateSystem.Clone() };
        }

        /// <summary>
        /// Wraps a clone of the operand, so the negated half-width and the positive half-width used
        /// by the left face stay separate objects.
        /// </summary>
        private static ParametricExpression Negate(ParametricExpression operand)
        {
            return new ParametricExpression
            {
                Neg = operand.Clone()
            };
        }

        /// <summary>
        /// Builds left / right with the divisor as a literal; left is stored as given, not cloned.
        /// </summary>
        private static ParametricExpression Divide(ParametricExpression left, double right)
        {
            return new ParametricExpression
            {
                BinaryOp = new ParametricBinaryOp
                {
                    Operator = ParametricOperator.Div,
                    Left = left,
                    Right = Literal(right)
                }
            };
        }

        /// <summary>
        /// Same structure as the base class's DoubleDeclaration, but with a string kind and a
        /// packed StringValue default.
        /// </summary>
        private static Zalsavex.Data.Model.V1.ParameterDeclaration StringDeclaration(string name, string description, string defaultValue)
        {
            return new Zalsavex.Data.Model.V1.ParameterDeclaration
            {
                Name = name,
                Description = description,
                ExpectedType = new Zalsavex.Extension.V1.TypeSpec
                {
                    Cardinality = Field.Types.Cardinality.Optional,
                    Kind = Field.Types.Kind.TypeString
                },
                DefaultValue = Any.Pack(new StringValue { Value = defaultValue })
            };
        }
    }
}
