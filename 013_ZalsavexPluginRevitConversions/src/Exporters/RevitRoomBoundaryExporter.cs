using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extensions;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

/// <summary>
/// Exports Revit spatial element boundaries as one or more meter-scaled rings.
/// </summary>
internal static class RevitRoomBoundaryExporter
{
    /// <summary>
    /// Exports all spatial element boundary loops.
    /// </summary>
    /// <param name="spatialElement">The spatial element to export.</param>
    /// <param name="options">The boundary extraction options.</param>
    /// <param name="scale">The feet-to-meters scale.</param>
    /// <param name="resolver">The bounding element resolver.</param>
    /// <param name="sectionBoxInfo">Optional section box metadata.</param>
    /// <returns>The exported rings.</returns>
    public static RoomBoundaryExport Export(
        SpatialElement spatialElement,
        SpatialElementBoundaryOptions options,
        double scale,
        RevitRoomBoundingElementResolver resolver,
        RevitSectionBoxInfo? sectionBoxInfo = null)
    {
        _ = spatialElement.ThrowIfNull(nameof(spatialElement));
        _ = options.ThrowIfNull(nameof(options));
        _ = resolver.ThrowIfNull(nameof(resolver));

        // Each outer list item is one loop; its index becomes RingIndex in segment references, so
        // loops dropped later leave gaps in ring numbering.
        var loops = spatialElement.GetBoundarySegments(options);
        if (loops is null || loops.Count == 0)
        {
            return RoomBoundaryExport.Empty;
        }

        // Planes are built once per room and shared by every loop.
        var sectionPlanes = sectionBoxInfo is null
            ? null
            : RevitCroppedGeometryExporter.BuildSectionBoxPlanes(sectionBoxInfo);

        var shortCurveTolerance = spatialElement.Document.Application.ShortCurveTolerance;
        var rings = new List<IReadOnlyList<DomainPoint3D>>();
        var loopCurves = new List<IReadOnlyList<DomainCurveGeometry>>();
        var segmentReferences = new List<DomainRoomBoundarySegmentReference>();
        // Loops with fewer than three distinct points or no curves are skipped, but the index
        // still advances, so RingIndex follows the source loop order, not the position in the
        // exported list.
        for (uint index = 0; index < loops.Count; index++)
        {
            // Cropped rings carry no segment references, because clipping breaks the one-to-one
            // match between a curve and its bounding element.
            var result = sectionPlanes is null
                ? BuildRing(loops[(int)index], scale, resolver, index)
                : BuildCroppedRing(loops[(int)index], scale, sectionPlanes, shortCurveTolerance);
            if (result.Points.Count < 3 || result.Curves.Count == 0)
            {
                continue;
            }

            rings.Add(result.Points);
            loopCurves.Add(result.Curves);
            segmentReferences.AddRange(result.SegmentReferences);
        }

        return new RoomBoundaryExport(rings, loopCurves, segmentReferences);
    }

    /// <summary>
    /// Builds an unclipped room boundary ring.
    /// </summary>
    /// <param name="loop">Boundary segments in order.</param>
    /// <param name="scale">The feet-to-meters scale.</param>
    /// <param name="resolver">The bounding element resolver.</param>
    /// <param name="ringIndex">The ring index within the room boundary export.</param>
    /// <returns>The meter-scaled ring point and curve buffers.</returns>
    private static RingBuildResult BuildRing(
        IList<BoundarySegment> loop,
        double scale,
        RevitRoomBoundingElementResolver resolver,
        uint ringIndex)
    {
        var result = new RingBuildResult();
        foreach (var segment in loop)
        {
            var curve = segment.GetCurve();
            var points = curve.Tessellate();
            if (points.Count < 2)
            {
                continue;
            }

            // The result is ignored: an unresolved segment yields Guid.Empty and simply gets no
            // reference.
            _ = resolver.TryResolve(
                segment.ElementId.ToLong(),
                segment.LinkElementId.ToLong(),
                out var boundingEntityId,
                out var boundingModelAssetId,
                out var boundingModelVersion);

            // Both ends of each tessellated span are appended; AppendPoint drops the repeated
            // start, so a three-point arc adds three vertices, not four.
            for (var index = 0; index < points.Count - 1; index++)
            {
                AppendPoint(result.Points, ToMeters(points[index], scale));
                AppendPoint(result.Points, ToMeters(points[index + 1], scale));
            }

            foreach (var domainCurve in curve.ToDomainBoundaryCurves(scale))
            {
                // SegmentIndex counts domain curves across the whole ring, not boundary segments,
                // since one Revit curve can map to several domain curves.
                var segmentIndex = (uint)result.Curves.Count;
                result.Curves.Add(domainCurve);

                // Every domain curve from the same boundary segment gets the same bounding entity.
                if (boundingEntityId != Guid.Empty)
                {
                    result.SegmentReferences.Add(new DomainRoomBoundarySegmentReference
                    {
                        RingIndex = ringIndex,
                        SegmentIndex = segmentIndex,
                        BoundingEntityId = boundingEntityId,
                        BoundingModelAssetId = boundingModelAssetId,
                        BoundingModelVersion = boundingModelVersion
                    });
                }
            }
        }

        // Closure is added after all segments so the first vertex appears once at the end, unless
        // the last point already matches it within tolerance.
        CloseRing(result.Points);
        return result;
    }

