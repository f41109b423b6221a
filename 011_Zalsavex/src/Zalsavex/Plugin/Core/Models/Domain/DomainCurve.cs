using Zalsavex.Plugin.Core.Domain.Geometry;

namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A model curve made of one or more segments, drawn on an optional workplane.
/// </summary>
public class DomainCurve : DomainObject
{
    public IReadOnlyList<DomainCurveGeometry>? Segments { get; set; }

    public DomainWorkplane? Workplane { get; set; }
}
