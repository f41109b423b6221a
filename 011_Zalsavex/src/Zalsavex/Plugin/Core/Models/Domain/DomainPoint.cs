namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A point object.
/// </summary>
public class DomainPoint : DomainObject
{
    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }
}
