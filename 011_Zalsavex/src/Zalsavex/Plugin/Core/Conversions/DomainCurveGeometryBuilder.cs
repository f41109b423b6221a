using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions;

/// <summary>
/// Builds domain curve geometry records and applies degenerate-input guards.
/// </summary>
public static class DomainCurveGeometryBuilder
{
    private const double Epsilon = 1e-10;

    /// <summary>
    /// Builds a domain line geometry value record. Returns <c>null</c> when the start and end points are coincident.
    /// </summary>
    public static DomainLineGeometry? CreateLineGeometry(DomainPoint3D start, DomainPoint3D end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var dz = end.Z - start.Z;
        // Compares the Euclidean distance against Epsilon, so a line whose endpoints differ by
        // less than 1e-10 in total length is treated as a point and dropped.
        if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < Epsilon)
            return null;
        return new DomainLineGeometry
        {
            Start = start,
            End = end
        };
    }

    /// <summary>
    /// Builds a domain arc geometry value record. Returns <c>null</c> when the radius is
    /// smaller than the precision tolerance (degenerate arc).
    /// </summary>
    public static DomainArcGeometry? CreateArcGeometry(
        DomainPoint3D center,
        DomainPoint3D normal,
        DomainPoint3D xDirection,
        double radius,
        double startParameter,
        double endParameter)
    {
        // A negative radius also fails this check, so only radii of at least Epsilon produce an
        // arc.
        if (radius < Epsilon)
            return null;
        return new DomainArcGeometry
        {
            Center = center,
            Normal = normal,
            XDirection = xDirection,
            Radius = radius,
            StartParameter = startParameter,
            EndParameter = endParameter
        };
    }

    /// <summary>
    /// Builds a domain ellipse geometry value record. Returns <c>null</c> when either radius is
    /// smaller than the precision tolerance (degenerate ellipse).
    /// </summary>
    public static DomainEllipseGeometry? CreateEllipseGeometry(
        DomainPoint3D center,
        DomainPoint3D normal,
        DomainPoint3D xDirection,
        DomainPoint3D yDirection,
        double radiusX,
        double radiusY,
        double startParameter,
        double endParameter)
    {
        // Both semi-axes must reach Epsilon; a zero-width ellipse collapses to a line segment and
        // is rejected.
        if (radiusX < Epsilon || radiusY < Epsilon)
            return null;
        return new DomainEllipseGeometry
        {
            Center = center,
            Normal = normal,
            XDirection = xDirection,
            YDirection = yDirection,
            RadiusX = radiusX,
            RadiusY = radiusY,
            StartParameter = startParameter,
            EndParameter = endParameter
        };
    }

    /// <summary>
    /// Builds a domain NURBS geometry value record. Returns <c>null</c> when the inputs fail
    /// minimal NURBS validity checks (order, control points, knots, weights).
    /// </summary>
    public static DomainNurbsGeometry? CreateNurbsGeometry(
        uint order,
        IList<DomainPoint3D> controlPoints,
        IList<double> knots,
        IList<double>? weights,
        double startParameter,
        double endParameter)
    {
        if (order < 2)
            return null;
        if (controlPoints is null || knots is null)
            return null;
        // A curve of order k needs at least k control points; for example, order 4 (cubic)
        // requires four or more.
        if (controlPoints.Count < order)
            return null;
        // NURBS curves require knots.Count == controlPoints.Count + order.
        if (knots.Count != controlPoints.Count + order)
            return null;
        // Equal start and end parameters pass this check; only a reversed domain is rejected.
        if (endParameter < startParameter)
            return null;

        // An empty weights list means non-rational; otherwise there must be exactly one weight per
        // control point.
        if (weights is { Count: > 0 } && weights.Count != controlPoints.Count)
            return null;

        var geometry = new DomainNurbsGeometry
        {
            Order = order,
            ControlPoints = controlPoints.ToList(),
            Knots = knots.ToList(),
            // Omit weights when absent or when every weight is 1.0 (non-rational NURBS normalization).
            Weights = weights is { Count: > 0 } && !weights.All(w => Math.Abs(w - 1.0) < Epsilon)
                ? weights.ToList()
                : new List<double>(),
            StartParameter = startParameter,
            EndParameter = endParameter
        };
        return geometry;
    }
}
