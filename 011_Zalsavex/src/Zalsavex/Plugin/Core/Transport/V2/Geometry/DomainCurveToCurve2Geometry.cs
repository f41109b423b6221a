/*
 * Turns sketch lines, circular arcs, ellipses and NURBS into 2D Curve2 messages. With a workplane,
 * they are projected through Curve2SketchPlanePlacement; without one, Z is dropped. ToCurve2
 * dispatches by curve type to a Convert method, which checks that arcs and ellipses lie flat in
 * the plane, projects points and directions, and normalizes parameter ranges. A Create method then
 * validates lengths and counts and builds the message. Unconvertible or degenerate curves come
 * back as null rather than as exceptions, and ToCurve2 passes that null on.
 */
using Google.Protobuf.Collections;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Transport.V2.Geometry;

/// <summary>
/// Converts planar/curve-on-sketch-plane DomainCurveGeometry to Curve2 (2D sketch space).
/// </summary>
internal static class DomainCurveToCurve2Geometry {
    private const double TwoPi = Math.PI * 2.0;
    private const double HalfPi = Math.PI / 2.0;
    /// <summary>
    /// Minimum absolute cosine between a curve normal and the plane normal, allowing about 8.1
    /// degrees of tilt; taking the absolute value lets a normal facing opposite the plane pass.
    /// </summary>
    private const double MinWorkplaneNormalAlignment = 0.99;

    /// <summary>
    /// Converts a sketch curve to Curve2. When workplane is non-null projects from 3D into its local 2D frame; when null uses as-is (legacy XY).
    /// </summary>
    internal static Curve2 ToCurve2(
        DomainCurveGeometry geometry,
        DomainWorkplane workplane) {
        // Null input and any subtype not listed fall to the discard arm and yield null.
        return geometry switch {
            DomainLineGeometry line => ConvertLine(line, workplane),
            DomainArcGeometry arc => ConvertArc(arc, workplane),
            DomainEllipseGeometry ellipse => ConvertEllipse(ellipse, workplane),
            DomainNurbsGeometry nurbs => ConvertNurbs(nurbs, workplane),
            _ => null
        };
    }

    // Line2 carries the sketched parameter range in its Domain.
    private static Curve2 ConvertLine(DomainLineGeometry line, DomainWorkplane workplane) {
        // Lines skip the normal-alignment check used for arcs and ellipses; a line tilted out of
        // the plane is flattened onto it and comes out shorter.
        if (workplane != null) {
            (double startX, double startY) = Curve2SketchPlanePlacement.ProjectPoint(
                workplane, line.Start.X, line.Start.Y, line.Start.Z);
            (double endX, double endY) = Curve2SketchPlanePlacement.ProjectPoint(
                workplane, line.End.X, line.End.Y, line.End.Z);
            return CreateLine2(startX, startY, endX, endY);
        }

        // Without a workplane, Z is discarded and X and Y are used directly.
        return CreateLine2(line.Start.X, line.Start.Y, line.End.X, line.End.Y);
    }

