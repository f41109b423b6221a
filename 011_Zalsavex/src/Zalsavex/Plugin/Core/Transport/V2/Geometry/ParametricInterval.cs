/*
 * Holds a start and end parameter as two settable doubles, with no ordering check.
 */
namespace Zalsavex.Plugin.Core.Transport.V2.Geometry;

public class ParametricInterval {
    public double Start { get; set; }

    public double End { get; set; }
}
