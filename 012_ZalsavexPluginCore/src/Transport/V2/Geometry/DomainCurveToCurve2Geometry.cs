/*
 * Converts one 3D domain curve segment (line, circular arc, ellipse or NURBS) into a 2D Curve2
 * message. With a workplane, points pass through Curve2SketchPlanePlacement.ProjectPoint and
 * directions through ProjectDirection; without one, X and Y are used as they are and Z is dropped.
 * Arcs and ellipses must first have a normal within the alignment limit of the workplane normal,
 * or of the Z axis when there is no workplane. Each Create helper rejects degenerate input, and
 * every rejection surfaces as a null Curve2.
 */
using System;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.Geometry;

internal static class DomainCurveToCurve2Geometry
{
    private const double TwoPi = Math.PI * 2;
    private const double HalfPi = Math.PI / 2;
    /// <summary>
    /// This is the minimum absolute cosine between a curve normal and the plane normal, about 8.1
    /// degrees; taking the absolute value lets opposite-facing normals pass too.
    /// </summary>
    private const double MinWorkplaneNormalAlignment = 0.99;

    internal static Curve2 ToCurve2(DomainCurveGeometry geometry, Domain.Geometry.DomainWorkplane workplane)
    {
        // Type patterns never match null, so a null geometry falls to the discard arm and returns
        // null like any unsupported type.
        return geometry switch
        {
            DomainLineGeometry line => ConvertLine(line, workplane),
            DomainArcGeometry arc => ConvertArc(arc, workplane),
            DomainEllipseGeometry ellipse => ConvertEllipse(ellipse, workplane),
            DomainNurbsGeometry nurbs => ConvertNurbs(nurbs, workplane),
            _ => null
        };
    }

    private static Curve2 ConvertLine(DomainLineGeometry line, Domain.Geometry.DomainWorkplane workplane)
    {
        if (workplane is not null)
        {
            var (startX, startY) = Curve2SketchPlanePlacement.ProjectPoint(
                workplane,
                line.Start.X,
                line.Start.Y,
                line.Start.Z);
            var (endX, endY) = Curve2SketchPlanePlacement.ProjectPoint(
                workplane,
                line.End.X,
                line.End.Y,
                line.End.Z);

            return CreateLine2(startX, startY, endX, endY);
        }

        // Without a workplane the Z coordinates are ignored, so a line that rises only in Z
        // collapses to a point and CreateLine2 returns null.
        return CreateLine2(line.Start.X, line.Start.Y, line.End.X, line.End.Y);
    }

    private static Curve2 ConvertArc(DomainArcGeometry arc, Domain.Geometry.DomainWorkplane workplane)
    {
        if (!IsCurveNormalAlignedWithWorkplane(arc.Normal, workplane))
        {
            return null;
        }

        var sweep = arc.EndParameter - arc.StartParameter;
        // A sweep at or below zero, or at or past a full turn, is a full-circle candidate, but
        // only 0 or 2π within 1e-10 is accepted. For example, start 1 and end 0.5 give sweep -0.5
        // and null, and a sweep of 7 also gives null.
        var isFullCircle = sweep is <= 0 or >= TwoPi;
        if (isFullCircle && Math.Abs(sweep - TwoPi) > 1e-10 && Math.Abs(sweep) > 1e-10)
        {
            return null;
        }

        // Normal × XDirection gives the arc's second in-plane axis, 90 degrees from XDirection in
        // the arc's own rotation sense.
        var normalizedCross = Cross(arc.Normal, arc.XDirection);
        double axisX;
        double axisY;
        double radialX;
        double radialY;
        double centerX;
        double centerY;

        if (workplane is not null)
        {
            (axisX, axisY) = Curve2SketchPlanePlacement.ProjectDirection(workplane, arc.XDirection.X, arc.XDirection.Y, arc.XDirection.Z);
            (radialX, radialY) = Curve2SketchPlanePlacement.ProjectDirection(workplane, normalizedCross.X, normalizedCross.Y, normalizedCross.Z);
            (centerX, centerY) = Curve2SketchPlanePlacement.ProjectPoint(workplane, arc.Center.X, arc.Center.Y, arc.Center.Z);
        }
        else
        {
            axisX = arc.XDirection.X;
            axisY = arc.XDirection.Y;
            radialX = normalizedCross.X;
            radialY = normalizedCross.Y;
            centerX = arc.Center.X;
            centerY = arc.Center.Y;
        }

        // The sign of the 2D cross product shows whether the projected frame is mirrored. For
        // example, normal (0,0,-1) and XDirection (1,0,0) give radial (0,-1,0) and a cross of
        // 1·(-1) - 0·0 = -1, so the arc is clockwise.
        var isCw = axisX * radialY - axisY * radialX < 0;
        var normalizedStart = arc.StartParameter;
        var normalizedEnd = arc.EndParameter;

        // For a partial arc the axis is rotated to the start angle so the 2D domain can begin at
        // 0. For example, start π/2 and end π with axis (1,0) and radial (0,1) give axis (0,1) and
        // domain [0, π/2].
        if (sweep > 0 && sweep < TwoPi)
        {
            var cosStart = Math.Cos(normalizedStart);
            var sinStart = Math.Sin(normalizedStart);
            axisX = cosStart * axisX + sinStart * radialX;
            axisY = cosStart * axisY + sinStart * radialY;
            normalizedStart = 0;
            normalizedEnd = sweep;
        }
        else if (isFullCircle)
        {
            // Both accepted full-circle sweeps, 0 and 2π, end up as the domain [0, 2π].
            normalizedStart = 0;
            normalizedEnd = TwoPi;
        }
        return CreateCircle2(
            centerX,
            centerY,
            arc.Radius,
            axisX,
            axisY,
            normalizedStart,
            normalizedEnd,
            isCw);
    }