    private static Curve2 ConvertArc(DomainArcGeometry arc, DomainWorkplane workplane) {
        if (!IsCurveNormalAlignedWithWorkplane(arc.Normal, workplane)) return null;

        // A sweep of zero or less, or of 2π or more, means a full circle, but only within 1e-10 of
        // 0 or 2π; sweep 7.0 or -1.0 returns null, while 0 or 2π become a full circle.
        double sweep = arc.EndParameter - arc.StartParameter;
        bool isFullArc = sweep <= 0 || sweep >= TwoPi;
        if (isFullArc && Math.Abs(sweep - TwoPi) > 1e-10 && Math.Abs(sweep) > 1e-10) {
            return null;
        }

        // The arc's second in-plane axis is normal × XDirection, so the parameter turns from
        // XDirection towards it.
        DomainPoint3D yDirection = Cross(arc.Normal, arc.XDirection);
        double xDirX;
        double xDirY;
        double yDirX;
        double yDirY;
        double centerX;
        double centerY;
        if (workplane != null) {
            (xDirX, xDirY) = Curve2SketchPlanePlacement.ProjectDirection(
                workplane, arc.XDirection.X, arc.XDirection.Y, arc.XDirection.Z);
            (yDirX, yDirY) = Curve2SketchPlanePlacement.ProjectDirection(
                workplane, yDirection.X, yDirection.Y, yDirection.Z);
            (centerX, centerY) = Curve2SketchPlanePlacement.ProjectPoint(
                workplane, arc.Center.X, arc.Center.Y, arc.Center.Z);
        } else {
            xDirX = arc.XDirection.X;
            xDirY = arc.XDirection.Y;
            yDirX = yDirection.X;
            yDirY = yDirection.Y;
            centerX = arc.Center.X;
            centerY = arc.Center.Y;
        }

        // A negative 2D cross product means the projected frame is mirrored. Example: with no
        // workplane, normal (0,0,-1) and XDirection (1,0,0) give yDirection (0,-1,0) and
        // determinant -1, so the circle is clockwise.
        bool clockwise = (xDirX * yDirY - xDirY * yDirX) < 0;
        double start = arc.StartParameter;
        double end = arc.EndParameter;
        double axisX = xDirX;
        double axisY = xDirY;

        // Partial arcs are re-based to start at 0 by turning the axis to the start point's
        // direction. Example: start π/2, end π and axes (1,0) and (0,1) give axis (0,1) and domain
        // 0..π/2.
        if (sweep > 0 && sweep < TwoPi) {
            double rotation = start;
            double cos = Math.Cos(rotation);
            double sin = Math.Sin(rotation);

            // In Circle2 the axis is +u, so the local displacement is
            // [cos * u + sin * binormal]. Rotating the axis accommodates the original sweep.
            axisX = cos * xDirX + sin * yDirX;
            axisY = cos * xDirY + sin * yDirY;
            start = 0.0;
            end = sweep;
        } else if (isFullArc) {
            // Full circles get domain 0..2π whatever the stored parameters were, including a zero
            // sweep.
            start = 0.0;
            end = TwoPi;
        }

        // The axis may still be unnormalized here; CreateCircle2 normalizes it.
        return CreateCircle2(centerX, centerY, arc.Radius, axisX, axisY, start, end, clockwise);
    }

    private static Curve2 ConvertEllipse(DomainEllipseGeometry ellipse, DomainWorkplane workplane) {
        if (!IsCurveNormalAlignedWithWorkplane(ellipse.Normal, workplane)) return null;

        // The full-curve rule is the same as for arcs, but partial ellipses keep their original
        // parameters instead of being re-based to 0.
        double sweep = ellipse.EndParameter - ellipse.StartParameter;
        bool isFullEllipse = false;
        if (sweep <= 0) {
            if (Math.Abs(sweep) > 1e-10) return null;
            isFullEllipse = true;
        } else if (sweep >= TwoPi - 1e-10) {
            if (Math.Abs(sweep - TwoPi) > 1e-10) return null;
            isFullEllipse = true;
        }

        // Degenerate radii are rejected before any projection work.
        if (ellipse.RadiusX < 1e-10 || ellipse.RadiusY < 1e-10) return null;

        double centerX;
        double centerY;
        double xDirX;
        double xDirY;
        double yDirX;
        double yDirY;
        if (workplane != null) {
            (centerX, centerY) = Curve2SketchPlanePlacement.ProjectPoint(
                workplane, ellipse.Center.X, ellipse.Center.Y, ellipse.Center.Z);
            (xDirX, xDirY) = Curve2SketchPlanePlacement.ProjectDirection(
                workplane, ellipse.XDirection.X, ellipse.XDirection.Y, ellipse.XDirection.Z);
            (yDirX, yDirY) = Curve2SketchPlanePlacement.ProjectDirection(
                workplane, ellipse.YDirection.X, ellipse.YDirection.Y, ellipse.YDirection.Z);
        } else {
            centerX = ellipse.Center.X;
            centerY = ellipse.Center.Y;
            xDirX = ellipse.XDirection.X;
            xDirY = ellipse.XDirection.Y;
            yDirX = ellipse.YDirection.X;
            yDirY = ellipse.YDirection.Y;
        }

        // Orientation uses the stored YDirection, whereas arcs derive theirs from normal ×
        // XDirection.
        bool clockwise = (xDirX * yDirY - xDirY * yDirX) < 0;
        double start = ellipse.StartParameter;
        double end = ellipse.EndParameter;
        if (isFullEllipse) {
            start = 0.0;
            end = TwoPi;
        }

        double major = ellipse.RadiusX;
        double minor = ellipse.RadiusY;
        double axisX = xDirX;
        double axisY = xDirY;
        // When RadiusY is larger, the axes swap and the major axis becomes -YDirection. The frame
        // (-Y, X) has the same determinant sign as (X, Y), so the clockwise flag still holds.
        if (minor > major) {
            // Ellipse2 requires major >= minor.
            major = ellipse.RadiusY;
            minor = ellipse.RadiusX;
            axisX = -yDirX;
            axisY = -yDirY;

            if (!isFullEllipse) {
                // With -YDirection as the major axis, parameter t+π/2 reaches the point that t
                // reached before, so partial ranges shift by a quarter turn. Full ellipses already
                // span 0..2π and need no shift.
                ShiftEllipseDomainQuarterTurn(ref start, ref end);
            }
        }

        // A zero-length axis returns null, for example when the projected direction was parallel
        // to the workplane normal.
        if (!TryUnitVector2D(axisX, axisY, out double normalizedAxisX, out double normalizedAxisY)) {
            return null;
        }

        return CreateEllipse2(
            centerX,
            centerY,
            major,
            minor,
            normalizedAxisX,
            normalizedAxisY,
            start,
            end,
            clockwise);
    }

