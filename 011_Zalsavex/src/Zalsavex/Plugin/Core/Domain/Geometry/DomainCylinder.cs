using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Domain.Geometry;

/// <summary>
/// An unbounded cylinder around the axis through Origin.
/// </summary>
public class DomainCylinder
{
    public DomainPoint3D Origin { get; set; }

    public DomainPoint3D Axis { get; set; }

    public double Radius { get; set; }
}
