/*
 * Converts a polyline into WKB for a ProjectedGeometry. Only the X and Y of each point are kept,
 * and the points form a single ring with a 1e-10 tolerance. That ring becomes a one-polygon
 * multipolygon, and a failure to build the ring or write the WKB returns null.
 */
using Google.Protobuf;
using Zalsavex.Data.View.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.WkbGeometry;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class PolylineToProjectedGeometryConverter
{
    public static ProjectedGeometry? ToProjectedGeometry(DomainPolyline polyline)
    {
        // Covers both a null polyline and a polyline whose Points list is null.
        if (polyline?.Points == null)
        {
            return null;
        }

        var points = polyline.Points.Select(ToPoint).ToList();
        var ring = LinearRing.TryCreate(points, 0.0000000001);
        if (ring == null)
        {
            return null;
        }

        var multiPolygon = WkbMultiPolygon.FromPolygon(WkbPolygon.TryCreate(new[] { ring }));
        var wkb = WkbGeometryWriter.Write(multiPolygon);
        if (wkb == null)
        {
            return null;
        }

        return new ProjectedGeometry
        {
            Wkb = ByteString.CopyFrom(wkb)
        };
    }

    private static Point ToPoint(DomainPoint3D point) => new(point.X, point.Y);
}