    private static Curve2 ConvertEllipse(DomainEllipseGeometry ellipse, Domain.Geometry.DomainWorkplane workplane)
    {
        if (!IsCurveNormalAlignedWithWorkplane(ellipse.Normal, workplane))
        {
            return null;
        }

        // A sweep within 1e-10 of 0 or of 2π becomes a full cycle. Any other negative sweep, or
        // one past 2π by more than 1e-10, returns null, and everything in between is a partial
        // ellipse.
        var sweep = ellipse.EndParameter - ellipse.StartParameter;
        var isFullCycle = false;
        if (sweep <= 0)
        {
            if (Math.Abs(sweep) > 1e-10)
            {
                return null;
            }

            isFullCycle = true;
        }
        else if (sweep >= TwoPi - 1e-10)
        {
            if (Math.Abs(sweep - TwoPi) > 1e-10)
            {
                return null;
            }

            isFullCycle = true;
        }

        if (ellipse.RadiusX < 1e-10 || ellipse.RadiusY < 1e-10)
        {
            return null;
        }

        double centerX;
        double centerY;
        double majorAxisX;
        double majorAxisY;
        double minorAxisX;
        double minorAxisY;

        if (workplane is not null)
        {
            (centerX, centerY) = Curve2SketchPlanePlacement.ProjectPoint(
                workplane,
                ellipse.Center.X,
                ellipse.Center.Y,
                ellipse.Center.Z);
            (majorAxisX, majorAxisY) = Curve2SketchPlanePlacement.ProjectDirection(
                workplane,
                ellipse.XDirection.X,
                ellipse.XDirection.Y,
                ellipse.XDirection.Z);
            (minorAxisX, minorAxisY) = Curve2SketchPlanePlacement.ProjectDirection(
                workplane,
                ellipse.YDirection.X,
                ellipse.YDirection.Y,
                ellipse.YDirection.Z);
        }
        else
        {
            centerX = ellipse.Center.X;
            centerY = ellipse.Center.Y;
            majorAxisX = ellipse.XDirection.X;
            majorAxisY = ellipse.XDirection.Y;
            minorAxisX = ellipse.YDirection.X;
            minorAxisY = ellipse.YDirection.Y;
        }

        // This is the same mirroring test as for arcs, but it uses the projected X and Y
        // directions instead of a cross product.
        var isCw = majorAxisX * minorAxisY - majorAxisY * minorAxisX < 0;
        var normalizedStart = ellipse.StartParameter;
        var normalizedEnd = ellipse.EndParameter;

        if (isFullCycle)
        {
            normalizedStart = 0;
            normalizedEnd = TwoPi;
        }

        var rx = ellipse.RadiusX;
        var ry = ellipse.RadiusY;
        var axisX = majorAxisX;
        var axisY = majorAxisY;

        // The output needs Major ≥ Minor, so a taller ellipse swaps its radii and uses -YDirection
        // as the major axis. The parameter then shifts by π/2, because cos(t+π/2) = -sin t and
        // sin(t+π/2) = cos t. This keeps every point and the frame's orientation, so isCw stays
        // valid; for example, domain [0, π/2] becomes [π/2, π].
        if (ry > rx)
        {
            (rx, ry) = (ellipse.RadiusY, ellipse.RadiusX);
            (axisX, axisY) = (-minorAxisX, -minorAxisY);
            // A full cycle stays at [0, 2π]; it traces the same closed ellipse, only starting on
            // the new major axis.
            if (!isFullCycle)
            {
                ShiftEllipseDomainQuarterTurn(ref normalizedStart, ref normalizedEnd);
            }
        }

        // A projected major axis shorter than 1e-10 cannot define a frame, so null is returned.
        if (!TryUnitVector2D(axisX, axisY, out var unitAxisX, out var unitAxisY))
        {
            return null;
        }

        return CreateEllipse2(centerX, centerY, rx, ry, unitAxisX, unitAxisY, normalizedStart, normalizedEnd, isCw);
    }

