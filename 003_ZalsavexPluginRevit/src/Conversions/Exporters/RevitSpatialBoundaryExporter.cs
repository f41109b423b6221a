/*
 * Converts a Revit spatial element's boundary into rings of scaled points, parallel loops of
 * domain curves and, on the uncropped path, references that tie each curve to the element bounding
 * it. Export fetches the boundary loops and sends each one through one of two builders. BuildRing
 * resolves bounding elements through the resolver. BuildCroppedRing is used when section-box info
 * is given; it clips the curves and records no provenance. Both builders tessellate curves into a
 * point list without consecutive duplicates and close it with CloseRing. Loops that yield fewer
 * than three points or no curves are dropped.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters {
  internal static class RevitSpatialBoundaryExporter {
    public static SpatialBoundaryExport Export (
      SpatialElement spatialElement,
      SpatialElementBoundaryOptions options,
      double scale,
      RevitSpatialBoundingElementResolver resolver,
      RevitSectionBoxInfo sectionBoxInfo = null) {
      spatialElement.ThrowIfNull(nameof(spatialElement));
      options.ThrowIfNull(nameof(options));
      resolver.ThrowIfNull(nameof(resolver));

      // Returning the shared Empty instance means an element with no boundary produces empty lists
      // rather than null.
      var loops = spatialElement.GetBoundarySegments(options);
      if (loops == null || loops.Count == 0)
        return SpatialBoundaryExport.Empty;

      var sectionPlanes = sectionBoxInfo != null ? RevitCroppedGeometryExporter.BuildSectionBoxPlanes(sectionBoxInfo) : null;
      var shortCurveTolerance = spatialElement.Document.Application.ShortCurveTolerance;
      var rings = new List<IReadOnlyList<DomainPoint3D>>();
      var outputLoops = new List<IReadOnlyList<DomainCurveGeometry>>();
      var segmentReferences = new List<DomainSpaceBoundarySegmentReference>();
      // loopIndex follows Revit's loop order and is used as the ring index only on the uncropped
      // path.
      for (uint loopIndex = 0; loopIndex < loops.Count; loopIndex++) {
        var loop = loops[(int)loopIndex];
        var ringResult = sectionPlanes != null ? BuildCroppedRing(loop, scale, sectionPlanes, shortCurveTolerance) : BuildRing(loop, scale, resolver, loopIndex);
        // A closed ring needs at least three points, for example A, B and the repeated A. Skipped
        // loops still use up a loopIndex, so RingIndex values follow Revit's loop positions rather
        // than positions in the returned lists.
        if (ringResult.Points.Count < 3 || ringResult.Curves.Count == 0)
          continue;

        // Rings and Loops are appended together, so index i in one matches index i in the other.
        rings.Add(ringResult.Points);
        outputLoops.Add(ringResult.Curves);
        segmentReferences.AddRange(ringResult.SegmentReferences);
      }

      return new SpatialBoundaryExport(rings, outputLoops, segmentReferences);
    }

    private static RingBuildResult BuildRing (
      IList<BoundarySegment> loop,
      double scale,
      RevitSpatialBoundingElementResolver resolver,
      uint ringIndex
    ) {
      var result = new RingBuildResult();
      // Revit-enclosed spaces use boundary ordering as the deterministic segment index contract.
      foreach (var segment in loop) {
        var curve = segment.GetCurve();
        var tessellated = curve.Tessellate();
        // A segment that tessellates to fewer than two points contributes no points, curves or
        // references.
        if (tessellated.Count < 2)
          continue;

        var boundingElementId = segment.ElementId.ToLong();
        var linkedBoundingElementId = segment.LinkElementId.ToLong();
        // Only the out values are used; an unresolved segment is detected below by an empty
        // boundingEntityId.
        resolver.TryResolve(boundingElementId, linkedBoundingElementId, out var boundingEntityId, out var boundingModelAssetId, out var boundingModelVersion);

        // Each step appends both ends of an edge, and AppendPoint drops the repeat. For example,
        // [p0,p1,p2] gives p0,p1,p1,p2, which becomes p0,p1,p2. The next segment's first point is
        // also dropped if it coincides with p2.
        for (var pointIndex = 0; pointIndex < tessellated.Count - 1; pointIndex++) {
          AppendPoint(result.Points, ToMeters(tessellated[pointIndex], scale), 1e-9);
          AppendPoint(result.Points, ToMeters(tessellated[pointIndex + 1], scale), 1e-9);
        }

        // One boundary segment may map to several domain curves. A curve's SegmentIndex is its
        // position in the ring's Curves list, counted across all segments and including curves
        // that get no reference.
        var curveSegments = curve.ToDomainBoundaryCurves(scale);
        foreach (var curveSegment in curveSegments) {
          var curveIndex = (uint)result.Curves.Count;
          result.Curves.Add(curveSegment);
          // Keep source provenance unresolved instead of using placeholder identifiers.
          if (boundingEntityId == Guid.Empty)
            continue;

          result.SegmentReferences.Add(
            new DomainSpaceBoundarySegmentReference {
              RingIndex = ringIndex,
              SegmentIndex = curveIndex,
              BoundingEntityId = boundingEntityId,
              BoundingModelAssetId = boundingModelAssetId,
              BoundingModelVersion = boundingModelVersion
            });
        }
      }

      // Closing happens once per loop, after every segment has been appended.
      CloseRing(result.Points, 1e-9);
      return result;
    }

    private static RingBuildResult BuildCroppedRing (
      IList<BoundarySegment> loop,
      double scale,
      IReadOnlyList<Plane> sectionPlanes,
      double shortCurveTolerance
    ) {
      var result = new RingBuildResult();
      // Cropped boundaries are tessellated without provenance info.
      var croppedCurves = RevitCroppedGeometryExporter.CropCurvesToSectionBox(loop.Select(segment => segment.GetCurve()), sectionPlanes, shortCurveTolerance);
      foreach (var curve in croppedCurves) {
        var tessellated = curve.Tessellate();
        if (tessellated.Count < 2)
          continue;

        // Unlike BuildRing, each tessellated point is appended once. AppendPoint still removes
        // consecutive duplicates, such as the shared endpoint of adjacent curves.
        for (var pointIndex = 0; pointIndex < tessellated.Count; pointIndex++) {
          AppendPoint(result.Points, ToMeters(tessellated[pointIndex], scale), 1e-9);
        }

        result.Curves.AddRange(curve.ToDomainBoundaryCurves(scale));
      }

      CloseRing(result.Points, 1e-9);
      return result;
    }

    private static DomainPoint3D ToMeters (XYZ point, double scale) =>
      new DomainPoint3D(point.X * scale, point.Y * scale, point.Z * scale);

    /// <summary>
    /// Compares only with the last point, axis by axis, within the tolerance (1e-9 in scaled units
    /// here), so repeats that are not adjacent are kept.
    /// </summary>
    private static void AppendPoint (List<DomainPoint3D> points, DomainPoint3D point, double tolerance) {
      if (points.Count > 0) {
        var previous = points[points.Count - 1];
        if (Math.Abs(previous.X - point.X) <= tolerance &&
            Math.Abs(previous.Y - point.Y) <= tolerance &&
            Math.Abs(previous.Z - point.Z) <= tolerance) {
          return;
        }
      }

      points.Add(point);
    }

    /// <summary>
    /// Appends a copy of the first point when the last point differs from it by more than the
    /// tolerance on any axis. Lists with fewer than two points are left unclosed.
    /// </summary>
    private static void CloseRing (List<DomainPoint3D> points, double tolerance) {
      if (points.Count < 2)
        return;

      var first = points[0];
      var last = points[points.Count - 1];
      if (Math.Abs(first.X - last.X) > tolerance ||
          Math.Abs(first.Y - last.Y) > tolerance ||
          Math.Abs(first.Z - last.Z) > tolerance) {
        points.Add(first);
      }
    }

    /// <summary>
    /// Mutable per-loop accumulator, filled by either BuildRing or BuildCroppedRing and then read
    /// by Export.
    /// </summary>
    private sealed class RingBuildResult
    {
      public List<DomainPoint3D> Points { get; } = new List<DomainPoint3D>();
      public List<DomainCurveGeometry> Curves { get; } = new List<DomainCurveGeometry>();
      public List<DomainSpaceBoundarySegmentReference> SegmentReferences { get; } = new List<DomainSpaceBoundarySegmentReference>();
    }

    /// <summary>
    /// Immutable result. Rings and Loops are parallel per-loop lists, and SegmentReferences is a
    /// flat list addressed by RingIndex and SegmentIndex.
    /// </summary>
    internal sealed class SpatialBoundaryExport
    {
      public IReadOnlyList<IReadOnlyList<DomainPoint3D>> Rings { get; }
      public IReadOnlyList<IReadOnlyList<DomainCurveGeometry>> Loops { get; }
      public IReadOnlyList<DomainSpaceBoundarySegmentReference> SegmentReferences { get; }

      public SpatialBoundaryExport (
        IReadOnlyList<IReadOnlyList<DomainPoint3D>> rings,
        IReadOnlyList<IReadOnlyList<DomainCurveGeometry>> loops,
        IReadOnlyList<DomainSpaceBoundarySegmentReference> segmentReferences
      ) {
        this.Rings = rings.ThrowIfNull(nameof(rings));
        this.Loops = loops.ThrowIfNull(nameof(loops));
        this.SegmentReferences = segmentReferences.ThrowIfNull(nameof(segmentReferences));
      }

      /// <summary>
      /// A single shared instance backed by empty arrays, returned when Revit reports no boundary
      /// loops.
      /// </summary>
      public static SpatialBoundaryExport Empty { get; } = new SpatialBoundaryExport(
        Array.Empty<IReadOnlyList<DomainPoint3D>>(),
        Array.Empty<IReadOnlyList<DomainCurveGeometry>>(),
        Array.Empty<DomainSpaceBoundarySegmentReference>());
    }
  }
}
