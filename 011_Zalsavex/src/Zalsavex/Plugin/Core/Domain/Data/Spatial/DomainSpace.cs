using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Domain.Data.Spatial;

/// <summary>
/// A room or space on a level: its profile loops are extruded by HeightMeters from BaseOffsetMeters
/// above the level. BoundaryRings are the same boundary as point rings (ring 0 the exterior), and
/// the segment references tie boundary segments to the elements that bound them.
/// </summary>
public class DomainSpace : DomainExtrudedProfile
{
    /// <summary>
    /// Guid.Empty means the space has no level and is not converted.
    /// </summary>
    public Guid LevelEntityId { get; set; }

    public string Number { get; set; } = string.Empty;

    public double HeightMeters { get; set; }

    public double BaseOffsetMeters { get; set; }

    public IReadOnlyList<IReadOnlyList<DomainPoint3D>>? BoundaryRings { get; set; }

    public IReadOnlyList<DomainSpaceBoundarySegmentReference>? SegmentReferences { get; set; }
}