    private static void ShiftEllipseDomainQuarterTurn(ref double startParameter, ref double endParameter)
    {
        var sweep = endParameter - startParameter;
        // Adds π/2, and only when the end would pass 2π by more than 1e-10 are both bounds wrapped
        // back by 2π, which keeps the sweep. For example, [3π/2, 2π] becomes [0, π/2], while [π,
        // 2.2π] becomes [-π/2, 0.7π] with a negative start.
        var newStart = startParameter + HalfPi;

        if (newStart + sweep > TwoPi + 1e-10)
        {
            startParameter = newStart - TwoPi;
            endParameter = newStart + sweep - TwoPi;
        }
        else
        {
            startParameter = newStart;
            endParameter = newStart + sweep;
        }
    }

    private static Curve2 ConvertNurbs(DomainNurbsGeometry nurbs, Domain.Geometry.DomainWorkplane workplane)
    {
        if (nurbs.ControlPoints == null || nurbs.ControlPoints.Count == 0)
        {
            return null;
        }

        // Only control points are projected; order, knots, weights and parameter bounds pass
        // through unchanged, so the 2D curve keeps the 3D parameterization.
        var projectedControlPoints = new System.Collections.Generic.List<Point2>(nurbs.ControlPoints.Count);
        foreach (var point in nurbs.ControlPoints)
        {
            if (workplane is not null)
            {
                var (x, y) = Curve2SketchPlanePlacement.ProjectPoint(workplane, point.X, point.Y, point.Z);
                projectedControlPoints.Add(new Point2 { X = x, Y = y });
            }
            else
            {
                projectedControlPoints.Add(new Point2 { X = point.X, Y = point.Y });
            }
        }

        return CreateNurbs2(
            nurbs.Order,
            projectedControlPoints,
            nurbs.Knots,
            nurbs.Weights,
            nurbs.StartParameter,
            nurbs.EndParameter);
    }

    private static Curve2 CreateLine2(double startX, double startY, double endX, double endY)
    {
        var deltaX = endX - startX;
        var deltaY = endY - startY;
        // The line becomes an origin, a unit direction and a domain of [0, length]. For example,
        // (0,0) to (3,4) gives direction (0.6, 0.8) and domain [0, 5], and a length below 1e-10
        // returns null.
        var length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        if (length < 1e-10)
        {
            return null;
        }

        return new Curve2
        {
            Line = new Line2
            {
                Origin = new Point2 { X = startX, Y = startY },
                Dir = new UnitVector2 { X = deltaX / length, Y = deltaY / length },
                Domain = new Zalsavex.Data.Geometry.V1.Domain { Start = 0, End = length }
            }
        };
    }

    private static Curve2 CreateCircle2(double cx, double cy, double radius, double axisX, double axisY, double start, double end, bool isCw)
    {
        if (radius < 1e-10)
        {
            return null;
        }

        // The axis is normalized here, so callers may pass an unnormalized direction such as the
        // rotated start axis; a near-zero axis or radius returns null.
        var axisLength = Math.Sqrt(axisX * axisX + axisY * axisY);
        if (axisLength < 1e-10)
        {
            return null;
        }

        return new Curve2
        {
            Circle = new Circle2
            {
                Lcs = CreateCoordinateSystem2(cx, cy, axisX / axisLength, axisY / axisLength),
                Radius = radius,
                Domain = new Zalsavex.Data.Geometry.V1.Domain { Start = start, End = end },
                IsCw = isCw
            }
        };
    }

