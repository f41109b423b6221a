/*
 * Builds a room entity from a DomainSpace by supplying the per-space values that the
 * ExtrudedProfileInstanceConverter base asks for. The space's profile loops are the shape, its
 * height is the thickness and its base offset and level id place it, with an identity workplane
 * and a flipped extrusion direction. Every room references the Standard Library room asset, binds
 * the space number as the "number" parameter, and carries a fixed pale-blue tint, an opacity, the
 * space's foreign properties and an IFC space tag. Validate rejects conversion unless the Standard
 * Library model is configured, and CanConvert skips spaces without a level.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.External.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>
/// Converts a native spatial <see cref="DomainSpace"/> into a room Zalsavex.Entity. The room
/// is extruded from its profile loops to the space's height and references the shared
/// room asset of the Standard Library.
/// </summary>
public sealed class DomainSpaceToEntityConverter : ExtrudedProfileInstanceConverter<DomainSpace>
{
    /// <summary>
    /// Opacity of the room.
    /// </summary>
    private const double RoomOpacity = 0.25;

    /// <summary>
    /// Room tint – a pale blue.
    /// </summary>
    private const double TintRed = 0.6;
    /// <summary>
    /// Together with TintRed these form the room colour that AddComponents passes to CreateColor.
    /// </summary>
    private const double TintGreen = 0.8;
    private const double TintBlue = 1.0;

    /// <summary>
    /// The library model is exposed through the Library override and checked in Validate.
    /// </summary>
    private readonly StandardLibraryModel library;

    /// <summary>
    /// Creates a converter that references the room asset registered in the given
    /// Standard Library model.
    /// </summary>
    /// <param name="library">The Standard Library model holding the shared room asset.</param>
    public DomainSpaceToEntityConverter(StandardLibraryModel library)
    {
        // The library is stored without a null check, so a null model only surfaces later, when
        // Validate throws.
        this.library = library;
    }

    /// <inheritdoc />
    protected override StandardLibraryModel? Library => library;

    /// <inheritdoc />
    protected override bool IncludeAssignedName => false;

    /// <inheritdoc />
    protected override bool SkipInvalidCurves => true;

    /// <inheritdoc />
    protected override void Validate(DomainSpace space)
    {
        // The property pattern fails both for a null library and for one whose IsConfigured is
        // false, so either case throws.
        if (Library is not { IsConfigured: true })
        {
            throw new InvalidOperationException(
                "The Standard Library model is required to publish a room.");
        }
    }

    /// <inheritdoc />
    protected override Guid GetReferenceAssetId(DomainSpace space)
    {
        // The space is ignored here, so every room points at the same shared room asset id.
        return StandardLibraryAssets.RoomId;
    }

    /// <inheritdoc />
    protected override bool CanConvert(DomainSpace space)
    {
        // An empty Guid means the space has no level, and such spaces are not converted.
        return space.LevelEntityId != Guid.Empty;
    }

    /// <inheritdoc />
    protected override IReadOnlyList<IReadOnlyList<DomainCurveGeometry>> GetProfileLoops(DomainSpace space)
    {
        // The profile is returned as is, with each inner list being one loop of curves.
        return space.Profile;
    }

    /// <inheritdoc />
    protected override DomainWorkplane? GetCurveWorkplane(DomainSpace space)
    {
        // No DomainWorkplane is given for the curves of any space.
        return null;
    }

    /// <inheritdoc />
    protected override IMessage CreateWorkplane(DomainSpace space)
    {
        return CreateIdentityWorkplane();
    }

    /// <inheritdoc />
    protected override double GetThicknessMeters(DomainSpace space)
    {
        // The space height becomes the extrusion thickness, so a space 3.0 m tall yields a
        // thickness of 3.0.
        return space.HeightMeters;
    }

    /// <inheritdoc />
    protected override double GetBaseOffsetMeters(DomainSpace space)
    {
        return space.BaseOffsetMeters;
    }

    /// <inheritdoc />
    protected override bool GetFlipExtrudeDirection(DomainSpace space)
    {
        // The extrusion direction is flipped for every space, whatever its data.
        return true;
    }

    /// <inheritdoc />
    protected override Guid GetBaseLevelEntityId(DomainSpace space)
    {
        return space.LevelEntityId;
    }

    /// <inheritdoc />
    protected override void AddBindings(ParameterBindingsBehavior behavior, DomainSpace space)
    {
        // A null Number is sent as an empty string, so the "number" binding is always present.
        behavior.Bindings["number"] = Literal(Any.Pack(new StringValue { Value = space.Number ?? string.Empty }));
    }

    /// <inheritdoc />
    protected override void AddComponents(List<Component> components, DomainSpace space)
    {
        // Four components are appended in a fixed order: colour, opacity, foreign properties and
        // IFC space.
        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.Color,
            Value = GrpcComponentFactory.CreateColor(new DomainBaseColor
            {
                R = TintRed,
                G = TintGreen,
                B = TintBlue,
            }).ToByteString(),
        });

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.Opacity,
            Value = GrpcComponentFactory.CreateOpacity(RoomOpacity).ToByteString(),
        });

        // Custom properties captured on the space are passed through unchanged.
        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.ForeignProperties,
            Value = GrpcComponentFactory.CreateForeignProperties(space.Properties).ToByteString(),
        });

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.IfcValue,
            Value = new IfcValue { Value = Ifc.Space }.ToByteString(),
        });
    }

    /// <summary>
    /// Origin is a default Point3, whose coordinates are the proto3 zero defaults, with X along +X
    /// and Z along +Z. No Y axis is set.
    /// </summary>
    private static CoordinateSystem3 CreateIdentityWorkplane()
    {
        return new CoordinateSystem3
        {
            Origin = new Point3(),
            XAxis = new UnitVector3 { X = 1.0, Y = 0.0, Z = 0.0 },
            ZAxis = new UnitVector3 { X = 0.0, Y = 0.0, Z = 1.0 },
        };
    }
}
