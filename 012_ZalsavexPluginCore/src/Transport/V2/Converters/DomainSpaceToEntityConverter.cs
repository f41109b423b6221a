/*
 * Publishes a DomainSpace as a room by supplying the per-space values that the
 * ExtrudedProfileInstanceConverter base requests. The room is an instance of the standard library
 * Room asset. Its profile loops come from the space and are extruded by the space height from its
 * level, with a base offset and a flipped direction. Its workplane is an identity workplane. The
 * converter also adds a "number" parameter binding and a light-blue tint at 25% opacity tagged as
 * an IFC space. A configured library model is mandatory; Validate throws without one.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public sealed class DomainSpaceToEntityConverter : ExtrudedProfileInstanceConverter<DomainSpace>
{
    /// <summary>
    /// The RGB values on a 0 to 1 scale give a pale blue. The opacity lets the room read as a
    /// translucent volume.
    /// </summary>
    private const double RoomOpacity = 0.25;
    private const double TintRed = 0.6;
    private const double TintGreen = 0.8;
    private const double TintBlue = 1.0;

    private readonly StandardLibraryModel library;

    public DomainSpaceToEntityConverter(StandardLibraryModel library)
    {
        this.library = library;
    }

    protected override StandardLibraryModel? Library => this.library;

    protected override bool IncludeAssignedName => false;

    protected override bool SkipInvalidCurves => true;

    protected override void Validate(DomainSpace space)
    {
        // The field is a non-nullable model, so this check fails only when IsConfigured is false.
        var library = this.Library;
        if (library is not { IsConfigured: true })
        {
            throw new InvalidOperationException("The Standard Library model is required to publish a room.");
        }
    }

    protected override Guid GetReferenceAssetId(DomainSpace space)
        => StandardLibraryAssets.RoomId;

    /// <summary>
    /// Spaces without a level entity are not converted at all, since the level supplies the
    /// extrusion base.
    /// </summary>
    protected override bool CanConvert(DomainSpace space) => space.LevelEntityId != Guid.Empty;

    protected override IReadOnlyList<IReadOnlyList<DomainCurveGeometry>> GetProfileLoops(DomainSpace space)
        => space.Profile;

    protected override Zalsavex.Plugin.Core.Domain.Geometry.DomainWorkplane? GetCurveWorkplane(DomainSpace space)
        => null;

    protected override IMessage CreateWorkplane(DomainSpace space)
        => CreateIdentityWorkplane();

    protected override double GetThicknessMeters(DomainSpace space) => space.HeightMeters;

    protected override double GetBaseOffsetMeters(DomainSpace space) => space.BaseOffsetMeters;

    /// <summary>
    /// Always true, so every room extrudes in the flipped direction regardless of the space's data.
    /// </summary>
    protected override bool GetFlipExtrudeDirection(DomainSpace space) => true;

    protected override Guid GetBaseLevelEntityId(DomainSpace space) => space.LevelEntityId;

    protected override void AddBindings(ParameterBindingsBehavior behavior, DomainSpace space)
    {
        // A null number is bound as an empty string, so the "number" binding is always present.
        behavior.Bindings["number"] = Literal(Any.Pack(new StringValue
        {
            Value = space.Number ?? string.Empty,
        }));
    }

    protected override void AddComponents(List<Component> components, DomainSpace space)
    {
        components.Add(new()
        {
            TypeTag = ComponentTypeTags.Color,
            Value = GrpcComponentFactory.CreateColor(new DomainBaseColor
            {
                R = TintRed,
                G = TintGreen,
                B = TintBlue,
            }).ToByteString(),
        });
        components.Add(new()
        {
            TypeTag = ComponentTypeTags.Opacity,
            Value = GrpcComponentFactory.CreateOpacity(RoomOpacity).ToByteString(),
        });
        components.Add(new()
        {
            TypeTag = ComponentTypeTags.ForeignProperties,
            Value = GrpcComponentFactory.CreateForeignProperties(space.Properties).ToByteString(),
        });
        components.Add(new()
        {
            TypeTag = ComponentTypeTags.IfcValue,
            Value = new Zalsavex.Data.External.V1.IfcValue
            {
                Value = Zalsavex.Data.External.V1.Ifc.Space,
            }.ToByteString(),
        });
    }

    /// <summary>
    /// Origin is left at its default zero values, and only the X and Z axes are set, each as a unit
    /// vector along its own axis.
    /// </summary>
    private static Zalsavex.Data.Geometry.V1.CoordinateSystem3 CreateIdentityWorkplane()
        => new()
        {
            Origin = new Zalsavex.Data.Geometry.V1.Point3(),
            XAxis = new UnitVector3 { X = 1, Y = 0, Z = 0 },
            ZAxis = new UnitVector3 { X = 0, Y = 0, Z = 1 },
        };
}
