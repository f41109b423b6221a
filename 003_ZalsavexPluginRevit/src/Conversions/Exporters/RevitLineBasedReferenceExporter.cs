/*
 * Converts Revit elements that run along a curve (railings, continuous rails and elements placed
 * by a location curve) into line-based reference geometry. Export picks the source curve or path,
 * and ExportCurve builds a frame at the curve midpoint from the tangent plus a side and up axis.
 * The side and up axes come from family instance orientation, then from round MEP connectors, then
 * from a horizontal-side fallback. The element's extent is measured along those three axes from
 * the curve endpoints and, when cross-section planes are wanted, from solid edges or width, height
 * and diameter values. The frame and extents are scaled, optionally mapped by toLocal, and passed
 * to ReferenceGeometryFactory.CreateLineBased, with bent paths exported one segment at a time.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters
{
    /// <summary>
    /// Exports reference geometry for line-based Revit elements (curve-located elements and railings).
    /// </summary>
    internal static class RevitLineBasedReferenceExporter
    {
        /// <summary>
        /// Size of the id block reserved for each bent-path segment: segment i starts at i * 4, so
        /// the third segment (i = 2) gets offset 8.
        /// </summary>
        private const uint EntriesPerSegment = 4;

        /// <summary>
        /// Length tolerance in Revit internal units: curves at or below it are dropped, and extent
        /// spans narrower than it count as degenerate.
        /// </summary>
        private const double MinimumLength = 1e-06;

        /// <summary>
        /// Exports elements that expose a centerline.
        /// </summary>
        /// <param name="element">Element to analyze.</param>
        /// <param name="units">Units settings used to determine scale.</param>
        /// <param name="cache">Optional geometry cache for solid-derived bounds.</param>
        /// <param name="toLocal">
        /// Optional inverse instance transform. When the reference is sourced from an element inside
        /// a group, this maps world projection coordinates into the source-element frame.
        /// </param>
        /// <returns>Collected reference geometry or <see langword="null"/> when the element is unsupported.</returns>
        public static DomainReferenceGeometry? Export(
            Element element,
            UnitSettings units,
            GeometryElementCache? cache = null,
            Transform? toLocal = null)
        {
            // Both arguments are checked before any dispatch, so a null element or units throws
            // even for unsupported element kinds.
            element.ThrowIfNull(nameof(element));
            units.ThrowIfNull(nameof(units));

            // Railings and continuous rails are tested before the location check, so their path
            // curves are used rather than any location curve.
            if (element is Railing railing)
            {
                return ExportPath(
                    element: railing,
                    path: railing.GetPath(),
                    units: units,
                    cache: cache,
                    toLocal: toLocal);
            }

            if (element is ContinuousRail sectionedRail)
            {
                return ExportPath(
                    element: sectionedRail,
                    path: sectionedRail.GetPath(),
                    units: units,
                    cache: cache,
                    toLocal: toLocal);
            }

            // Elements without a location curve are unsupported and yield null.
            if (element.Location is not LocationCurve locationCurve)
            {
                return null;
            }

            var curve = locationCurve.Curve;
            // Only straight location curves get cross-section and centre planes; for arcs and
            // other curves both are off, so the side and up extents end up zeroed.
            var isLineBasedElement = curve is Line;
            return ExportCurve(
                element: element,
                curve: curve,
                scale: units.ToAlmetiaScale,
                cache: cache,
                toLocal: toLocal,
                includeCrossSectionPlanes: isLineBasedElement,
                includeCenterPlanes: isLineBasedElement);
        }

        /// <summary>
        /// Filters the path to usable curves, then exports either one curve as a whole or each
        /// curve as a separately numbered segment.
        /// </summary>
        private static DomainReferenceGeometry? ExportPath(
            Element element,
            IList<Curve>? path,
            UnitSettings units,
            GeometryElementCache? cache,
            Transform? toLocal)
        {
            // A null or empty path gives no geometry.
            if (path == null || path.Count == 0)
            {
                return null;
            }

            var curves = new List<Curve>(path.Count);
            foreach (var curve in path)
            {
                // Null and near-zero-length curves are dropped, so a path made only of such curves
                // returns null below.
                if (curve != null && curve.ApproximateLength > MinimumLength)
                {
                    curves.Add(curve);
                }
            }

            if (curves.Count == 0)
            {
                return null;
            }

            var scale = units.ToAlmetiaScale;
            // The reference height is taken once from the element's bounding box and shared by
            // every curve segment.
            var referenceZ = element.get_BoundingBox(null)?.Min.Z;

            /*
             * A single-curve path (no bends) exports like a host element and gets centre planes
             * when it is straight. Bent paths are exported segment by segment, each with its own
             * id range and name prefix.
             */
            if (curves.Count == 1)
            {
                // A single straight curve gets centre planes; no segment id offset or name prefix
                // is applied.
                return ExportCurve(
                    element: element,
                    curve: curves[0],
                    scale: scale,
                    cache: cache,
                    toLocal: toLocal,
                    includeCrossSectionPlanes: false,
                    includeCenterPlanes: curves[0] is Line,
                    idOffset: 0,
                    namePrefix: null,
                    referenceZ: referenceZ);
            }

            // includeCenterPlanes is not passed here, so every segment uses its default of true,
            // whether straight or curved.
            var entries = new List<DomainReferenceGeometryEntry>();
            for (var i = 0; i < curves.Count; i++)
            {
                // Example: the second curve (i = 1) gets id offset 4 and the name prefix
                // "path_2_".
                var geometry = ExportCurve(
                    element: element,
                    curve: curves[i],
                    scale: scale,
                    cache: cache,
                    toLocal: toLocal,
                    includeCrossSectionPlanes: false,
                    idOffset: (uint)(i * EntriesPerSegment),
                    namePrefix: $"path_{i + 1}_",
                    referenceZ: referenceZ);
                // A segment that cannot be framed or has too short an extent is skipped, but later
                // segments keep their offsets because the offset comes from the index i.
                if (geometry != null)
                {
                    entries.AddRange(geometry.Entries);
                }
            }

            // Null when every segment failed.
            return entries.Count > 0
                ? new DomainReferenceGeometry { Entries = entries }
                : null;
        }

        /// <summary>
        /// Builds the section frame, measures extents in that frame, swaps in the reference height
        /// if given, then converts everything to domain units before calling the factory.
        /// </summary>
        private static DomainReferenceGeometry? ExportCurve(
            Element element,
            Curve curve,
            double scale,
            GeometryElementCache? cache,
            Transform? toLocal,
            bool includeCrossSectionPlanes,
            bool includeCenterPlanes = true,
            uint idOffset = 0,
            string? namePrefix = null,
            double? referenceZ = null)
        {
            // Repeated here because Export calls this directly without the path filtering.
            if (curve == null || curve.ApproximateLength <= MinimumLength)
            {
                return null;
            }

            var (mid, dir, normal, tangent) = RevitReferenceGeometryHelpers.GetCurveFrame(curve);
            // Without a non-degenerate side/up pair no geometry can be placed, so the element
            // yields null.
            if (!TryBuildSectionFrame(element, tangent, out var side, out var up))
            {
                return null;
            }

            // Extents are measured around the original midpoint, before the reference height below
            // replaces its Z, so the override moves the origin but not the measured ranges.
            if (!TryGetOrientedExtents(
                element: element,
                curve: curve,
                cache: cache,
                mid: mid,
                tangent: tangent,
                side: side,
                up: up,
                includeCrossSectionPlanes: includeCrossSectionPlanes,
                minT: out var minT,
                maxT: out var maxT,
                minS: out var minS,
                maxS: out var maxS,
                minU: out var minU,
                maxU: out var maxU))
            {
                return null;
            }

            // When a reference height is given it replaces the Z of the curve midpoint.
            if (referenceZ.HasValue)
            {
                mid = new XYZ(mid.X, mid.Y, referenceZ.Value);
            }

            // The midpoint is scaled and mapped by toLocal, while the axes are only mapped, since
            // directions carry no length.
            var midPoint = RevitReferenceGeometryHelpers.ToDomainPoint(mid, scale, toLocal);
            var domainDir = RevitReferenceGeometryHelpers.ToDomainAxis(dir, toLocal);
            var domainNormal = RevitReferenceGeometryHelpers.ToDomainAxis(normal, toLocal);
            var domainSide = RevitReferenceGeometryHelpers.ToDomainAxis(side, toLocal);
            var domainUp = RevitReferenceGeometryHelpers.ToDomainAxis(up, toLocal);

            // Extents are in Revit internal units and are scaled here; the side and vertical
            // extents are zero whenever cross-section planes are off.
            return ReferenceGeometryFactory.CreateLineBased(
                midPoint,
                domainDir,
                domainNormal,
                domainSide,
                domainUp,
                minLineLengthUnits: minT * scale,
                maxLineLengthUnits: maxT * scale,
                minNormalLength: minS * scale,
                maxNormalLength: maxS * scale,
                minVerticalLength: minU * scale,
                maxVerticalLength: maxU * scale,
                includeCrossSectionPlanes: includeCrossSectionPlanes,
                includeCenterPlanes: includeCenterPlanes,
                idOffset: idOffset,
                namePrefix: namePrefix);
        }

        /// <summary>
        /// Tries three frame sources in order and uses the first that yields a valid side/up pair.
        /// </summary>
        private static bool TryBuildSectionFrame(
            Element element,
            XYZ tangent,
            out XYZ side,
            out XYZ up)
        {
            // The outs are assigned up front because each return path must leave them set.
            side = XYZ.Zero;
            up = XYZ.Zero;

            /*
             * FamilyInstance frames come from the instance's facing and hand orientation rather
             * than the horizontal-side heuristic, so tilted instances get tilted section planes.
             */
            if (element is FamilyInstance instance
                && TryProjectSectionHints(
                    tangent: tangent,
                    sideHint: instance.FacingOrientation,
                    upHint: instance.HandOrientation.CrossProduct(instance.FacingOrientation),
                    side: out side,
                    up: out up))
            {
                return true;
            }

            /*
             * MEP curves: section planes follow the connector coordinate system rather than the
             * horizontal-side heuristic, so round vertical pipes and stacks get proper side/up
             * planes.
             */
            if (element is MEPCurve mepCurve && TryBuildFrameFromConnectors(mepCurve, tangent, out side, out up))
            {
                return true;
            }

            // Fallback for all other elements, or when the hint-based frames fail.
            side = RevitReferenceGeometryHelpers.BuildHorizontalSideAxis(tangent);
            // The cross product is zero when the side axis is zero or parallel to the tangent;
            // that case reports failure.
            up = tangent.CrossProduct(side);
            if (up.IsZeroLength())
            {
                return false;
            }

            up = up.Normalize();
            return true;
        }

        /// <summary>
        /// Uses the first round connector whose coordinate system projects to a valid frame; other
        /// connector shapes are ignored.
        /// </summary>
        private static bool TryBuildFrameFromConnectors(
            MEPCurve mepCurve,
            XYZ tangent,
            out XYZ side,
            out XYZ up)
        {
            side = XYZ.Zero;
            up = XYZ.Zero;

            // No connector manager means the caller falls back to the horizontal-side frame.
            var connectors = mepCurve.ConnectorManager;
            if (connectors == null)
            {
                return false;
            }

            foreach (Connector connector in connectors.Connectors)
            {
                if (connector.Shape != ConnectorProfileType.Round)
                {
                    continue;
                }

                var coordinateSystem = connector.CoordinateSystem;
                // The connector's BasisY serves as the side hint and BasisZ as the up hint.
                if (TryProjectSectionHints(
                    tangent: tangent,
                    sideHint: coordinateSystem.BasisY,
                    upHint: coordinateSystem.BasisZ,
                    side: out side,
                    up: out up))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes the tangent component from the side hint and builds up as tangent × side.
        /// Example: tangent (1,0,0) and side hint (1,1,0) give projected (0,1,0) and up (0,0,1);
        /// with up hint (0,0,-1) the dot is negative, so both flip to side (0,-1,0) and up
        /// (0,0,-1).
        /// </summary>
        private static bool TryProjectSectionHints(
            XYZ tangent,
            XYZ sideHint,
            XYZ upHint,
            out XYZ side,
            out XYZ up)
        {
            side = XYZ.Zero;
            up = XYZ.Zero;

            // Subtracts the hint's component along the tangent; this leaves the perpendicular part
            // when the tangent is a unit vector.
            var projected = sideHint - tangent * sideHint.DotProduct(tangent);
            if (projected.IsZeroLength())
            {
                // Vertical curves (risers) have no usable side hint; derive the side from up.
                projected = upHint.CrossProduct(tangent);
            }

            // Fails only if the up hint is also parallel to the tangent or zero.
            if (projected.IsZeroLength())
            {
                return false;
            }

            side = projected.Normalize();
            up = tangent.CrossProduct(side);
            if (up.IsZeroLength())
            {
                return false;
            }

            up = up.Normalize();
            if (up.DotProduct(upHint) < 0)
            {
                // Keep a consistent handedness relative to the up hint.
                side = side.Negate();
                up = up.Negate();
            }

            return true;
        }

        /// <summary>
        /// Measures the element as signed distances from mid along the tangent (T), side (S) and up
        /// (U) axes, then forces usable ranges for the factory.
        /// </summary>
        private static bool TryGetOrientedExtents(
            Element element,
            Curve curve,
            GeometryElementCache? cache,
            XYZ mid,
            XYZ tangent,
            XYZ side,
            XYZ up,
            bool includeCrossSectionPlanes,
            out double minT,
            out double maxT,
            out double minS,
            out double maxS,
            out double minU,
            out double maxU)
        {
            // Infinite starting bounds let the first projected point set both the minimum and the
            // maximum.
            minT = double.PositiveInfinity;
            maxT = double.NegativeInfinity;
            minS = double.PositiveInfinity;
            maxS = double.NegativeInfinity;
            minU = double.PositiveInfinity;
            maxU = double.NegativeInfinity;

            // Baseline: the curve endpoints.
            ExpandExtents(curve.GetEndPoint(0) - mid, tangent, side, up, ref minT, ref maxT, ref minS, ref maxS, ref minU, ref maxU);
            // The endpoints always contribute, so the T span reflects at least the curve's
            // endpoints.
            ExpandExtents(curve.GetEndPoint(1) - mid, tangent, side, up, ref minT, ref maxT, ref minS, ref maxS, ref minU, ref maxU);

            // Element-specific expansion for elements whose cross-section differs from the centerline.
            if (includeCrossSectionPlanes
                && !TryExpandFromSolids(element, cache, mid, tangent, side, up, ref minT, ref maxT, ref minS, ref maxS, ref minU, ref maxU))
            {
                // Section parameters are used only when the solids added nothing, for example with
                // no cache or no solids with volume.
                TryExpandFromSectionParameters(element, ref minS, ref maxS, ref minU, ref maxU);
            }

            // Too short along the tangent means no geometry; ExportCurve then returns null.
            if (maxT - minT < MinimumLength)
            {
                return false;
            }

            if (!includeCrossSectionPlanes)
            {
                // Without cross-section planes the side and vertical ranges are discarded and set
                // to zero.
                minS = maxS = minU = maxU = 0;
                return true;
            }

            // A flat span is replaced by a symmetric ±MinimumLength range. Example: minU = maxU =
            // 0.3 becomes -1e-06 to 1e-06, dropping the 0.3 offset.
            if (maxS - minS < MinimumLength)
            {
                minS = -MinimumLength;
                maxS = MinimumLength;
            }

            if (maxU - minU < MinimumLength)
            {
                minU = -MinimumLength;
                maxU = MinimumLength;
            }

            return true;
        }

        /// <summary>
        /// Expands extents from solid geometry (walls, many family instances). Returns <see langword="false"/>
        /// when the element has no usable solids.
        /// </summary>
        private static bool TryExpandFromSolids(
            Element element,
            GeometryElementCache? cache,
            XYZ mid,
            XYZ tangent,
            XYZ side,
            XYZ up,
            ref double minT,
            ref double maxT,
            ref double minS,
            ref double maxS,
            ref double minU,
            ref double maxU)
        {
            // Without a cache this step is skipped and the caller uses section parameters instead.
            var geometryElement = cache?.GeometryElement(element);
            if (geometryElement == null)
            {
                return false;
            }

            var expanded = false;
            // An explicit stack walks nested geometry instances without recursion; visit order
            // does not matter because only minimums and maximums accumulate.
            var stack = new Stack<GeometryObject>();
            foreach (GeometryObject geometryObject in geometryElement)
            {
                stack.Push(geometryObject);
            }

            while (stack.Count > 0)
            {
                var geometryObject = stack.Pop();
                if (geometryObject is Solid solid)
                {
                    // Solids with no volume or no edges are skipped and do not count as an
                    // expansion.
                    if (solid.Volume <= 0 || solid.Edges.IsEmpty)
                    {
                        continue;
                    }

                    foreach (Edge edge in solid.Edges)
                    {
                        // Edges are tessellated, so curved edges add intermediate points as well
                        // as their ends.
                        foreach (var point in edge.Tessellate())
                        {
                            ExpandExtents(point - mid, tangent, side, up, ref minT, ref maxT, ref minS, ref maxS, ref minU, ref maxU);
                            expanded = true;
                        }
                    }

                    continue;
                }

                if (geometryObject is GeometryInstance geometryInstance)
                {
                    // Instance geometry is returned in model coordinates, so its points can be
                    // compared with mid directly.
                    var instanceGeometry = geometryInstance.GetInstanceGeometry();
                    if (instanceGeometry != null)
                    {
                        foreach (GeometryObject child in instanceGeometry)
                        {
                            stack.Push(child);
                        }
                    }
                }
            }

            // True only if at least one solid edge point was projected.
            return expanded;
        }

        /// <summary>
        /// MEP curves use their width, height and diameter properties; other elements use the cable
        /// tray width and height parameters, where missing values count as zero.
        /// </summary>
        private static void TryExpandFromSectionParameters(
            Element element,
            ref double minS,
            ref double maxS,
            ref double minU,
            ref double maxU)
        {
            if (element is MEPCurve mepCurve)
            {
                ApplyWidthHeight(mepCurve.Width, mepCurve.Height, mepCurve.Diameter, ref minS, ref maxS, ref minU, ref maxU);
                return;
            }

            var width = GetParameterLength(element, BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
            var height = GetParameterLength(element, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
            ApplyWidthHeight(width, height, 0, ref minS, ref maxS, ref minU, ref maxU);
        }

        /// <summary>
        /// Reads the instance parameter first and, for family instances, falls back to the type
        /// parameter; returns 0 unless one of them holds a double value.
        /// </summary>
        private static double GetParameterLength(Element element, BuiltInParameter parameterId)
        {
            var parameter = element.get_Parameter(parameterId);
            if (parameter != null && parameter.HasValue && parameter.StorageType == StorageType.Double)
            {
                return parameter.AsDouble();
            }

            if (element is FamilyInstance familyInstance)
            {
                var symbolParameter = familyInstance.Symbol?.get_Parameter(parameterId);
                if (symbolParameter != null && symbolParameter.HasValue
                    && symbolParameter.StorageType == StorageType.Double)
                {
                    return symbolParameter.AsDouble();
                }
            }

            return 0;
        }

        /// <summary>
        /// Widens the side and vertical ranges symmetrically about the centerline and never narrows
        /// them. Example: width 0, height 0, diameter 0.5 becomes width and height 0.5, giving
        /// ±0.25 on both axes; width 2 with diameter 0.5 ignores the diameter and widens S to at
        /// least -1..1.
        /// </summary>
        private static void ApplyWidthHeight(
            double width,
            double height,
            double diameter,
            ref double minS,
            ref double maxS,
            ref double minU,
            ref double maxU)
        {
            // Diameter is used only when neither width nor height is usable, which covers round
            // sections.
            if (width <= MinimumLength
                && height <= MinimumLength && diameter > MinimumLength)
            {
                width = diameter;
                height = diameter;
            }

            if (width > MinimumLength)
            {
                minS = Math.Min(minS, -width * 0.5);
                maxS = Math.Max(maxS, width * 0.5);
            }

            if (height > MinimumLength)
            {
                minU = Math.Min(minU, -height * 0.5);
                maxU = Math.Max(maxU, height * 0.5);
            }
        }

        /// <summary>
        /// Projects one offset from the midpoint onto the three axes and widens each range.
        /// Example: delta (3,1,0) with axes (1,0,0), (0,1,0) and (0,0,1) gives t = 3, s = 1, u = 0.
        /// </summary>
        private static void ExpandExtents(
            XYZ delta,
            XYZ tangent,
            XYZ side,
            XYZ up,
            ref double minT,
            ref double maxT,
            ref double minS,
            ref double maxS,
            ref double minU,
            ref double maxU)
        {
            var t = delta.DotProduct(tangent);
            var s = delta.DotProduct(side);
            var u = delta.DotProduct(up);

            minT = Math.Min(minT, t);
            maxT = Math.Max(maxT, t);
            minS = Math.Min(minS, s);
            maxS = Math.Max(maxS, s);
            minU = Math.Min(minU, u);
            maxU = Math.Max(maxU, u);
        }
    }
}
