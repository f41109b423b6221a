/*
 * Turns a Revit stairs element into reference-geometry entries, either as one axis-aligned box for
 * the whole stairs or as one group of entries per run and landing. Parts are collected by
 * CollectSortedReferenceParts and ordered by base elevation and then id, with runs before
 * landings. Each part is numbered by the caller's ref partIndex, which sets both its id offset and
 * its name prefix. A run first tries oriented planes built from its stairs path. A landing first
 * tries an oriented box built from its footprint. Whenever that oriented attempt fails, the part
 * falls back to an axis-aligned box taken from the view bounding box, the model bounding box or
 * cached solid edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters
{
    /// <summary>
    /// Appends oriented reference proxies for exported stairs parts (runs and landings).
    /// </summary>
    internal static class RevitStairsReferenceHelpers
    {
        /// <summary>
        /// Spacing between the id offsets of consecutive parts. Part 0 starts at id 0, part 1 at 9
        /// and part 3 at 27.
        /// </summary>
        private const int EntriesPerPart = 9;
        /// <summary>
        /// Fraction of a point cloud's spread along an axis within which a point still counts as
        /// lying on an end cap. For example, points spread from -5 to 5 give a tolerance of 0.5.
        /// </summary>
        private const double EndCapExtentBandFactor = 0.05;

        /// <summary>
        /// Numbering continues from the caller's partIndex, so several stairs exported into one
        /// target get distinct id ranges and prefixes. If the view excludes runs and landings,
        /// nothing is appended and partIndex is left as it was.
        /// </summary>
        public static void AppendReferencesForStairsParts(
            Stairs stairs,
            View publishingView,
            GeometryElementCache cache,
            double scale,
            Transform transform,
            ILogger logger,
            IList<DomainReferenceGeometryEntry> target,
            ref int partIndex)
        {
            // The sequence holds runs ordered by elevation and id, followed by landings ordered
            // the same way.
            foreach (var (element, kindName) in CollectSortedReferenceParts(stairs, publishingView, logger))
            {
                AppendReferencesForElement(element, kindName, partIndex, publishingView, cache, scale, transform,
                    target);
                // partIndex is incremented even when the part appended nothing, so a part that
                // fails every path still reserves its id range and prefix number.
                partIndex++;
            }
        }

        /// <summary>
        /// The whole stairs is exported as a single axis-aligned box named with the "stairs" kind.
        /// It consumes one partIndex even when no bounding box could be found.
        /// </summary>
        public static void AppendReferencesForWholeStairs(
            Stairs stairs,
            View publishingView,
            GeometryElementCache cache,
            double scale,
            Transform transform,
            IList<DomainReferenceGeometryEntry> target,
            ref int partIndex)
        {
            AppendAxisAlignedReferences(stairs, "stairs", partIndex, publishingView, cache, scale, transform, target);
            partIndex++;
        }

        /// <summary>
        /// An incoming IReadOnlyList is reused as it is; any other sequence is enumerated once into
        /// a new list. An empty input yields null rather than a geometry with no entries.
        /// </summary>
        public static DomainReferenceGeometry? ToReferenceGeometry(IEnumerable<DomainReferenceGeometryEntry> entries)
        {
            var list = entries as IReadOnlyList<DomainReferenceGeometryEntry> ?? entries.ToList();
            return list.Count == 0
                ? null
                : new DomainReferenceGeometry
                {
                    Entries = list,
                };
        }

        /// <summary>
        /// Looks up bounds in three sources, in order: the element's box in the publishing view,
        /// its model box (null view), and finally the edge points of its cached solids. The
        /// transform is applied after the lookup, so the result is always an axis-aligned box in
        /// the output coordinates.
        /// </summary>
        private static bool TryGetPartBoundingBox(
            Element element,
            View publishingView,
            GeometryElementCache cache,
            Transform? transform,
            out XYZ min,
            out XYZ max)
        {
            min = max = XYZ.Zero;
            BoundingBoxXYZ? viewBounds = element.get_BoundingBox(publishingView)
                                         ?? element.get_BoundingBox(null);
            // A box is taken only when it exists and passes IsValid; otherwise the cached geometry
            // is scanned.
            if (viewBounds != null && viewBounds.IsValid())
            {
                min = viewBounds.Min;
                max = viewBounds.Max;
            }
            else if (!TryGetBoundingBoxFromCachedGeometry(element, cache, out min, out max))
            {
                return false;
            }

            if (transform != null)
            {
                // A rotated box is re-boxed around its eight transformed corners, so the result
                // can be larger than the original box.
                TransformAabb(transform, ref min, ref max);
            }

            // Rejects inverted boxes. An empty geometry scan never reaches this line, because the
            // cached-geometry branch has already returned false.
            return min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z;
        }

        /// <summary>
        /// Each oriented helper adds entries only after all of its checks succeed. A false result
        /// therefore leaves target untouched, and the axis-aligned fallback cannot duplicate
        /// entries.
        /// </summary>
        private static void AppendReferencesForElement(
            Element element,
            string kindName,
            int partIndex,
            View publishingView,
            GeometryElementCache cache,
            double scale,
            Transform transform,
            IList<DomainReferenceGeometryEntry> target)
        {
            // For example, partIndex 2 gives idOffset 18 and the prefix "run_3", followed by an
            // underscore; the number in the prefix is one-based.
            uint idOffset = (uint)(partIndex * EntriesPerPart);
            string prefix = $"{kindName}_{partIndex + 1}_";

            if (element is StairsRun run && TryAppendOrientedRunReferences(
                    run, idOffset, prefix, cache, scale, transform, target))
            {
                return;
            }

            if (element is StairsLanding landing && TryAppendOrientedLandingReferences(
                    landing, idOffset, prefix, cache, scale, transform, target))
            {
                return;
            }

            // Reached when the element is neither a run nor a landing, or when its oriented
            // attempt failed. The same partIndex is used, so the fallback gets the same ids and
            // prefix.
            AppendAxisAlignedReferences(element, kindName, partIndex, publishingView, cache, scale, transform, target);
        }

        private static void AppendAxisAlignedReferences(
            Element element,
            string kindName,
            int partIndex,
            View publishingView,
            GeometryElementCache cache,
            double scale,
            Transform transform,
            IList<DomainReferenceGeometryEntry> target)
        {
            if (!TryGetPartBoundingBox(element, publishingView, cache, transform, out XYZ min, out XYZ max))
            {
                return;
            }

            uint idOffset = (uint)(partIndex * EntriesPerPart);
            string prefix = $"{kindName}_{partIndex + 1}_";
            foreach (var entry in ReferenceGeometryFactory.CreateAlignedBox(
                         RevitReferenceGeometryHelpers.ToDomainPoint(min, scale),
                         RevitReferenceGeometryHelpers.ToDomainPoint(max, scale),
                         idOffset, prefix))
            {
                target.Add(entry);
            }
        }

        /// <summary>
        /// Builds seven planes for a straight run: start, end, left, right, bottom, top and a
        /// centre plane. The steps run in a fixed order: first the local frame, then the extents in
        /// that frame, then the planes derived from those extents. Winder, free-form and
        /// non-straight runs take the two-plane attach-only path instead. Any false result sends
        /// the caller to the axis-aligned box.
        /// </summary>
        private static bool TryAppendOrientedRunReferences(
            StairsRun run,
            uint idOffset,
            string prefix,
            GeometryElementCache cache,
            double scale,
            Transform transform,
            IList<DomainReferenceGeometryEntry> target)
        {
            CurveLoop pathLoop = run.GetStairsPath();
            if (pathLoop == null || !pathLoop.Any())
            {
                return false;
            }

            // Winder or free-form styles, and paths that are not a single line, get only start and
            // top planes.
            if (UsesAttachOnlyRunReferences(run, pathLoop))
            {
                return TryAppendAttachOnlyRunReferences(
                    run, pathLoop, idOffset, prefix, scale, transform, target);
            }

            if (!TryBuildRunVolumeFrame(run, pathLoop, out XYZ center, out XYZ runAxis, out XYZ widthAxis,
                    out XYZ verticalAxis, out Curve planCurve))
            {
                return false;
            }

            // Solid edge points are gathered once and shared by the extent pass and the plane
            // pass.
            IReadOnlyList<XYZ> solidPoints = CollectSolidEdgePoints(run, cache);
            // The bounds are seeded at ±infinity so that the first projected point sets them.
            double minX = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity;
            double maxY = double.NegativeInfinity;
            if (!TryGetRunVolumeExtents(
                    run, planCurve, solidPoints, center, runAxis, widthAxis, verticalAxis,
                    out XYZ slopeUp, ref minX, ref maxX, ref minY, ref maxY))
            {
                return false;
            }

            if (!TryBuildRunReferencePlanes(
                    run, planCurve, solidPoints, center, runAxis, widthAxis, slopeUp,
                    minX, maxX, minY, maxY,
                    out XYZ startOrigin, out XYZ startNormal,
                    out XYZ endOrigin, out XYZ endNormal,
                    out XYZ leftOrigin, out XYZ leftNormal,
                    out XYZ rightOrigin, out XYZ rightNormal,
                    out XYZ bottomOrigin, out XYZ bottomNormal,
                    out XYZ topOrigin, out XYZ topNormal,
                    out XYZ centerOrigin, out XYZ centerNormal))
            {
                return false;
            }

            foreach (var entry in ReferenceGeometryFactory.CreateStairsRun(
                         ToDomainPlane(startOrigin, startNormal, scale, transform),
                         ToDomainPlane(endOrigin, endNormal, scale, transform),
                         ToDomainPlane(leftOrigin, leftNormal, scale, transform),
                         ToDomainPlane(rightOrigin, rightNormal, scale, transform),
                         ToDomainPlane(bottomOrigin, bottomNormal, scale, transform),
                         ToDomainPlane(topOrigin, topNormal, scale, transform),
                         ToDomainPlane(centerOrigin, centerNormal, scale, transform),
                         idOffset, prefix))
            {
                target.Add(entry);
            }

            return true;
        }

        /// <summary>
        /// Builds two planes: one at the path start at the run's base elevation, with a normal
        /// pointing back against the start direction, and one at the path end at the run's top
        /// elevation, with a normal pointing along the end direction. Tangents are flattened to
        /// plan first. A vertical start tangent fails the whole method, while a vertical end
        /// tangent reuses the start axis.
        /// </summary>
        private static bool TryAppendAttachOnlyRunReferences(
            StairsRun run,
            CurveLoop pathLoop,
            uint idOffset,
            string prefix,
            double scale,
            Transform transform,
            IList<DomainReferenceGeometryEntry> target)
        {
            if (!TryGetPathEndFrames(
                    pathLoop,
                    out XYZ pathStart,
                    out XYZ pathEnd,
                    out XYZ startTangent,
                    out XYZ endTangent))
            {
                return false;
            }

            if (!TryGetHorizontalRunAxes(startTangent, out XYZ startRunAxis, out _))
            {
                return false;
            }

            if (!TryGetHorizontalRunAxes(endTangent, out XYZ endRunAxis, out _))
            {
                endRunAxis = startRunAxis;
            }

            // Run elevations are added to the stairs' base elevation to give absolute heights, as
            // the other run helpers here also do. For example, a stairs base of 10 and a run top
            // of 6 give 16.
            Stairs stairs = run.GetStairs();
            double stairsBase = stairs.BaseElevation;
            // Despite its name, startPlane is the origin point of the start plane.
            var startPlane = new XYZ(
                pathStart.X,
                pathStart.Y,
                stairsBase + run.BaseElevation);
            var topOrigin = new XYZ(
                pathEnd.X,
                pathEnd.Y,
                stairsBase + run.TopElevation);

            foreach (var entry in ReferenceGeometryFactory.CreateStairsRunAttachOnly(
                         ToDomainPlane(startPlane, startRunAxis.Negate(), scale, transform),
                         ToDomainPlane(topOrigin, endRunAxis, scale, transform),
                         idOffset, prefix))
            {
                target.Add(entry);
            }

            return true;
        }

        private static bool UsesAttachOnlyRunReferences(StairsRun run, CurveLoop pathLoop) =>
            run.StairsRunStyle is StairsRunStyle.Winder or StairsRunStyle.FreeForm ||
            IsNonStraightPath(pathLoop);

        /// <summary>
        /// A path with more than one curve counts as non-straight even when every curve is a line,
        /// as with an L-shaped path of two lines.
        /// </summary>
        private static bool IsNonStraightPath(CurveLoop pathLoop) =>
            pathLoop.Count() != 1 || pathLoop.First() is not Line;

        /// <summary>
        /// Takes the start point and tangent of the first curve and the end point and tangent of
        /// the last curve. The tangents are read by GetCurveTangentAt at 0.0 and at 1.0. All
        /// outputs are zero when the loop is empty.
        /// </summary>
        private static bool TryGetPathEndFrames(
            CurveLoop pathLoop,
            out XYZ pathStart,
            out XYZ pathEnd,
            out XYZ startTangent,
            out XYZ endTangent)
        {
            pathStart = pathEnd = startTangent = endTangent = XYZ.Zero;
            if (!pathLoop.Any())
            {
                return false;
            }

            Curve firstCurve = pathLoop.First();
            Curve lastCurve = pathLoop.Last();
            pathStart = firstCurve.GetEndPoint(0);
            pathEnd = lastCurve.GetEndPoint(1);
            startTangent = RevitReferenceGeometryHelpers.GetCurveTangentAt(firstCurve, 0.0);
            endTangent = RevitReferenceGeometryHelpers.GetCurveTangentAt(lastCurve, 1.0);
            return true;
        }

        /// <summary>
        /// The box is defined by a centre, three local axes and min/max offsets along each axis
        /// measured from that centre. Offsets are only scaled, while the centre and axes also go
        /// through the transform.
        /// </summary>
        private static bool TryAppendOrientedLandingReferences(
            StairsLanding landing,
            uint idOffset,
            string prefix,
            GeometryElementCache cache,
            double scale,
            Transform transform,
            IList<DomainReferenceGeometryEntry> target)
        {
            if (!TryBuildLandingFrame(landing, cache, out XYZ center, out XYZ axisX, out XYZ axisY, out XYZ axisZ,
                    out double minX, out double maxX, out double minY, out double maxY, out double minZ, out double maxZ))
            {
                return false;
            }

            foreach (var entry in ReferenceGeometryFactory.CreateOrientedBox(
                         RevitReferenceGeometryHelpers.ToDomainPoint(center, scale, transform),
                         RevitReferenceGeometryHelpers.ToDomainAxis(axisX, transform),
                         RevitReferenceGeometryHelpers.ToDomainAxis(axisY, transform),
                         RevitReferenceGeometryHelpers.ToDomainAxis(axisZ, transform),
                         minX * scale, maxX * scale, minY * scale, maxY * scale, minZ * scale, maxZ * scale,
                         idOffset, prefix))
            {
                target.Add(entry);
            }

            return true;
        }

        /// <summary>
        /// The plan curve is the first curve of the path; a straight run reaches here with exactly
        /// one. The run axis comes from the fourth element of GetCurveFrame's result, flattened to
        /// plan. The centre sits at the curve's normalized midpoint in plan, at a height midway
        /// between the run's absolute base and top. For example, a stairs base of 10 with a run
        /// going from 0 to 6 gives centerZ 13.
        /// </summary>
        private static bool TryBuildRunVolumeFrame(
            StairsRun run,
            CurveLoop pathLoop,
            out XYZ center,
            out XYZ runAxis,
            out XYZ widthAxis,
            out XYZ verticalAxis,
            out Curve planCurve)
        {
            center = runAxis = widthAxis = verticalAxis = XYZ.Zero;
            planCurve = pathLoop.First();
            if (!TryGetHorizontalRunAxes(
                    RevitReferenceGeometryHelpers.GetCurveFrame(planCurve).Item4,
                    out runAxis,
                    out widthAxis))
            {
                return false;
            }

            verticalAxis = XYZ.BasisZ;
            XYZ metricSampleXY = planCurve.Evaluate(0.5, normalized: true);
            double baseElevation = run.BaseElevation;
            double topElevation = run.TopElevation;
            double centerZ = run.GetStairs().BaseElevation + (baseElevation + topElevation) * 0.5;
            center = new XYZ(metricSampleXY.X, metricSampleXY.Y, centerZ);
            return true;
        }

        /// <summary>
        /// Drops the tangent's Z component, so a purely vertical tangent gives a zero vector and
        /// fails. The width axis is Z crossed with the run axis, which is the run axis turned 90°
        /// counter-clockwise in plan. For example, a run axis of (0,1,0) gives a width axis of
        /// (-1,0,0).
        /// </summary>
        private static bool TryGetHorizontalRunAxes(XYZ tangent, out XYZ runAxis, out XYZ widthAxis)
        {
            runAxis = new XYZ(tangent.X, tangent.Y, 0.0);
            if (runAxis.IsZeroLength())
            {
                runAxis = widthAxis = XYZ.Zero;
                return false;
            }

            runAxis = runAxis.Normalize();
            widthAxis = XYZ.BasisZ.CrossProduct(runAxis);
            if (widthAxis.IsZeroLength())
            {
                return false;
            }

            widthAxis = widthAxis.Normalize();
            return true;
        }

        /// <summary>
        /// Projects four profile corners into the local frame: the path start and end, each at the
        /// absolute base and top elevations. Solid edge points are projected next. The Z bounds are
        /// tracked only locally and then discarded. Example: a path from (0,0) to (10,0) with the
        /// centre at x=5 gives X bounds of -5 to 5.
        /// </summary>
        private static bool TryGetRunVolumeExtents(
            StairsRun run,
            Curve planCurve,
            IReadOnlyList<XYZ> solidPoints,
            XYZ center,
            XYZ runAxis,
            XYZ widthAxis,
            XYZ verticalAxis,
            out XYZ slopeUp,
            ref double minX,
            ref double maxX,
            ref double minY,
            ref double maxY)
        {
            slopeUp = XYZ.Zero;
            double minZ = double.PositiveInfinity;
            double maxZ = double.NegativeInfinity;
            XYZ startPlan = planCurve.GetEndPoint(0);
            XYZ endPlan = planCurve.GetEndPoint(1);
            double baseElevation = run.GetStairs().BaseElevation + run.BaseElevation;
            double topElevation = run.GetStairs().BaseElevation + run.TopElevation;
            // slopeUp points from the path start at base height to the path end at top height.
            slopeUp = ComputeRunSlopeUp(startPlan, endPlan, baseElevation, topElevation);

            ExpandOrientedExtents(
                new XYZ(startPlan.X, startPlan.Y, baseElevation) - center, runAxis, widthAxis, verticalAxis,
                ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ);
            ExpandOrientedExtents(
                new XYZ(startPlan.X, startPlan.Y, topElevation) - center, runAxis, widthAxis, verticalAxis,
                ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ);
            ExpandOrientedExtents(
                new XYZ(endPlan.X, endPlan.Y, baseElevation) - center, runAxis, widthAxis, verticalAxis,
                ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ);
            ExpandOrientedExtents(
                new XYZ(endPlan.X, endPlan.Y, topElevation) - center, runAxis, widthAxis, verticalAxis,
                ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ);

            // The half-width band from ActualRunWidth is added only when there are no solid
            // points. It is placed symmetrically about the path, from -width/2 to +width/2.
            if (!TryExpandOrientedExtentsFromPoints(
                    solidPoints, center, runAxis, widthAxis, verticalAxis,
                    ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ)
                && run.ActualRunWidth > 1e-6)
            {
                double halfWidth = run.ActualRunWidth * 0.5;
                minY = Math.Min(minY, -halfWidth);
                maxY = Math.Max(maxY, halfWidth);
            }

            // A run with no length along its axis cannot place start and end planes, so the caller
            // falls back to the box.
            if (maxX - minX < 1e-6)
            {
                return false;
            }

            // A run of zero width is given a ±1e-6 band instead of failing, so that the left and
            // right planes can still be built.
            if (maxY - minY < 1e-6)
            {
                minY = -1e-6;
                maxY = 1e-6;
            }

            return true;
        }

        /// <summary>
        /// Places the side planes from the extents. Start and end normals come from the flattened
        /// tangents at each end of the curve, with the start normal pointing backward. Left and
        /// right sit at maxY and minY along the width axis. Bottom and top lie on a tilted normal
        /// that is perpendicular to both the width axis and the slope. The centre plane passes
        /// through the run centre with the width axis as its normal.
        /// </summary>
        private static bool TryBuildRunReferencePlanes(
            StairsRun run,
            Curve planCurve,
            IReadOnlyList<XYZ> solidPoints,
            XYZ center,
            XYZ runAxis,
            XYZ widthAxis,
            XYZ slopeUp,
            double minX,
            double maxX,
            double minY,
            double maxY,
            out XYZ startOrigin,
            out XYZ startNormal,
            out XYZ endOrigin,
            out XYZ endNormal,
            out XYZ leftOrigin,
            out XYZ leftNormal,
            out XYZ rightOrigin,
            out XYZ rightNormal,
            out XYZ bottomOrigin,
            out XYZ bottomNormal,
            out XYZ topOrigin,
            out XYZ topNormal,
            out XYZ centerOrigin,
            out XYZ centerNormal)
        {
            centerOrigin = topOrigin = bottomOrigin = rightOrigin = leftOrigin = endOrigin = startOrigin = XYZ.Zero;
            centerNormal = topNormal = bottomNormal = rightNormal = leftNormal = endNormal = startNormal = XYZ.Zero;

            (XYZ _, XYZ startTangent, XYZ endTangent, XYZ _) = RevitReferenceGeometryHelpers.GetCurveFrame(planCurve);
            if (!TryGetHorizontalRunAxes(startTangent, out XYZ startRunAxis, out _))
            {
                return false;
            }

            if (!TryGetHorizontalRunAxes(endTangent, out XYZ endRunAxis, out _))
            {
                endRunAxis = startRunAxis;
            }

            // These origins are the defaults taken from the extents. They are replaced below when
            // solid points give a better end cap.
            startOrigin = center + runAxis * minX;
            startNormal = startRunAxis.Negate();
            endOrigin = center + runAxis * maxX;
            endNormal = endRunAxis;

            // true selects the minimum extent along the run axis, which is the start end.
            if (TryResolveSolidEndPlane(
                    solidPoints,
                    center,
                    runAxis,
                    true,
                    out XYZ solidStartOrigin))
            {
                startOrigin = solidStartOrigin;
            }

            if (TryResolveSolidEndPlane(
                    solidPoints,
                    center,
                    runAxis,
                    false,
                    out XYZ solidEndOrigin))
            {
                endOrigin = solidEndOrigin;
            }

            leftOrigin = center + widthAxis * maxY;
            leftNormal = widthAxis;
            rightOrigin = center + widthAxis * minY;
            rightNormal = widthAxis.Negate();

            // Example: width (0,1,0) and slope (2,0,1)/√5 give the cross product (1,0,-2). After
            // normalizing and flipping to positive Z this becomes (-1,0,2)/√5, which is
            // perpendicular to the slope and tilted upward.
            var bottomNormalCandidate = widthAxis.CrossProduct(slopeUp);
            if (bottomNormalCandidate.IsZeroLength())
            {
                // The slope is parallel to the width axis, so the vertical axis is used as the
                // normal instead.
                bottomNormalCandidate = XYZ.BasisZ;
            }
            else
            {
                bottomNormalCandidate = bottomNormalCandidate.Normalize();
                if (bottomNormalCandidate.Z < 0.0)
                {
                    bottomNormalCandidate = bottomNormalCandidate.Negate();
                }
            }

            // With no solid points the extents are ±1e-6, so the bottom and top planes nearly pass
            // through the centre.
            ComputeExtentsAlongNormal(
                solidPoints,
                center,
                bottomNormalCandidate,
                out double bottomExtent,
                out double topExtent);
            bottomOrigin = center + bottomNormalCandidate * bottomExtent;
            bottomNormal = bottomNormalCandidate.Negate();
            topOrigin = center + bottomNormalCandidate * topExtent;
            topNormal = bottomNormalCandidate;

            // This recomputes the same point that TryBuildRunVolumeFrame produced as center.
            XYZ metricSampleXY = planCurve.Evaluate(0.5, normalized: true);
            double centerZ = run.GetStairs().BaseElevation + (run.BaseElevation + run.TopElevation) * 0.5;
            centerOrigin = new XYZ(metricSampleXY.X, metricSampleXY.Y, centerZ);
            centerNormal = widthAxis;
            return true;
        }

        /// <summary>
        /// Example: a start at (0,0), an end at (4,0), base 0 and top 3 give (4,0,3)/5 =
        /// (0.8,0,0.6). A zero vector falls back to BasisZ.
        /// </summary>
        private static XYZ ComputeRunSlopeUp(XYZ startPlan, XYZ endPlan, double baseElevation, double topElevation)
        {
            var slopeUp = new XYZ(endPlan.X - startPlan.X, endPlan.Y - startPlan.Y, topElevation - baseElevation);
            return slopeUp.IsZeroLength() ? XYZ.BasisZ : slopeUp.Normalize();
        }

        /// <summary>
        /// Returns the centroid of the points lying near the chosen extreme along the axis, within
        /// 5% of the spread. Example: extents of -5 to 5 keep points with extents between -5.5 and
        /// -4.5 for the start end. If planAnchor and a positive band are given, points farther than
        /// the band from the anchor in plan are skipped first. If that filter leaves nothing, the
        /// call retries without it. An empty point list returns false, and the caller keeps its
        /// default origin.
        /// </summary>
        private static bool TryResolveSolidEndPlane(
            IReadOnlyList<XYZ> solidPoints,
            XYZ center,
            XYZ axis,
            bool useMinimumExtent,
            out XYZ origin,
            XYZ? planAnchor = null,
            double planBandWidth = 0.0)
        {
            origin = XYZ.Zero;
            if (solidPoints.Count == 0)
            {
                return false;
            }

            ComputeExtentsAlongNormal(solidPoints, center, axis, out double minExtent, out double maxExtent);
            double targetExtent = useMinimumExtent ? minExtent : maxExtent;
            double bandWidth = maxExtent - minExtent;
            // The 1e-6 floor keeps a tolerance even when all points share the same extent.
            double endCapThreshold = Math.Max(1e-6, bandWidth * EndCapExtentBandFactor);

            double planThreshold = planAnchor != null && planBandWidth > 1e-6 ? planBandWidth : 0.0;

            XYZ capSum = XYZ.Zero;
            int count = 0;
            foreach (XYZ point in solidPoints)
            {
                if (planThreshold > 0.0)
                {
                    var planDelta = new XYZ(point.X - planAnchor!.X, point.Y - planAnchor.Y, 0.0);
                    if (planDelta.GetLength() > planThreshold)
                    {
                        continue;
                    }
                }

                double extent = (point - center).DotProduct(axis);
                if (Math.Abs(extent - targetExtent) > endCapThreshold)
                {
                    continue;
                }

                capSum += point;
                count++;
            }

            if (count == 0 && planThreshold > 0.0)
            {
                return TryResolveSolidEndPlane(
                    solidPoints, center, axis, useMinimumExtent, out origin);
            }

            // The origin is a centroid of cap points, so it can sit off the run's centre line.
            // Shared edge endpoints appear several times and add weight to the average.
            origin = count > 0 ? capSum / count : center + axis * targetExtent;
            return true;
        }

        /// <summary>
        /// Measures signed offsets of each point from the centre along the normal, which are true
        /// distances when the normal has unit length. An empty point list gives ±1e-6 instead of
        /// infinities.
        /// </summary>
        private static void ComputeExtentsAlongNormal(
            IReadOnlyList<XYZ> solidPoints,
            XYZ center,
            XYZ normal,
            out double minExtent,
            out double maxExtent)
        {
            minExtent = double.PositiveInfinity;
            maxExtent = double.NegativeInfinity;
            bool any = false;
            foreach (XYZ point in solidPoints)
            {
                double extent = (point - center).DotProduct(normal);
                minExtent = Math.Min(minExtent, extent);
                maxExtent = Math.Max(maxExtent, extent);
                any = true;
            }

            if (!any)
            {
                minExtent = -1e-6;
                maxExtent = 1e-6;
            }
        }

        /// <summary>
        /// Walks the geometry with a stack and descends into GeometryInstance objects through
        /// GetInstanceGeometry. It keeps the tessellated edge points of solids that have positive
        /// volume and at least one edge. Other geometry objects are ignored. Points shared by
        /// neighbouring edges appear more than once.
        /// </summary>
        private static List<XYZ> CollectSolidEdgePoints(Element element, GeometryElementCache cache)
        {
            var points = new List<XYZ>();
            GeometryElement? geometry = cache.GeometryElement(element);
            if (geometry == null)
            {
                return points;
            }

            var stack = new Stack<GeometryObject>();
            foreach (GeometryObject obj in geometry)
            {
                stack.Push(obj);
            }

            while (stack.Count > 0)
            {
                GeometryObject current = stack.Pop();
                switch (current)
                {
                    case Solid solid:
                        if (solid.Volume <= 0.0 || solid.Edges.IsEmpty)
                        {
                            continue;
                        }

                        foreach (Edge edge in solid.Edges)
                        {
                            points.AddRange(edge.Tessellate());
                        }

                        break;

                    case GeometryInstance instance:
                        GeometryElement? instanceGeometry = instance.GetInstanceGeometry();
                        if (instanceGeometry != null)
                        {
                            foreach (GeometryObject child in instanceGeometry)
                            {
                                stack.Push(child);
                            }
                        }

                        break;
                }
            }

            return points;
        }

        /// <summary>
        /// The origin is scaled and transformed, while the normal is only transformed, because a
        /// direction has no length to scale.
        /// </summary>
        private static DomainPlane ToDomainPlane(XYZ origin, XYZ normal, double scale, Transform transform)
        {
            return new DomainPlane
            {
                Origin = RevitReferenceGeometryHelpers.ToDomainPoint(origin, scale, transform),
                Normal = RevitReferenceGeometryHelpers.ToDomainAxis(normal, transform),
            };
        }

        /// <summary>
        /// Derives the plan axes from the first footprint edge, or uses the world X and Y axes when
        /// that fails. When solids exist, the centre is the mean of the tessellated footprint
        /// points in plan and the middle of the solid Z range in height. The extents then take in
        /// both the solid points and the footprint points lifted to the centre height. Without
        /// solids, the box hangs below the landing's BaseElevation, taken as it is, by its
        /// Thickness. Every extent must be at least 1e-6.
        /// </summary>
        private static bool TryBuildLandingFrame(
            StairsLanding landing,
            GeometryElementCache cache,
            out XYZ center,
            out XYZ axisX,
            out XYZ axisY,
            out XYZ axisZ,
            out double minX,
            out double maxX,
            out double minY,
            out double maxY,
            out double minZ,
            out double maxZ)
        {
            center = axisX = axisY = axisZ = XYZ.Zero;
            minX = minY = minZ = double.PositiveInfinity;
            maxX = maxY = maxZ = double.NegativeInfinity;

            CurveLoop boundary = landing.GetFootprintBoundary();
            if (boundary == null || !boundary.Any())
            {
                return false;
            }

            var planPoints = new List<XYZ>();
            foreach (Curve curve in boundary)
            {
                planPoints.AddRange(curve.Tessellate());
            }

            if (planPoints.Count == 0)
            {
                return false;
            }

            axisZ = XYZ.BasisZ;
            if (!TryGetPlanAxes(planPoints, out axisX, out axisY))
            {
                axisX = XYZ.BasisX;
                axisY = XYZ.BasisY;
            }

            var solidPoints = CollectSolidEdgePoints(landing, cache);
            if (solidPoints.Count > 0)
            {
                // This is the mean of the tessellated points rather than the area centroid, so
                // densely sampled curves pull the centre toward them.
                double xOffset = planPoints.Average(point => point.X);
                double yOffset = planPoints.Average(point => point.Y);
                double zMin = solidPoints.Min(point => point.Z);
                double zMax = solidPoints.Max(point => point.Z);
                center = new XYZ(xOffset, yOffset, (zMin + zMax) * 0.5);

                foreach (XYZ point in solidPoints)
                {
                    ExpandOrientedExtents(
                        point - center, axisX, axisY, axisZ,
                        ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ);
                }

                foreach (XYZ point in planPoints)
                {
                    // Footprint points are placed at the centre height so they widen X and Y
                    // without changing the Z range.
                    ExpandOrientedExtents(
                        new XYZ(point.X, point.Y, center.Z) - center, axisX, axisY, axisZ,
                        ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ);
                }
            }
            else
            {
                // This variable holds half the thickness. For example, a thickness of 1 at base 10
                // gives a centre Z of 9.5 and a box from 9 to 10. A non-positive thickness becomes
                // a ±1e-6 slab.
                double thickness = landing.Thickness > 1e-6 ? landing.Thickness * 0.5 : 1e-6;
                double baseElevation = landing.BaseElevation;
                double zCenter = baseElevation - thickness;
                center = new XYZ(
                    planPoints.Average(point => point.X),
                    planPoints.Average(point => point.Y),
                    zCenter);

                foreach (XYZ point in planPoints)
                {
                    ExpandOrientedExtents(
                        new XYZ(point.X, point.Y, baseElevation) - center, axisX, axisY, axisZ,
                        ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ);
                }

                minZ = -thickness;
                maxZ = thickness;
            }

            return (maxX - minX >= 1e-6 && maxY - minY >= 1e-6 && maxZ - minZ >= 1e-6);
        }

        /// <summary>
        /// Takes the direction of the footprint's first edge, from its first point to the next.
        /// </summary>
        private static bool TryGetPlanAxes(List<XYZ> planPoints, out XYZ axisX, out XYZ axisY)
        {
            axisX = axisY = XYZ.Zero;
            if (planPoints.Count < 2)
            {
                return false;
            }

            // Example: first points (0,0) and (3,4) give axisX (0.6,0.8) and axisY (-0.8,0.6).
            // Fewer than two points, or two points coinciding in plan, return false.
            XYZ delta = planPoints[1] - planPoints[0];
            delta = new XYZ(delta.X, delta.Y, 0.0);
            if (delta.IsZeroLength())
            {
                return false;
            }

            axisX = delta.Normalize();
            axisY = XYZ.BasisZ.CrossProduct(axisX);
            if (axisY.IsZeroLength())
            {
                return false;
            }

            axisY = axisY.Normalize();
            return true;
        }

        /// <summary>
        /// Returns false only for an empty point list, so the caller can choose its own fallback
        /// extents.
        /// </summary>
        private static bool TryExpandOrientedExtentsFromPoints(
            IReadOnlyList<XYZ> solidPoints,
            XYZ center,
            XYZ axisX,
            XYZ axisY,
            XYZ axisZ,
            ref double minX,
            ref double maxX,
            ref double minY,
            ref double maxY,
            ref double minZ,
            ref double maxZ)
        {
            if (solidPoints.Count == 0)
            {
                return false;
            }

            foreach (XYZ point in solidPoints)
            {
                ExpandOrientedExtents(
                    point - center, axisX, axisY, axisZ,
                    ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ);
            }

            return true;
        }

        /// <summary>
        /// Projects the offset onto each axis with a dot product and widens the running bounds.
        /// Example: an offset of (3,4,0) on the X and Y axes grows maxX to at least 3 and maxY to
        /// at least 4.
        /// </summary>
        private static void ExpandOrientedExtents(
            XYZ delta,
            XYZ axisX,
            XYZ axisY,
            XYZ axisZ,
            ref double minX,
            ref double maxX,
            ref double minY,
            ref double maxY,
            ref double minZ,
            ref double maxZ)
        {
            double localX = delta.DotProduct(axisX);
            double localY = delta.DotProduct(axisY);
            double localZ = delta.DotProduct(axisZ);
            minX = Math.Min(minX, localX);
            maxX = Math.Max(maxX, localX);
            minY = Math.Min(minY, localY);
            maxY = Math.Max(maxY, localY);
            minZ = Math.Min(minZ, localZ);
            maxZ = Math.Max(maxZ, localZ);
        }

        /// <summary>
        /// Returns nothing when StairsExporter.ShouldIncludeRunsAndLandings rejects the stairs for
        /// the view. Ids that do not resolve to a run or landing are logged and skipped. The kind
        /// names "run" and "landing" become the entry name prefixes.
        /// </summary>
        private static IEnumerable<(Element element, string kindName)> CollectSortedReferenceParts(
            Stairs stairs,
            View publishingView,
            ILogger logger)
        {
            var runs = new List<(Element element, string kindName, double baseElevation, long id)>();
            var landings = new List<(Element element, string kindName, double baseElevation, long id)>();

            if (!StairsExporter.ShouldIncludeRunsAndLandings(stairs, publishingView))
            {
                return Enumerable.Empty<(Element element, string kindName)>();
            }

            foreach (ElementId runId in stairs.GetStairsRuns())
            {
                if (stairs.Document.GetElement(runId) is StairsRun run)
                {
                    runs.Add((run, "run", run.BaseElevation, run.Id.ToLong()));
                }
                else
                {
                    logger.LogWarning("Unable to resolve StairsRun {RunId}.", runId.ToLong());
                }
            }

            foreach (ElementId landingId in stairs.GetStairsLandings())
            {
                if (stairs.Document.GetElement(landingId) is StairsLanding landing)
                {
                    landings.Add((landing, "landing", landing.BaseElevation, landing.Id.ToLong()));
                }
                else
                {
                    logger.LogWarning("Unable to resolve StairsLanding {LandingId}.", landingId.ToLong());
                }
            }

            return OrderParts(runs).Concat(OrderParts(landings));
        }

        /// <summary>
        /// Uses the same traversal as CollectSolidEdgePoints but accumulates an axis-aligned box
        /// instead of a list. It returns false when no edge point was found, in which case min and
        /// max stay at ±infinity.
        /// </summary>
        private static bool TryGetBoundingBoxFromCachedGeometry(
            Element element,
            GeometryElementCache cache,
            out XYZ min,
            out XYZ max)
        {
            min = new XYZ(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
            max = new XYZ(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
            GeometryElement? geometry = cache.GeometryElement(element);
            if (geometry == null)
            {
                return false;
            }

            bool hasAny = false;
            var stack = new Stack<GeometryObject>();
            foreach (GeometryObject obj in geometry)
            {
                stack.Push(obj);
            }

            while (stack.Count > 0)
            {
                GeometryObject current = stack.Pop();
                switch (current)
                {
                    case Solid solid:
                        if (solid.Volume <= 0.0 || solid.Edges.IsEmpty)
                        {
                            continue;
                        }

                        foreach (Edge edge in solid.Edges)
                        {
                            foreach (XYZ point in edge.Tessellate())
                            {
                                ExpandAabb(point, ref min, ref max);
                                hasAny = true;
                            }
                        }

                        break;

                    case GeometryInstance instance:
                        GeometryElement? instanceGeometry = instance.GetInstanceGeometry();
                        if (instanceGeometry != null)
                        {
                            foreach (GeometryObject child in instanceGeometry)
                            {
                                stack.Push(child);
                            }
                        }

                        break;
                }
            }

            return hasAny;
        }

        private static void ExpandAabb(XYZ point, ref XYZ min, ref XYZ max)
        {
            min = new XYZ(Math.Min(min.X, point.X), Math.Min(min.Y, point.Y), Math.Min(min.Z, point.Z));
            max = new XYZ(Math.Max(max.X, point.X), Math.Max(max.Y, point.Y), Math.Max(max.Z, point.Z));
        }

        /// <summary>
        /// Example: a 2×1 box rotated 90° about Z becomes a 1×2 box. At other angles the box grows
        /// to enclose the rotated corners.
        /// </summary>
        private static void TransformAabb(Transform transform, ref XYZ min, ref XYZ max)
        {
            XYZ[] corners =
            {
                new XYZ(min.X, min.Y, min.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(max.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z),
                new XYZ(max.X, max.Y, max.Z),
            };

            min = new XYZ(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
            max = new XYZ(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
            foreach (XYZ corner in corners)
            {
                ExpandAabb(transform.OfPoint(corner), ref min, ref max);
            }
        }

        /// <summary>
        /// Sorts by base elevation and then by element id. Example: parts at elevation 0 with ids 7
        /// and 5, and one at elevation 3, come out as id 5, id 7, then the part at elevation 3.
        /// </summary>
        internal static IEnumerable<(Element element, string kindName)> OrderParts(
            IReadOnlyList<(Element element, string kindName, double baseElevation, long id)> parts) =>
            parts
                .OrderBy(part => part.baseElevation)
                .ThenBy(part => part.id)
                .Select(part => (part.element, part.kindName));
    }
}
