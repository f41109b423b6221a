namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A polyline object through its points, in order.
/// </summary>
public class DomainPolyline : DomainObject
{
    public IReadOnlyList<DomainPoint3D>? Points { get; set; }
}
