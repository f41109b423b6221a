/*
 * Builds reference planes from the bounding box of a family symbol's geometry and exports them as
 * plane entries scaled by the caller's factor. The optional cache is keyed by symbol id and stores
 * the planes before scaling. A cache hit is converted directly, and a miss computes the planes,
 * stores them and then converts them. As a result, one cached list can serve calls that use
 * different scales. Any failure while reading geometry or computing the box is logged and yields
 * null instead of throwing.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

internal static class RevitFamilySymbolReferenceExporter
{
    private const int PlaneFormat = 100;

    public static DomainReferenceGeometry? Export(FamilySymbol geometrySymbol, RevitFamilySymbolReferenceCache? cache, GeometryElementCache geometryCache, double scale, ILogger logger)
    {
        geometrySymbol.ThrowIfNull("geometrySymbol");
        geometryCache.ThrowIfNull("geometryCache");
        logger.ThrowIfNull("logger");

        // With no cache, or with a missing or empty cached list, ExportPlanes returns null and the
        // code falls through to compute the planes.
        var cachedReferenceGeometry = ExportPlanes(cache?.GetPlanes(geometrySymbol.Id), scale);
        if (cachedReferenceGeometry is not null)
        {
            return cachedReferenceGeometry;
        }

        var planes = CollectBoundingBoxPlanes(geometrySymbol, geometryCache, logger);
        // The result is null when the symbol has no geometry, no bounding box, or the lookup
        // threw.
        if (planes is null)
        {
            return null;
        }

        // The unscaled planes are cached so that the scale is applied again on every export.
        cache?.Add(geometrySymbol.Id, planes);
        return ExportPlanes(planes, scale);
    }

    private static DomainReferenceGeometry? ExportPlanes(IReadOnlyList<RevitFamilySymbolReferencePlane>? planes, double scale)
    {
        if (planes is null || planes.Count == 0)
        {
            return null;
        }

        var entries = new List<DomainReferenceGeometryEntry>();
        foreach (var plane in planes)
        {
            // Every entry gets the same format constant, and scale is applied to the stored origin
            // here.
            entries.Add(RevitReferenceGeometryHelpers.CreatePlaneEntry(plane.Id, plane.Name, PlaneFormat, plane.Origin, plane.Normal, scale));
        }

        return new DomainReferenceGeometry
        {
            Entries = entries
        };
    }

    private static IReadOnlyList<RevitFamilySymbolReferencePlane>? CollectBoundingBoxPlanes(FamilySymbol geometrySymbol, GeometryElementCache geometryCache, ILogger logger)
    {
        try
        {
            var geometry = geometryCache.GeometryElement(geometrySymbol);
            var bounds = geometry is null ? null : geometry.ComputeBoundingBox();
            return bounds is null ? null : CollectBoundingBoxPlanes(bounds);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "Failed to export bounding box reference geometry for family symbol {SymbolId}.",
                geometrySymbol.Id);
            return null;
        }
    }

    private static List<RevitFamilySymbolReferencePlane> CollectBoundingBoxPlanes(BoundingBoxXYZ box)
    {
        var min = box.Min;
        var max = box.Max;
        var center = new XYZ(
            (min.X + max.X) * 0.5,
            (min.Y + max.Y) * 0.5,
            (min.Z + max.Z) * 0.5);

        var planes = new List<RevitFamilySymbolReferencePlane>();
        // One counter is shared by all three axes through ref, so ids run on without gaps. For a
        // 2×3×0 box, X gives ids 1–3 and Y gives ids 4–6. Z gives only id 7, center_elevation, so
        // the box yields 7 planes in all.
        uint id = 1;

        AddAxisPlanes(planes, ref id, XYZ.BasisX, "left", "center_left_right", "right", max.X - min.X, new XYZ(min.X, center.Y, center.Z), center, new XYZ(max.X, center.Y, center.Z));
        AddAxisPlanes(planes, ref id, XYZ.BasisY, "front", "center_front_back", "back", max.Y - min.Y, new XYZ(center.X, min.Y, center.Z), center, new XYZ(center.X, max.Y, center.Z));
        AddAxisPlanes(planes, ref id, XYZ.BasisZ, "bottom", "center_elevation", "top", max.Z - min.Z, new XYZ(center.X, center.Y, min.Z), center, new XYZ(center.X, center.Y, max.Z));

        return planes;
    }

    private static void AddAxisPlanes(List<RevitFamilySymbolReferencePlane> planes, ref uint id, XYZ axis, string minName, string centerName, string maxName, double extent, XYZ minOrigin, XYZ centerOrigin, XYZ maxOrigin)
    {
        // An axis whose extent is at most 1e-6 has its min and max planes on top of the center
        // plane. Such an axis keeps only the center plane.
        if (extent > 0.000001)
        {
            // The min-side plane points along the negated axis, so both outer planes face away
            // from the box center.
            planes.Add(new RevitFamilySymbolReferencePlane(id++, minName, minOrigin, axis.Negate()));
        }

        planes.Add(new RevitFamilySymbolReferencePlane(id++, centerName, centerOrigin, axis));

        if (extent > 0.000001)
        {
            planes.Add(new RevitFamilySymbolReferencePlane(id++, maxName, maxOrigin, axis));
        }
    }
}
