namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A circular arc around Center in the plane of Normal; the parameters are angles in radians from
/// XDirection.
/// </summary>
public class DomainArcGeometry : DomainCurveGeometry
{
    public DomainPoint3D Center { get; set; }

    public DomainPoint3D Normal { get; set; }

    public DomainPoint3D XDirection { get; set; }

    public double Radius { get; set; }

    public double StartParameter { get; set; }

    public double EndParameter { get; set; }
}