    /// <summary>
    /// Adds π/2 to both ends; if the end would pass 2π, the whole range moves back by 2π. Example:
    /// 0..π becomes π/2..3π/2, while 7π/4..2π becomes 9π/4..10π/4, which is too high, so it becomes
    /// π/4..π/2.
    /// </summary>
    private static void ShiftEllipseDomainQuarterTurn(ref double startParameter, ref double endParameter) {
        double sweep = endParameter - startParameter;
        double shiftedStart = startParameter + HalfPi;
        if (shiftedStart + sweep > TwoPi + 1e-10) {
            startParameter = shiftedStart - TwoPi;
            endParameter = shiftedStart + sweep - TwoPi;
        } else {
            startParameter = shiftedStart;
            endParameter = shiftedStart + sweep;
        }
    }

    private static Curve2 ConvertNurbs(DomainNurbsGeometry nurbs, DomainWorkplane workplane) {
        // A null or empty control point list returns null before any projection.
        if (nurbs.ControlPoints == null || nurbs.ControlPoints.Count == 0) return null;

        var controlPoints = new List<Point2>(nurbs.ControlPoints.Count);
        // Each control point is projected on its own; knots and weights pass through unchanged
        // because the projection is affine.
        foreach (DomainPoint3D point in nurbs.ControlPoints) {
            if (workplane != null) {
                (double x, double y) = Curve2SketchPlanePlacement.ProjectPoint(
                    workplane, point.X, point.Y, point.Z);
                controlPoints.Add(new Point2 { X = x, Y = y });
            } else {
                controlPoints.Add(new Point2 { X = point.X, Y = point.Y });
            }
        }

        return CreateNurbs2(
            nurbs.Order,
            controlPoints,
            nurbs.Knots,
            nurbs.Weights,
            nurbs.StartParameter,
            nurbs.EndParameter);
    }

    private static Curve2 CreateLine2(
        double startX,
        double startY,
        double endX,
        double endY) {
        // The direction is normalized and the domain is the segment length, so the parameter
        // equals the distance from the start. Example: (0,0) to (3,4) gives Dir (0.6,0.8) and
        // Domain 0..5. A zero-length line returns null.
        double deltaX = endX - startX;
        double deltaY = endY - startY;
        double length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        if (length < 1e-10) return null;

        return new Curve2 {
            Line = new Line2 {
                Origin = new Point2 { X = startX, Y = startY },
                Dir = new UnitVector2 { X = deltaX / length, Y = deltaY / length },
                Domain = new Zalsavex.Data.Geometry.V1.Domain { Start = 0, End = length }
            }
        };
    }

    private static Curve2 CreateCircle2(
        double cx,
        double cy,
        double radius,
        double axisX,
        double axisY,
        double start,
        double end,
        bool isCw) {
        // The radius and axis are checked again here and the axis is normalized, because
        // ConvertArc passes a rotated axis that may not be unit length.
        if (radius < 1e-10) return null;
        double axisLength = Math.Sqrt(axisX * axisX + axisY * axisY);
        if (axisLength < 1e-10) return null;

        return new Curve2 {
            Circle = new Circle2 {
                Lcs = CreateCoordinateSystem2(
                    cx,
                    cy,
                    axisX / axisLength,
                    axisY / axisLength),
                Radius = radius,
                Domain = new Zalsavex.Data.Geometry.V1.Domain { Start = start, End = end },
                IsCw = isCw
            }
        };
    }

