/*
 * Builds line, arc, ellipse and NURBS curve geometry, returning null instead of an object when the
 * input is degenerate or inconsistent. Lengths and radii are checked against a tolerance of 1e-10.
 * Callers must handle a null result for each kind of curve.
 */
using Zalsavex.Plugin.Core.Models.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Conversions
{
    /// <summary>
    /// Helper class for constructing domain curve geometry objects.
    /// </summary>
    public static class DomainCurveGeometryBuilder
    {
        /// <summary>
        /// Creates line geometry from start and end points.
        /// </summary>
        public static DomainLineGeometry? CreateLineGeometry(DomainPoint3D start, DomainPoint3D end)
        {
            // Euclidean distance between the two endpoints.
            var distance = System.Math.Sqrt(
                (end.X - start.X) * (end.X - start.X) +
                (end.Y - start.Y) * (end.Y - start.Y) +
                (end.Z - start.Z) * (end.Z - start.Z));

            // Endpoints that coincide within tolerance give no line: start (0,0,0) and end
            // (0,0,1e-11) give a distance of 1e-11, so null is returned.
            if (distance < 1e-10)
            {
                return null;
            }

            return new DomainLineGeometry
            {
                Start = start,
                End = end
            };
        }

        /// <summary>
        /// Creates arc geometry from center, normal, radius, and parameter range.
        /// </summary>
        public static DomainArcGeometry? CreateArcGeometry(
            DomainPoint3D center,
            DomainPoint3D normal,
            DomainPoint3D xDirection,
            double radius,
            double startParameter,
            double endParameter)
        {
            // Zero and negative radii are rejected too. The normal, the direction and the
            // parameter range are not checked.
            if (radius < 1e-10)
            {
                return null;
            }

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
        /// Creates ellipse geometry from center, normal, axes, radii, and parameter range.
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
            // Either radius below tolerance rejects the whole ellipse.
            if (radiusX < 1e-10 || radiusY < 1e-10)
            {
                return null;
            }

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
        /// Creates NURBS geometry from control points, weights, knots, and order.
        /// </summary>
        public static DomainNurbsGeometry? CreateNurbsGeometry(
            uint order,
            IList<DomainPoint3D> controlPoints,
            IList<double> knots,
            IList<double>? weights,
            double startParameter,
            double endParameter)
        {
            // Order must be at least 2, there must be at least order control points, the knot
            // count must equal control points plus order, and the range must not run backwards.
            // For example, order 4 with 5 control points needs exactly 9 knots.
            if (order < 2 ||
                controlPoints == null || 
                knots == null ||
                controlPoints.Count < order ||
                knots.Count != controlPoints.Count + order ||
                endParameter < startParameter)
            {
                return null;
            }

            // Null or empty weights are allowed; any other weight list must have one weight per
            // control point.
            if (weights != null && weights.Count > 0 && weights.Count != controlPoints.Count)
            {
                return null;
            }

            // Control points, knots and kept weights are copied with ToList, so later changes to
            // the caller's lists do not reach the geometry. Weights within 1e-10 of 1.0
            // everywhere, such as [1,1,1], are dropped; [1,0.707,1] is kept.
            return new DomainNurbsGeometry
            {
                Order = order,
                ControlPoints = controlPoints.ToList(),
                Knots = knots.ToList(),
                Weights = weights != null && weights.Count > 0 && !weights.All(w => System.Math.Abs(w - 1.0) < 1e-10) 
                        ? weights.ToList() 
                        : new List<double>(), // Empty weights = all weights are 1.0
                StartParameter = startParameter,
                EndParameter = endParameter
            };
        }
    }
}
