/*
 * Decides whether a floor, ceiling or roof can be published as a flat slab type instead of a mesh.
 * NativeGeometryRule.Collect calls TrySelect, which accepts a host only when CanExport passes and
 * the host has a level. CanExport needs a non-null ToBoundarySlab(1) result and then
 * HasConstantShape, which rejects any feature that could vary the slab: shape editing, slope
 * arrows, sloped roof edges, inserts, openings, and void, shaft or solid cuts. Shaft cuts are
 * found with a plan-view overlap test. That test uses tessellated sketch loops, crossing-edge
 * checks and even-odd point-in-polygon counts, all sharing one tolerance.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Conversions.NativeGeometry;

internal sealed class NativeBoundarySlabGeometryRule : NativeGeometryRule
{
    /// <summary>
    /// Shared tolerance in Revit's internal feet, used for plan distances, slope values, arrow
    /// height differences, cross products and vertical ranges alike.
    /// </summary>
    private const double CoordinateToleranceFeet = 1E-6;

    /// <summary>
    /// Value of SPECIFY_SLOPE_OR_OFFSET that marks an arrow as slope-defined; any other value sends
    /// the arrow to the height comparison instead.
    /// </summary>
    private const int SpecifyBySlope = 1;

    internal static bool CanExport(Element element)
    {
        // Any exception from the extension or the Revit queries makes the element fall back to
        // mesh export instead of stopping the whole collection.
        try
        {
            // The && chain short-circuits, so the costly shape checks run only after
            // ToBoundarySlab(1) has produced a result.
            return element is HostObject host &&
                host.ToBoundarySlab(1) != null &&
                HasConstantShape(host);
        }
        catch (Exception)
        {
            return false;
        }
    }

    protected override bool TrySelect(Element element, out Element selected)
    {
        // Besides CanExport, a valid LevelId is required; a slab with no level is not selected,
        // and Collect then tries the remaining rules.
        if (element is HostObject host && CanExport(host) && host.LevelId != ElementId.InvalidElementId)
        {
            selected = host;
            return true;
        }

        selected = null;
        return false;
    }

    protected override void LogMissingType(ILogger logger, Element element)
    {
        logger.LogWarning("Slab {ElementId} has no extracted slab type. The slab publishes as a mesh.", element.Id.ToLong());
    }

    private static bool HasConstantShape(HostObject host)
    {
        // Each check applies only to certain classes: shape editing to floors and roofs, slope
        // arrows to floors, ceilings and footprint roofs, and every roof must also be a flat
        // footprint roof.
        if ((host is Floor || host is RoofBase) && IsShapeEdited(host))
        {
            return false;
        }

        if ((host is Floor || host is Ceiling || host is FootPrintRoof) && HasSlopingArrow(host))
        {
            return false;
        }

        if (host is RoofBase roof && !IsFlatFootprintRoof(roof))
        {
            return false;
        }

        // Inserts and hosted openings reject any host, void and shaft cuts reject floors, ceilings
        // and roofs, and solid cuts reject floors only.
        if (HasInsert(host) ||
            HasHostedOpening(host) ||
            ((host is Floor || host is Ceiling || host is RoofBase) &&
                (!HasNoVoidCuts(host) || !HasNoShaftCut(host))) ||
            (host is Floor && !HasNoSolidCuts(host)))
        {
            return false;
        }

        return true;
    }

    private static bool IsShapeEdited(HostObject host)
    {
        // Only floors and roofs have a slab shape editor here, so a ceiling never counts as shape
        // edited.
        return host is Floor floor ? floor.GetSlabShapeEditor().IsEnabled :
            host is RoofBase roof ? roof.GetSlabShapeEditor().IsEnabled :
            false;
    }

    private static bool HasSlopingArrow(HostObject floor)
    {
        // Slope arrows are curve elements that depend on the slab; other dependent curves have no
        // slope parameter and are skipped by the null check.
        foreach (var id in floor.GetDependentElements(new ElementClassFilter(typeof(CurveElement))))
        {
            if (floor.Document.GetElement(id) is not CurveElement arrow)
            {
                continue;
            }

            // A dependent curve without this parameter is not treated as a slope arrow and is
            // passed over.
            var specifyBySlopeParameter = arrow.get_Parameter(BuiltInParameter.SPECIFY_SLOPE_OR_OFFSET);
            if (specifyBySlopeParameter != null)
            {
                if (specifyBySlopeParameter.AsInteger() == SpecifyBySlope)
                {
                    var slopeParameter = arrow.get_Parameter(BuiltInParameter.ROOF_SLOPE);
                    var slope = slopeParameter == null ? double.NaN : slopeParameter.AsDouble();
                    // A slope-defined arrow with a finite slope within tolerance counts as flat
                    // and is skipped, for example 5E-7. A missing, NaN, infinite or larger slope
                    // such as 0.02 marks the slab as sloping.
                    if (!double.IsNaN(slope) && !double.IsInfinity(slope) &&
                        Math.Abs(slope) <= CoordinateToleranceFeet)
                    {
                        continue;
                    }

                    return true;
                }

                // A height-defined arrow slopes the slab only when its two end elevations differ.
                if (HasDifferentArrowHeights(floor, arrow))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool HasDifferentArrowHeights(HostObject floor, CurveElement arrow)
    {
        var heightAtBase = ArrowEndElevation(floor, arrow, BuiltInParameter.SLOPE_ARROW_LEVEL_START, BuiltInParameter.SLOPE_START_HEIGHT);
        var heightAtTip = ArrowEndElevation(floor, arrow, BuiltInParameter.SLOPE_ARROW_LEVEL_END, BuiltInParameter.SLOPE_END_HEIGHT);
        // When either end elevation is not finite, the arrow is counted as sloping.
        if (double.IsNaN(heightAtBase) || double.IsNaN(heightAtTip) ||
            double.IsInfinity(heightAtBase) || double.IsInfinity(heightAtTip))
        {
            return true;
        }

        // Example: base on a 10 ft level with offset 0 and tip on the same level with offset 0.5
        // differ by 0.5, which exceeds 1E-6, so the slab slopes.
        return Math.Abs(heightAtTip - heightAtBase) > CoordinateToleranceFeet;
    }

    private static double ArrowEndElevation(
        HostObject floor,
        CurveElement arrow,
        BuiltInParameter levelParameter,
        BuiltInParameter offsetParameter)
    {
        // An arrow end without its own level is measured from the slab's level.
        var levelId = arrow.get_Parameter(levelParameter)?.AsElementId() ?? ElementId.InvalidElementId;
        if (levelId == ElementId.InvalidElementId)
        {
            levelId = floor.LevelId;
        }

        // An unresolved level adds 0 elevation and a missing offset adds 0, so the result is
        // whichever part could be read.
        var level = floor.Document.GetElement(levelId) as Level;
        var offset = arrow.get_Parameter(offsetParameter)?.AsDouble() ?? 0;
        return (level?.Elevation ?? 0) + offset;
    }

    private static bool IsFlatFootprintRoof(RoofBase roof)
    {
        // Any roof that is not a FootPrintRoof is reported as not flat, so HasConstantShape
        // rejects it.
        if (roof is not FootPrintRoof footPrint)
        {
            return false;
        }

        // The roof is flat only when no edge of any footprint profile loop defines slope.
        foreach (ModelCurveArray profile in footPrint.GetProfiles())
        {
            foreach (ModelCurve curve in profile)
            {
                if (DefinesSlope(footPrint, curve))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static bool DefinesSlope(FootPrintRoof roof, ModelCurve curve)
    {
        try
        {
            return roof.get_DefinesSlope(curve);
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // A curve whose slope query throws InvalidOperationException is counted as not
            // defining slope.
            return false;
        }
    }

    private static bool HasInsert(HostObject host)
    {
        // Counts inserts with rectangular openings included and shadows, embedded walls and shared
        // embedded inserts excluded; any result rejects the slab.
        return host.FindInserts(true, false, false, false).Count > 0;
    }

    private static bool HasHostedOpening(HostObject host)
    {
        return host.GetDependentElements(new ElementClassFilter(typeof(Opening))).Count > 0;
    }

    private static bool HasNoVoidCuts(HostObject host)
    {
        // Returns true when the host is outside these classes, cannot take void cuts, or has no
        // cutting void instances.
        return host is not (Ceiling or RoofBase or Floor) ||
            !InstanceVoidCutUtils.CanBeCutWithVoid(host) ||
            InstanceVoidCutUtils.GetCuttingVoidInstances(host).Count == 0;
    }

    private static bool HasNoShaftCut(HostObject host)
    {
        if (host is not (Ceiling or RoofBase or Floor))
        {
            return true;
        }

        // A shaft cut is reported when any shaft opening in the host's document overlaps the host
        // both vertically and in plan.
        var hostBoundingBox = host.get_BoundingBox(null);
        // Without a bounding box or usable plan loops the overlap cannot be tested, so no shaft
        // cut is reported.
        if (hostBoundingBox == null || !TryGetPlanLoops(host, out var hostLoops))
        {
            return true;
        }

        foreach (var opening in new FilteredElementCollector(host.Document)
            .OfCategory(BuiltInCategory.OST_ShaftOpening)
            .WhereElementIsNotElementType()
            .Cast<Opening>())
        {
            // The cheap bounding box Z test runs first, so plan loops are built only for shafts at
            // the host's height.
            if (!VerticalRangesOverlap(hostBoundingBox, opening.get_BoundingBox(null)) ||
                !TryGetPlanLoops(opening, out var shaftLoops) ||
                !PlanProfilesOverlap(hostLoops, shaftLoops))
            {
                continue;
            }

            return false;
        }

        return true;
    }

    private static bool HasNoSolidCuts(HostObject host)
    {
        // Returns true for non-floors, for floors that do not allow solid cuts, and for floors
        // with no cutting solids.
        return host is not Floor floor ||
            !SolidSolidCutUtils.IsAllowedForSolidCut(floor) ||
            SolidSolidCutUtils.GetCuttingSolids(floor).Count == 0;
    }

    private static bool VerticalRangesOverlap(BoundingBoxXYZ hostBox, BoundingBoxXYZ shaftBox)
    {
        // A shaft with no bounding box never counts as overlapping.
        return shaftBox != null && RangesOverlap(hostBox.Min.Z, hostBox.Max.Z, shaftBox.Min.Z, shaftBox.Max.Z);
    }

    private static bool TryGetPlanLoops(Element element, out List<List<XYZ>> loops)
    {
        loops = new List<List<XYZ>>();
        // Every dependent sketch contributes its profile loops; a CurveArray becomes a loop only
        // if it yields at least three distinct plan points.
        foreach (var id in element.GetDependentElements(new ElementClassFilter(typeof(Sketch))))
        {
            if (element.Document.GetElement(id) is not Sketch sketch)
            {
                continue;
            }

            for (var index = 0; index < sketch.Profile.Size; index++)
            {
                if (TryGetPlanLoop(sketch.Profile[index], out var loop))
                {
                    loops.Add(loop);
                }
            }
        }

        return loops.Count > 0;
    }

    private static bool TryGetPlanLoop(CurveArray curves, out List<XYZ> loop)
    {
        loop = new List<XYZ>();
        foreach (Curve curve in curves)
        {
            foreach (var vertex in curve.Tessellate())
            {
                // Z is dropped so overlap is judged in plan. A point within tolerance of the
                // previous one is skipped, which removes the endpoint shared by adjacent
                // tessellated curves.
                var planVertex = new XYZ(vertex.X, vertex.Y, 0);
                if (loop.Count == 0 || loop[loop.Count - 1].DistanceTo(planVertex) > CoordinateToleranceFeet)
                {
                    loop.Add(planVertex);
                }
            }
        }

        // A closing point equal to the first is removed, because edge loops close the polygon with
        // a modulo index. Example: a tessellated square gives 5 points with the last equal to the
        // first, leaving 4.
        if (loop.Count > 1 && loop[0].DistanceTo(loop[loop.Count - 1]) <= CoordinateToleranceFeet)
        {
            loop.RemoveAt(loop.Count - 1);
        }

        return loop.Count >= 3;
    }

    private static bool PlanProfilesOverlap(List<List<XYZ>> hostLoops, List<List<XYZ>> shaftLoops)
    {
        // Profiles overlap if edges properly cross or a vertex of one lies strictly inside the
        // other. The containment checks catch a shaft wholly inside the slab, where no edges
        // cross.
        return EdgesCross(hostLoops, shaftLoops) ||
            HasPointInside(shaftLoops, hostLoops) ||
            HasPointInside(hostLoops, shaftLoops);
    }

    private static bool HasPointInside(List<List<XYZ>> sourceLoops, List<List<XYZ>> targetLoops)
    {
        foreach (var sourceLoop in sourceLoops)
        {
            foreach (var vertex in sourceLoop)
            {
                if (ContainsPoint(targetLoops, vertex))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool ContainsPoint(List<List<XYZ>> loops, XYZ point)
    {
        // Even-odd parity is counted across all loops together, so a point inside an inner hole
        // loop has an even count and is outside. A point on any boundary returns false, so loops
        // that only touch do not overlap.
        var crossings = 0;
        foreach (var loop in loops)
        {
            if (PointOnLoop(loop, point))
            {
                return false;
            }

            crossings += LoopCrossings(loop, point);
        }

        return crossings % 2 == 1;
    }

    private static int LoopCrossings(List<XYZ> loop, XYZ point)
    {
        var crossings = 0;
        for (var index = 0; index < loop.Count; index++)
        {
            var start = loop[index];
            var end = loop[(index + 1) % loop.Count];
            // Half-open Y comparison avoids counting a vertex twice and skips horizontal edges, so
            // the division below never has a zero denominator.
            var crosses = (start.Y > point.Y) != (end.Y > point.Y);
            if (!crosses)
            {
                continue;
            }

            // Only edges crossing to the right of the point, beyond tolerance, are counted.
            // Example: edge (2,0)-(2,4) and point (0,1) give xAtHeight 2 > 0, one crossing.
            var xAtHeight = start.X + ((point.Y - start.Y) * (end.X - start.X) / (end.Y - start.Y));
            if (xAtHeight > point.X + CoordinateToleranceFeet)
            {
                crossings++;
            }
        }

        return crossings;
    }

    private static bool PointOnLoop(List<XYZ> loop, XYZ point)
    {
        for (var index = 0; index < loop.Count; index++)
        {
            var start = loop[index];
            var end = loop[(index + 1) % loop.Count];
            if (DistanceToSegment(start, end, point) <= CoordinateToleranceFeet)
            {
                return true;
            }
        }

        return false;
    }

    private static double DistanceToSegment(XYZ start, XYZ end, XYZ point)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = (dx * dx) + (dy * dy);
        // A segment shorter than the tolerance is treated as a point.
        if (lengthSquared <= CoordinateToleranceFeet * CoordinateToleranceFeet)
        {
            return start.DistanceTo(point);
        }

        // The projection parameter is clamped to [0,1], so the distance is measured to the
        // segment, not the infinite line. Example: segment (0,0)-(4,0) and point (6,1) give 1.5,
        // clamped to 1, so the distance is sqrt(5).
        var parameter = (((point.X - start.X) * dx) + ((point.Y - start.Y) * dy)) / lengthSquared;
        parameter = Math.Max(0, Math.Min(1, parameter));
        var deltaX = point.X - (start.X + (parameter * dx));
        var deltaY = point.Y - (start.Y + (parameter * dy));
        return Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY));
    }

    private static bool EdgesCross(List<List<XYZ>> hostLoops, List<List<XYZ>> shaftLoops)
    {
        foreach (var hostLoop in hostLoops)
        {
            foreach (var shaftLoop in shaftLoops)
            {
                for (var hostIndex = 0; hostIndex < hostLoop.Count; hostIndex++)
                {
                    var hostStart = hostLoop[hostIndex];
                    var hostEnd = hostLoop[(hostIndex + 1) % hostLoop.Count];
                    for (var shaftIndex = 0; shaftIndex < shaftLoop.Count; shaftIndex++)
                    {
                        var shaftStart = shaftLoop[shaftIndex];
                        var shaftEnd = shaftLoop[(shaftIndex + 1) % shaftLoop.Count];
                        if (SegmentsCross(hostStart, hostEnd, shaftStart, shaftEnd))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    private static bool SegmentsCross(XYZ firstStart, XYZ firstEnd, XYZ secondStart, XYZ secondEnd)
    {
        var firstSecondToFirst = Orient(firstStart, firstEnd, secondStart);
        var firstSecondToSecond = Orient(firstStart, firstEnd, secondEnd);
        var secondFirstToFirst = Orient(secondStart, secondEnd, firstStart);
        var secondFirstToSecond = Orient(secondStart, secondEnd, firstEnd);
        // Only proper crossings count: both products must be strictly negative, so collinear or
        // touching edges, where Orient is 0, do not.
        return firstSecondToFirst * firstSecondToSecond < 0 &&
            secondFirstToFirst * secondFirstToSecond < 0;
    }

    private static int Orient(XYZ start, XYZ end, XYZ point)
    {
        var cross = ((end.X - start.X) * (point.Y - start.Y)) - ((end.Y - start.Y) * (point.X - start.X));
        // The tolerance grows with edge length, with a minimum of 1, because the cross product
        // scales with it. Example: for a 10 ft edge, a cross of 5E-6 is within 1E-5 and counts as
        // collinear.
        var scale = Math.Max(start.DistanceTo(end), 1);
        if (Math.Abs(cross) <= CoordinateToleranceFeet * scale)
        {
            return 0;
        }

        return cross > 0 ? 1 : -1;
    }

    private static bool RangesOverlap(double minA, double maxA, double minB, double maxB)
    {
        // Ranges must overlap by more than the tolerance. Example: host 0..1 and shaft 1..5 give 0
        // < 5 - tol but not 1 < 1 - tol, so a shaft resting on the slab does not overlap.
        return minA < maxB - CoordinateToleranceFeet && minB < maxA - CoordinateToleranceFeet;
    }
}
