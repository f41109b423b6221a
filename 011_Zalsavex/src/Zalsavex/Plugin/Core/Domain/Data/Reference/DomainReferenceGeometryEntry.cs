using Zalsavex.Plugin.Core.Domain.Geometry;

namespace Zalsavex.Plugin.Core.Domain.Data.Reference;

/// <summary>
/// One reference of an object, a plane or a cylinder, under an id that is stable across
/// publishes.
/// </summary>
public class DomainReferenceGeometryEntry
{
    public uint Id { get; set; }

    public string? Name { get; set; }

    public int Priority { get; set; }

    public DomainPlane? Plane { get; set; }

    public DomainCylinder? Cylinder { get; set; }
}
