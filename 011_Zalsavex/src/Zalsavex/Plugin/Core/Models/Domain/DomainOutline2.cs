namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A 2D box given by its lower and upper corner.
/// </summary>
public class DomainOutline2
{
    public DomainOutline2(DomainPoint2 min, DomainPoint2 max)
    {
        Min = min;
        Max = max;
    }

    public DomainPoint2 Min { get; }

    public DomainPoint2 Max { get; }
}
