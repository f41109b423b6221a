/*
 * Supplies the slab-specific inputs that ExtrudedProfileInstanceConverter turns into parameter
 * bindings: profile loops, workplane, thickness, base offset, flip flag, base level id and
 * referenced asset id. It then adds a planar reference to the base level.
 */
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Geometry;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;

public sealed class BoundarySlabToEntityConverter : ExtrudedProfileInstanceConverter<DomainBoundarySlab>
{
    protected override Guid GetReferenceAssetId(DomainBoundarySlab slab) => slab.ReferenceAssetId;

    protected override bool CanConvert(DomainBoundarySlab slab)
    {
        // Requires a non-empty level id, a workplane, a finite positive thickness and a finite
        // offset; thickness 0 or a NaN offset rejects the slab.
        return slab.BaseLevelEntityId != Guid.Empty
            && slab.Workplane is not null
            && MathExtensions.IsFinite(slab.ThicknessMeters)
            && slab.ThicknessMeters > 0
            && MathExtensions.IsFinite(slab.BaseOffsetMeters);
    }

    protected override IReadOnlyList<IReadOnlyList<DomainCurveGeometry>>? GetProfileLoops(DomainBoundarySlab slab)
    {
        return ((DomainExtrudedProfile)slab).Profile;
    }

    protected override Domain.Geometry.DomainWorkplane? GetCurveWorkplane(DomainBoundarySlab slab)
    {
        return slab.Workplane;
    }

    protected override IMessage? CreateWorkplane(DomainBoundarySlab slab)
    {
        if (slab.Workplane is not null)
        {
            // Only the CoordinateSystem message of the sketch-plane component is used. A null
            // result makes the base class produce no bindings.
            return Curve2SketchPlanePlacement.ToCoordinateSystem3Component(slab.Workplane).CoordinateSystem;
        }

        return null;
    }

    protected override double GetThicknessMeters(DomainBoundarySlab slab) => slab.ThicknessMeters;

    protected override double GetBaseOffsetMeters(DomainBoundarySlab slab) => slab.BaseOffsetMeters;

    protected override bool GetFlipExtrudeDirection(DomainBoundarySlab slab) => slab.FlipExtrudeDirection;

    protected override Guid GetBaseLevelEntityId(DomainBoundarySlab slab) => slab.BaseLevelEntityId;

    protected override void AddComponents(List<Component> components, DomainBoundarySlab slab)
    {
        // Links the slab to its base level entity.
        AddPlanarReference(components, slab.BaseLevelEntityId);
    }
}
