namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// An elliptical arc with radius RadiusX along XDirection and RadiusY along YDirection; the
/// parameters are angles in radians.
/// </summary>
public class DomainEllipseGeometry : DomainCurveGeometry
{
    public DomainPoint3D Center { get; set; }

    public DomainPoint3D Normal { get; set; }

    public DomainPoint3D XDirection { get; set; }

    public DomainPoint3D YDirection { get; set; }

    public double RadiusX { get; set; }

    public double RadiusY { get; set; }

    public double StartParameter { get; set; }

    public double EndParameter { get; set; }
}
