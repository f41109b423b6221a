/*
 * An immutable 2D point, such as a corner of DomainOutline2.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public class DomainPoint2
{
    public DomainPoint2(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }

    public double Y { get; }
}
