namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A group of curves published as one entity, such as the symbolic curves of a family type.
/// </summary>
public class DomainCurves : DomainObject
{
    public IReadOnlyList<DomainCurve>? Curves { get; set; }
}
