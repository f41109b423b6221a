/*
 * A plain mutable pair of parameter bounds; nothing checks that Start precedes End.
 */
namespace Zalsavex.Plugin.Core.Transport.V2.Geometry;

public class ParametricInterval
{
    public double Start { get; set; }
    public double End { get; set; }
}
