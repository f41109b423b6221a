// Stand-in for RhinoCommon's Rhino.Geometry.Rectangle3d, which Grasshopper's rectangle items hold (added for the
// Grasshopper stand-in): a rectangle in a plane, from two corners, and its outline as a closed degree-1 NURBS curve.
namespace Rhino.Geometry;

public partial struct Rectangle3d
{
    /// <summary>The rectangle in the plane whose opposite corners are the two points' projections onto it.</summary>
    public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
    {
        plane.ClosestParameter(cornerA, out var x0, out var y0);
        plane.ClosestParameter(cornerB, out var x1, out var y1);
        Plane = plane;
        X = new Interval(x0, x1);
        Y = new Interval(y0, y1);
    }

    public Plane Plane { get; set; }
    public Interval X { get; set; }
    public Interval Y { get; set; }

    /// <summary>Corner 0 to 3, counter-clockwise from (X.T0, Y.T0).</summary>
    public readonly Point3d Corner(int index) => index switch
    {
        0 => Plane.PointAt(X.T0, Y.T0),
        1 => Plane.PointAt(X.T1, Y.T0),
        2 => Plane.PointAt(X.T1, Y.T1),
        _ => Plane.PointAt(X.T0, Y.T1),
    };

    public readonly NurbsCurve ToNurbsCurve() =>
        new PolylineCurve([Corner(0), Corner(1), Corner(2), Corner(3), Corner(0)]).ToNurbsCurve();
}