    private static Curve2 CreateEllipse2(double cx, double cy, double major, double minor, double axisX, double axisY, double start, double end, bool isCw)
    {
        if (major < 1e-10 || minor < 1e-10)
        {
            return null;
        }

        var axisLength = Math.Sqrt(axisX * axisX + axisY * axisY);
        if (axisLength < 1e-10)
        {
            return null;
        }

        return new Curve2
        {
            Ellipse = new Ellipse2
            {
                Lcs = CreateCoordinateSystem2(cx, cy, axisX / axisLength, axisY / axisLength),
                Major = major,
                Minor = minor,
                Domain = new Zalsavex.Data.Geometry.V1.Domain { Start = start, End = end },
                IsCw = isCw
            }
        };
    }

    private static Curve2 CreateNurbs2(uint order, System.Collections.Generic.List<Point2> controlPoints, System.Collections.Generic.IList<double> knots, System.Collections.Generic.IList<double> weights, double startParameter, double endParameter)
    {
        // The knot count must equal the control-point count plus the order, so order 4 with 5
        // control points needs 9 knots. Fewer control points than the order, or a reversed domain,
        // also returns null.
        if (order < 2 || controlPoints == null || knots == null || controlPoints.Count < order || knots.Count != controlPoints.Count + order || endParameter < startParameter)
        {
            return null;
        }
        // Weights are optional: null or empty means non-rational, and otherwise there must be
        // exactly one weight per control point.
        if (weights != null && weights.Count != 0 && weights.Count != controlPoints.Count)
        {
            return null;
        }

        var nurbs = new Nurbs2
        {
            Order = order,
            Domain = new Zalsavex.Data.Geometry.V1.Domain { Start = startParameter, End = endParameter }
        };
        nurbs.ControlPoints.AddRange(controlPoints);
        nurbs.Knots.AddRange(knots);
        if (weights != null && weights.Count != 0)
        {
            // Weights that are all within 1e-10 of 1 are dropped, so such a curve is stored as
            // non-rational; any other weight keeps the full list.
            var allUnity = System.Linq.Enumerable.All(weights, weight => Math.Abs(weight - 1.0) < 1e-10);
            if (!allUnity)
            {
                nurbs.Weights.AddRange(weights);
            }
        }

        return new Curve2 { Nurbs = nurbs };
    }

    private static CoordinateSystem2 CreateCoordinateSystem2(double originX, double originY, double xAxisX, double xAxisY)
    {
        return new CoordinateSystem2
        {
            Origin = new Point2 { X = originX, Y = originY },
            XAxis = new UnitVector2 { X = xAxisX, Y = xAxisY }
        };
    }

    private static bool IsCurveNormalAlignedWithWorkplane(DomainPoint3D curveNormal, Domain.Geometry.DomainWorkplane workplane)
    {
        if (workplane is null)
        {
            // Without a workplane the raw Z component is compared without normalizing, so a unit
            // normal passes when it is within about 8 degrees of ±Z.
            return Math.Abs(curveNormal.Z) >= MinWorkplaneNormalAlignment;
        }

        // A zero-length curve normal or workplane normal fails the check, and the caller then
        // returns null.
        if (!TryGetUnitVector(curveNormal, out var normalizedNormal) ||
            !TryGetUnitVector(workplane.Normal, out var normalizedWorkplaneNormal))
        {
            return false;
        }

        var dot = Dot(normalizedNormal, normalizedWorkplaneNormal);
        return Math.Abs(dot) >= MinWorkplaneNormalAlignment;
    }

    private static DomainPoint3D Cross(DomainPoint3D a, DomainPoint3D b)
    {
        return new DomainPoint3D(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);
    }

    private static double Dot(DomainPoint3D a, DomainPoint3D b)
    {
        return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    private static bool TryGetUnitVector(DomainPoint3D vector, out DomainPoint3D unitVector)
    {
        var length = Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
        if (length < 1e-10)
        {
            unitVector = default;
            return false;
        }

        unitVector = new DomainPoint3D(vector.X / length, vector.Y / length, vector.Z / length);
        return true;
    }

    private static bool TryUnitVector2D(double x, double y, out double unitX, out double unitY)
    {
        var length = Math.Sqrt(x * x + y * y);
        if (length < 1e-10)
        {
            unitX = 0;
            unitY = 0;
            return false;
        }

        unitX = x / length;
        unitY = y / length;
        return true;
    }
}
