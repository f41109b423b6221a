namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A wall swept along its centerline. The base sits BaseOffsetMeters above its base level; with a
/// top level TopOffsetMeters is relative to it, without one (Guid.Empty) it is the wall height.
/// ReferenceAssetId is the wall type.
/// </summary>
public class DomainParametricWall : DomainObject
{
    public Guid ReferenceAssetId { get; set; }

    public DomainCurveGeometry? Centerline { get; set; }

    public double WidthMeters { get; set; }

    public Guid BaseLevelEntityId { get; set; }

    public double BaseLevelElevationMeters { get; set; }

    public double BaseElevationMeters { get; set; }

    public double BaseOffsetMeters { get; set; }

    public Guid TopLevelEntityId { get; set; }

    public double TopLevelElevationMeters { get; set; }

    public double TopOffsetMeters { get; set; }
}