    /// <summary>
    /// Builds a section-box clipped room boundary ring.
    /// </summary>
    /// <param name="loop">The boundary segments in order.</param>
    /// <param name="scale">The feet-to-meters scale.</param>
    /// <param name="sectionPlanes">Planes defining the visible section box.</param>
    /// <param name="shortCurveTolerance">Revit short-curve tolerance.</param>
    /// <returns>The meter-scaled room ring.</returns>
    private static RingBuildResult BuildCroppedRing(
        IList<BoundarySegment> loop,
        double scale,
        IReadOnlyList<Plane> sectionPlanes,
        double shortCurveTolerance)
    {
        var result = new RingBuildResult();
        foreach (var curve in RevitCroppedGeometryExporter.CropCurvesToSectionBox(
            loop.Select(segment => segment.GetCurve()),
            sectionPlanes,
            shortCurveTolerance))
        {
            var points = curve.Tessellate();
            if (points.Count < 2)
            {
                continue;
            }

            // Every point is appended; AppendPoint removes the shared joint between consecutive
            // cropped curves.
            for (var index = 0; index < points.Count; index++)
            {
                AppendPoint(result.Points, ToMeters(points[index], scale));
            }

            result.Curves.AddRange(curve.ToDomainBoundaryCurves(scale));
        }

        CloseRing(result.Points);
        return result;
    }

    /// <summary>
    /// Converts a point from feet to meters.
    /// </summary>
    /// <param name="point">The Revit point.</param>
    /// <param name="scale">The feet-to-meters scale.</param>
    /// <returns>The meter-scaled point.</returns>
    private static DomainPoint3D ToMeters(XYZ point, double scale)
    {
        return new DomainPoint3D(
            point.X * scale,
            point.Y * scale,
            point.Z * scale);
    }

    /// <summary>
    /// Appends a point while avoiding duplicate adjacent vertices.
    /// </summary>
    /// <param name="points">The destination point list.</param>
    /// <param name="point">The point to append.</param>
    /// <param name="tolerance">The duplicate tolerance in meters.</param>
    private static void AppendPoint(List<DomainPoint3D> points, DomainPoint3D point, double tolerance = 1e-9)
    {
        // Only the last point is compared, so a point repeated later in the ring is kept, as
        // closure requires.
        if (points.Count > 0)
        {
            var previous = points[^1];
            if (Math.Abs(previous.X - point.X) <= tolerance
                && Math.Abs(previous.Y - point.Y) <= tolerance
                && Math.Abs(previous.Z - point.Z) <= tolerance)
            {
                return;
            }
        }

        points.Add(point);
    }

    /// <summary>
    /// Ensures a ring is explicitly closed.
    /// </summary>
    /// <param name="points">The points to normalize.</param>
    /// <param name="tolerance">The closure tolerance in meters.</param>
    private static void CloseRing(List<DomainPoint3D> points, double tolerance = 1e-9)
    {
        // With fewer than two points there is nothing to close; such rings fail the three-point
        // check in Export.
        if (points.Count < 2)
        {
            return;
        }

        var first = points[0];
        var last = points[^1];
        if (Math.Abs(first.X - last.X) > tolerance
            || Math.Abs(first.Y - last.Y) > tolerance
            || Math.Abs(first.Z - last.Z) > tolerance)
        {
            points.Add(first);
        }
    }

    /// <summary>
    /// Exported room boundary geometry.
    /// </summary>
    internal sealed class RoomBoundaryExport
    {
        /// <summary>
        /// Gets the boundary rings in meters.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<DomainPoint3D>> Rings { get; }

        /// <summary>
        /// Gets the executable loop curves in meters.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<DomainCurveGeometry>> Loops { get; }

        /// <summary>
        /// Gets the optional bounding entity references for loop edges.
        /// </summary>
        public IReadOnlyList<DomainRoomBoundarySegmentReference> SegmentReferences { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RoomBoundaryExport"/> class.
        /// </summary>
        /// <param name="rings">Exported rings in meters.</param>
        /// <param name="loops">Executable loops in meters.</param>
        /// <param name="segmentReferences">Bounding entity references for exported loop edges.</param>
        public RoomBoundaryExport(
            IReadOnlyList<IReadOnlyList<DomainPoint3D>> rings,
            IReadOnlyList<IReadOnlyList<DomainCurveGeometry>> loops,
            IReadOnlyList<DomainRoomBoundarySegmentReference> segmentReferences)
        {
            Rings = rings.ThrowIfNull(nameof(rings));
            Loops = loops.ThrowIfNull(nameof(loops));
            SegmentReferences = segmentReferences.ThrowIfNull(nameof(segmentReferences));
        }

        /// <summary>
        /// Gets an empty room boundary export.
        /// </summary>
        public static RoomBoundaryExport Empty { get; } = new(
            Array.Empty<IReadOnlyList<DomainPoint3D>>(),
            Array.Empty<IReadOnlyList<DomainCurveGeometry>>(),
            Array.Empty<DomainRoomBoundarySegmentReference>());
    }

    /// <summary>
    /// Output buffers for a single boundary ring tessellation pass.
    /// </summary>
    private sealed class RingBuildResult
    {
        /// <summary>
        /// Gets the mutable tessellated point list for the ring.
        /// </summary>
        public List<DomainPoint3D> Points { get; } = [];

        /// <summary>
        /// Gets the mutable curve list for the ring's boundary segments.
        /// </summary>
        public List<DomainCurveGeometry> Curves { get; } = [];

        /// <summary>
        /// Gets bounding entity references for exported room boundary segments.
        /// </summary>
        public List<DomainRoomBoundarySegmentReference> SegmentReferences { get; } = [];
    }
}
