using Zalsavex.Plugin.Core.Domain.Geometry;

namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A floor-like slab: its profile drawn on the workplane is extruded by ThicknessMeters, placed
/// BaseOffsetMeters above its base level; ReferenceAssetId is its slab type.
/// </summary>
public class DomainBoundarySlab : DomainExtrudedProfile
{
    public Guid ReferenceAssetId { get; set; }

    public Guid BaseLevelEntityId { get; set; }

    public DomainWorkplane? Workplane { get; set; }

    public double ThicknessMeters { get; set; }

    public double BaseOffsetMeters { get; set; }

    public bool FlipExtrudeDirection { get; set; }
}
