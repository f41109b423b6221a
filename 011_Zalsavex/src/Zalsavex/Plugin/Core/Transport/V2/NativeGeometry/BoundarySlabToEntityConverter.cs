/*
 * Adapts a boundary slab to the extruded profile instance pipeline. Each override hands one slab
 * field to the shared binding builder, CanConvert decides which slabs are emitted, and
 * AddComponents adds a planar reference to the slab's base level.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Transport.V2.Geometry;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;

public sealed class BoundarySlabToEntityConverter
    : ExtrudedProfileInstanceConverter<DomainBoundarySlab>
{
    protected override Guid GetReferenceAssetId(DomainBoundarySlab slab)
    {
        return slab.ReferenceAssetId;
    }

    protected override bool CanConvert(DomainBoundarySlab slab)
    {
        // Requires a base level, a workplane, a finite positive thickness and a finite offset.
        // Because the level id is never empty here, the level elevation binding always references
        // the level rather than falling back to 0.0.
        return slab.BaseLevelEntityId != Guid.Empty
            && slab.Workplane is not null
            && slab.ThicknessMeters.IsFinite()
            && slab.ThicknessMeters > 0
            && slab.BaseOffsetMeters.IsFinite();
    }

    protected override IReadOnlyList<
        IReadOnlyList<DomainCurveGeometry>
    > GetProfileLoops(DomainBoundarySlab slab)
    {
        // The first loop becomes the exterior and any later loops become holes.
        return slab.Profile;
    }

    protected override DomainWorkplane? GetCurveWorkplane(DomainBoundarySlab slab)
    {
        return slab.Workplane;
    }

    protected override IMessage? CreateWorkplane(DomainBoundarySlab slab)
    {
        // Returns only the coordinate system from the placement component. A null workplane gives
        // null, which makes binding creation fail.
        return slab.Workplane is null
            ? null
            : Curve2SketchPlanePlacement
                .ToCoordinateSystem3Component(slab.Workplane)
                .CoordinateSystem;
    }

    protected override double GetThicknessMeters(DomainBoundarySlab slab)
    {
        return slab.ThicknessMeters;
    }

    protected override double GetBaseOffsetMeters(DomainBoundarySlab slab)
    {
        return slab.BaseOffsetMeters;
    }

    protected override bool GetFlipExtrudeDirection(DomainBoundarySlab slab)
    {
        return slab.FlipExtrudeDirection;
    }

    protected override Guid GetBaseLevelEntityId(DomainBoundarySlab slab)
    {
        return slab.BaseLevelEntityId;
    }

    protected override void AddComponents(List<Component> components, DomainBoundarySlab slab)
    {
        AddPlanarReference(components, slab.BaseLevelEntityId);
    }
}