    private static Curve2 CreateEllipse2(
        double cx,
        double cy,
        double major,
        double minor,
        double axisX,
        double axisY,
        double start,
        double end,
        bool isCw) {
        // As with circles, tiny radii or a zero axis give null, and the axis is normalized before
        // being stored.
        if (major < 1e-10 || minor < 1e-10) return null;
        double axisLength = Math.Sqrt(axisX * axisX + axisY * axisY);
        if (axisLength < 1e-10) return null;

        return new Curve2 {
            Ellipse = new Ellipse2 {
                Lcs = CreateCoordinateSystem2(
                    cx,
                    cy,
                    axisX / axisLength,
                    axisY / axisLength),
                Major = major,
                Minor = minor,
                Domain = new Zalsavex.Data.Geometry.V1.Domain { Start = start, End = end },
                IsCw = isCw
            }
        };
    }

    private static Curve2 CreateNurbs2(
        uint order,
        List<Point2> controlPoints,
        IList<double> knots,
        IList<double> weights,
        double startParameter,
        double endParameter) {
        // Requires order at least 2, at least as many control points as the order, and knots equal
        // to control points plus order. For example, order 4 with 5 points needs 9 knots. Also
        // requires a non-reversed domain and weights that are either absent or one per point.
        if (order < 2 ||
            controlPoints == null ||
            knots == null ||
            controlPoints.Count < order ||
            knots.Count != controlPoints.Count + order ||
            endParameter < startParameter ||
            (weights != null && weights.Count > 0 && weights.Count != controlPoints.Count)) {
            return null;
        }

        var nurbs = new Nurbs2 {
            Order = order,
            Domain = new Zalsavex.Data.Geometry.V1.Domain { Start = startParameter, End = endParameter }
        };
        nurbs.ControlPoints.AddRange(controlPoints);
        nurbs.Knots.AddRange(knots);

        // Weights that are all one are left out, so the curve stays non-rational.
        if (weights != null && weights.Count > 0) {
            bool allUnit = weights.All(weight => Math.Abs(weight - 1.0) < 1e-10);
            if (!allUnit) {
                nurbs.Weights.AddRange(weights);
            }
        }

        return new Curve2 { Nurbs = nurbs };
    }

    private static CoordinateSystem2 CreateCoordinateSystem2(
        double originX,
        double originY,
        double xAxisX,
        double xAxisY) {
        return new CoordinateSystem2 {
            Origin = new Point2 { X = originX, Y = originY },
            XAxis = new UnitVector2 { X = xAxisX, Y = xAxisY }
        };
    }

    private static bool IsCurveNormalAlignedWithWorkplane(
        DomainPoint3D curveNormal,
        DomainWorkplane workplane) {
        // Without a workplane the plane is XY, so only the raw Z component of the curve normal is
        // compared.
        if (workplane == null) {
            return Math.Abs(curveNormal.Z) >= MinWorkplaneNormalAlignment;
        }

        // A zero-length curve or workplane normal counts as not aligned, which makes the caller
        // drop the curve.
        if (!TryGetUnitVector(curveNormal, out DomainPoint3D normalizedCurveNormal) ||
            !TryGetUnitVector(workplane.Normal, out DomainPoint3D normalizedWorkplaneNormal)) {
            return false;
        }

        // Example: (0,0,1) against (0,0.1,0.995) gives a normalized dot of about 0.995 and passes;
        // against (0,0.2,0.98) it gives about 0.98 and fails.
        return Math.Abs(Dot(normalizedCurveNormal, normalizedWorkplaneNormal)) >= MinWorkplaneNormalAlignment;
    }

    private static DomainPoint3D Cross(DomainPoint3D a, DomainPoint3D b) {
        return new DomainPoint3D(
            (a.Y * b.Z) - (a.Z * b.Y),
            (a.Z * b.X) - (a.X * b.Z),
            (a.X * b.Y) - (a.Y * b.X));
    }

    private static double Dot(DomainPoint3D a, DomainPoint3D b) {
        return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    /// <summary>
    /// Returns false instead of throwing, unlike ToUnitVector3 in Curve2SketchPlanePlacement, so
    /// callers can return null.
    /// </summary>
    private static bool TryGetUnitVector(DomainPoint3D vector, out DomainPoint3D unitVector) {
        double length = Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
        if (length < 1e-10) {
            unitVector = default;
            return false;
        }

        unitVector = new DomainPoint3D(
            vector.X / length,
            vector.Y / length,
            vector.Z / length);
        return true;
    }

    private static bool TryUnitVector2D(
        double x,
        double y,
        out double unitX,
        out double unitY) {
        double length = Math.Sqrt(x * x + y * y);
        if (length < 1e-10) {
            unitX = 0.0;
            unitY = 0.0;
            return false;
        }

        unitX = x / length;
        unitY = y / length;
        return true;
    }
}
