/*
 * Flattens every boundary loop of a spatial element into a single curve sequence and optionally
 * crops it to a section box using the application's short-curve tolerance. The curves are then
 * merged into a point list in the requested units. EmptyGeometryException is thrown with
 * internalId when no curves remain or fewer than two points result.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extensions;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

internal static class RevitSpatialOutlineExporter
{
    public static IReadOnlyList<DomainPoint3D> Export(SpatialElement spatialElement, UnitSettings units, RevitSectionBoxInfo? sectionBoxInfo, string internalId)
    {
        var boundaryLoops = spatialElement.GetBoundarySegments(
            spatialElement.Document.CreateBoundaryOptions(spatialElement.SpatialElementType, false));

        // SelectMany is deferred, so the Any() check and the merge each enumerate the sequence
        // again. Each enumeration calls GetCurve anew.
        var curves = boundaryLoops is null
            ? Enumerable.Empty<Curve>()
            : boundaryLoops.SelectMany(loop => loop.Select(segment => segment.GetCurve()));

        if (sectionBoxInfo is not null)
        {
            var sectionPlanes = RevitCroppedGeometryExporter.BuildSectionBoxPlanes(sectionBoxInfo);
            curves = RevitCroppedGeometryExporter.CropCurvesToSectionBox(
                curves,
                sectionPlanes,
                spatialElement.Document.Application.ShortCurveTolerance);
        }

        // Cropping can remove every curve even when the element has boundaries.
        if (!curves.Any())
        {
            throw new EmptyGeometryException(internalId);
        }

        var polyline = curves.MergeCurvesToPoints(units, false);

        // A polyline needs at least two points; anything shorter counts as empty geometry.
        return polyline.Count < 2
            ? throw new EmptyGeometryException(internalId)
            : polyline;
    }
}
