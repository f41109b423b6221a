/*
 * Turns a two-point Almetia segment into an origin-plus-direction line: ToLine2 reads the X and Y
 * of both endpoints, and ToLine2FromEndpoints normalizes the difference vector and stores the
 * segment length as the domain end.
 */
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

/// <summary>
/// Converts an Almetia <see cref="DomainLine"/> to a Zalsavex <see cref="Line2"/> (origin, unit direction, domain).
/// </summary>
public static class AlmetiaLineToLine2Converter
{
    public static Line2? ToLine2(DomainLine externalLine)
    {
        if (externalLine is null)
        {
            return null;
        }

        var sx = externalLine.Start.X;
        var sy = externalLine.Start.Y;
        var ex = externalLine.End.X;
        var ey = externalLine.End.Y;

        return ToLine2FromEndpoints(sx, sy, ex, ey);
    }

    private static Line2 ToLine2FromEndpoints(double sx, double sy, double ex, double ey)
    {
        var dx = ex - sx;
        var dy = ey - sy;
        var len = Math.Sqrt(dx * dx + dy * dy);

        var origin = new Point2 { X = sx, Y = sy };
        // Endpoints closer than 1e-10 would divide by a near-zero length, so the direction falls
        // back to +X with a domain of about zero; e.g. (1,1) to (4,5) gives length 5, direction
        // (0.6, 0.8), domain 0..5.
        var dir = len > 1e-10
            ? new UnitVector2 { X = dx / len, Y = dy / len }
            : new UnitVector2 { X = 1.0, Y = 0.0 };
        var domain = new Zalsavex.Data.Geometry.V1.Domain { Start = 0.0, End = len };

        return new Line2 { Origin = origin, Dir = dir, Domain = domain };
    }
}
