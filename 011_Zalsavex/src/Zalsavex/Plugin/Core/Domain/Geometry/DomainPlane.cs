using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Domain.Geometry;

/// <summary>
/// An unbounded plane through Origin with the given normal.
/// </summary>
public class DomainPlane
{
    public DomainPoint3D Origin { get; set; }

    public DomainPoint3D Normal { get; set; }
}
