namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A straight line object between two points in the object's unit.
/// </summary>
public class DomainLine : DomainObject
{
    public DomainPoint3D Start { get; set; }

    public DomainPoint3D End { get; set; }
}
