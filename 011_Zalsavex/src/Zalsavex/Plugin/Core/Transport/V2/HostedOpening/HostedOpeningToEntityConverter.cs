/*
 * Builds the Entity that publishes a hosted opening in a wall, as a list of typed components whose
 * values are serialized protobuf messages. ToEntity validates the opening, then adds references to
 * a Standard Library opening asset, membership, names, parameter bindings, hosting, cut geometry
 * and a front reference plane. A level reference and external properties are added only when
 * present. The helpers are tied together by keys: parameters bound in CreateParameterBindings are
 * read back by name through ThisEntityResolvedParameter, and the hosting mate uses the key of the
 * plane entry defined on the same entity.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Transport.V2.HostedOpening;

internal static class HostedOpeningToEntityConverter {
    /// <summary>
    /// Name and priority of the single reference plane entry written by CreateFrontPlaneDefinition.
    /// </summary>
    private const string FrontReferenceName = "front";
    private const int FrontPlanePriority = 100;

    public static Entity ToEntity(
        DomainHostedOpening opening,
        Guid modelAssetId,
        StandardLibraryModel library) {
        // Invalid input returns null rather than throwing: a missing opening, an empty object or
        // host wall id, or a width, height or wall thickness of zero or less.
        if (opening == null ||
            opening.ObjectId == Guid.Empty ||
            opening.HostWallEntityId == Guid.Empty ||
            opening.WidthMeters <= 0 ||
            opening.HeightMeters <= 0 ||
            opening.WallThicknessMeters <= 0) {
            return null;
        }

        // A library that is not configured throws instead, and this is checked only after the
        // opening itself has passed validation.
        if (!library.IsConfigured) {
            throw new InvalidOperationException(
                "The Standard Library model is required to publish an opening.");
        }

        // Serialized once and shared by the hosting and cut behaviors, which both point at the
        // host wall.
        ByteString hostWallIdBytes = opening.HostWallEntityId.ToByteString();
        // With no parent, Guid.Empty is passed along with modelAssetId to compute the Member
        // target.
        Guid parentObjectId = PersistenceModelIdHelper
            .ToZalsavex2InstanceParentObjectId(opening.ParentObjectId ?? Guid.Empty, modelAssetId);
        // One name fills both DefaultName and AssignedName, with "Opening" used when Name is null.
        string entityName = opening.Name ?? "Opening";
        var components = new List<Component> {
            new Component {
                // Instance and SourceAsset carry identical references: the opening asset entity
                // within the configured library model and version.
                TypeTag = ComponentTypeTags.Instance,
                Value = new Instance {
                    Entity = CreateAssetReference(),
                    Model = CreateLibraryModelReference(library)
                }.ToByteString()
            },
            new Component {
                TypeTag = ComponentTypeTags.SourceAsset,
                Value = new SourceAsset {
                    Entity = CreateAssetReference(),
                    Model = CreateLibraryModelReference(library)
                }.ToByteString()
            },
            new Component {
                TypeTag = ComponentTypeTags.Member,
                Value = GrpcRelationshipFactory.CreateMember(parentObjectId).ToByteString()
            },
            new Component {
                TypeTag = ComponentTypeTags.DefaultName,
                Value = new DefaultName { Name = entityName }.ToByteString()
            },
            new Component {
                TypeTag = ComponentTypeTags.AssignedName,
                Value = new AssignedName { Name = entityName }.ToByteString()
            },
            new Component {
                TypeTag = ComponentTypeTags.ParameterBindingsBehavior,
                Value = CreateParameterBindings(opening, library).ToByteString()
            },
            new Component {
                TypeTag = ComponentTypeTags.HostedBehavior,
                Value = CreateHostedBehavior(hostWallIdBytes).ToByteString()
            },
            new Component {
                TypeTag = ComponentTypeTags.CutGeometryBehavior,
                Value = CreateCutGeometryBehavior(hostWallIdBytes).ToByteString()
            },
            new Component {
                TypeTag = ComponentTypeTags.ReferenceGeometryDefinition,
                Value = CreateFrontPlaneDefinition().ToByteString()
            }
        };

        // Without a level id, no PlanarReference component is added, and the sill level elevation
        // binding falls back to a literal 0.
        if (opening.LevelEntityId != Guid.Empty) {
            components.Add(new Component {
                TypeTag = ComponentTypeTags.PlanarReference,
                Value = GrpcRelationshipFactory
                    .CreatePlanarReference(opening.LevelEntityId).ToByteString()
            });
        }

        // External properties, when present, append their own components after the fixed ones.
        opening.ExternalProperties?.ToComponents(components);

        return new Entity {
            EntityId = opening.ObjectId.ToByteString(),
            Components = { components }
        };
    }

    private static ParameterBindingsBehavior CreateParameterBindings(
        DomainHostedOpening opening,
        StandardLibraryModel library) {
        // Declarations point at the opening asset's ParameterDeclarations in the library model,
        // while Resolved points at this entity's own ResolvedParameters component.
        DataReference declarations = DataReferenceFactory.EntityComponent(
            StandardLibraryAssets.OpeningSimpleId.ToByteString(),
            ComponentTypeTags.ParameterDeclarations);
        declarations.Model = CreateLibraryModelReference(library);

        var behavior = new ParameterBindingsBehavior {
            Declarations = declarations,
            Resolved = DataReferenceFactory.ThisEntityComponent(ComponentTypeTags.ResolvedParameters)
        };

        MapField<string, ParameterBinding> bindings = behavior.Bindings;
        bindings["width"] = LiteralDoubleBinding(opening.WidthMeters);
        bindings["height"] = LiteralDoubleBinding(opening.HeightMeters);
        bindings["wall_thickness"] = LiteralDoubleBinding(opening.WallThicknessMeters);
        // The cut runs along the face normal's XY part scaled by wall thickness, with Z forced to
        // 0; normal (0,1) and thickness 0.2 give (0,0.2,0).
        bindings["cut_extrusion"] = new ParameterBinding {
            Value = Any.Pack(new Vector3 {
                X = opening.FaceNormalX * opening.WallThicknessMeters,
                Y = opening.FaceNormalY * opening.WallThicknessMeters,
                Z = 0.0
            })
        };
        // The position on the host surface is stored as a (U,V) pair in a Point2.
        bindings["host_surface_parametric_coordinate"] = new ParameterBinding {
            Value = Any.Pack(new Point2 {
                X = opening.HostU,
                Y = opening.HostV
            })
        };
        bindings["sill_level_elev"] = CreateLevelElevationBinding(opening.LevelEntityId);
        bindings["sill_height"] = LiteralDoubleBinding(opening.SillHeightMeters);

        return behavior;
    }

    private static ParameterBinding CreateLevelElevationBinding(Guid levelEntityId) {
        if (levelEntityId == Guid.Empty) {
            return LiteralDoubleBinding(0.0);
        }

        ByteString levelEntityIdBytes = levelEntityId.ToByteString();
        // With a level, the binding is a data reference to the level entity's RelativeElevation
        // field rather than a copied literal.
        return new ParameterBinding {
            DataRef = DataReferenceFactory.EntityField(
                levelEntityIdBytes,
                ComponentTypeTags.RelativeElevation,
                ComponentTypeTags.RelativeElevationField)
        };
    }

    private static HostedBehavior CreateHostedBehavior(ByteString hostWallIdBytes) {
        // The 10 used for MatingReference matches the key of the front plane entry in
        // CreateFrontPlaneDefinition, so the two must change together.
        return new HostedBehavior {
            HostSurface = DataReferenceFactory.EntityMapUintValue(
                hostWallIdBytes,
                ComponentTypeTags.ReferenceGeometry,
                1u,
                3u),
            MatingReference = DataReferenceFactory.ThisEntityMapUintValue(
                ComponentTypeTags.ReferenceGeometry,
                1u,
                10u),
            ParametricCoordinate = ThisEntityResolvedParameter(
                "host_surface_parametric_coordinate"),
            AbsoluteTransform = DataReferenceFactory.ThisEntityComponent(
                ComponentTypeTags.Isometry)
        };
    }

    private static CutGeometryBehavior CreateCutGeometryBehavior(ByteString hostWallIdBytes) {
        // Targets the host wall's Shape and reuses this entity's Isometry as the cut transform;
        // extrusion and profile size come from the resolved parameters bound in
        // CreateParameterBindings.
        return new CutGeometryBehavior {
            TargetGeometry = DataReferenceFactory.EntityComponent(
                hostWallIdBytes,
                ComponentTypeTags.Shape),
            CutTransform = DataReferenceFactory.ThisEntityComponent(ComponentTypeTags.Isometry),
            Extrusion = ThisEntityResolvedParameter("cut_extrusion"),
            ProfileWidth = ThisEntityResolvedParameter("width"),
            ProfileHeight = ThisEntityResolvedParameter("height")
        };
    }

    private static ReferenceGeometryDefinition CreateFrontPlaneDefinition() {
        // All coordinates are literal expressions, so the plane stays fixed in the entity's local
        // frame; its U axis is +X.
        return new ReferenceGeometryDefinition {
            Entries = {
                // The entry name is “front”; the plane passes through the local origin with normal -z.
                [10] = new ReferenceGeometryEntryDefinition {
                    Name = FrontReferenceName,
                    Priority = FrontPlanePriority,
                    Plane = new PlaneDefinition {
                        OriginNormal = new PlaneUsingOriginNormalDefinition {
                            OriginX = Literal(0.0),
                            OriginY = Literal(0.0),
                            OriginZ = Literal(0.0),
                            NormalX = Literal(0.0),
                            NormalY = Literal(0.0),
                            NormalZ = Literal(-1.0),
                            AxisUX = Literal(1.0),
                            AxisUY = Literal(0.0),
                            AxisUZ = Literal(0.0)
                        }
                    }
                }
            }
        };
    }

    private static EntityReference CreateAssetReference() {
        return new EntityReference {
            EntityId = StandardLibraryAssets.OpeningSimpleId.ToByteString()
        };
    }

    private static ModelReference CreateLibraryModelReference(
        StandardLibraryModel library) {
        // Records the library model's version alongside its id.
        return new ModelReference {
            ModelId = library.ModelId.ToByteString(),
            ModelVersion = library.ModelVersion
        };
    }

    private static DataReference ThisEntityResolvedParameter(
        string parameterName) {
        // Names passed here must match keys set in CreateParameterBindings:
        // host_surface_parametric_coordinate, cut_extrusion, width and height.
        return DataReferenceFactory.ThisEntityMapValue(
            ComponentTypeTags.ResolvedParameters,
            1u,
            parameterName);
    }

    private static ParameterBinding LiteralDoubleBinding(double meters) {
        // The value is packed as a DoubleValue inside Any exactly as received; no unit conversion
        // happens here.
        return new ParameterBinding {
            Value = Any.Pack(new DoubleValue { Value = meters })
        };
    }

    private static ParametricExpression Literal(double value) {
        return new ParametricExpression { Literal = value };
    }
}
