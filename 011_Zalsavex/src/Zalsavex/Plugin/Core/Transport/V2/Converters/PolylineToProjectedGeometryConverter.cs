/*
 * Turns a domain polyline's points into a projected geometry whose WKB holds a one-polygon
 * multipolygon. It returns null for a null polyline or point list, when LinearRing.TryCreate
 * rejects the points at tolerance 1e-10, or when the writer returns null.
 */
using System.Linq;
using Zalsavex.Data.View.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.WkbGeometry;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
  public static class PolylineToProjectedGeometryConverter
  {
    public static ProjectedGeometry ToProjectedGeometry(DomainPolyline polyline)
    {
      if (polyline?.Points == null)
      {
        return null;
      }

      var points = polyline.Points
          .Select(ToPoint)
          .ToList();

      var ring = LinearRing.TryCreate(points, 1e-10);
      if (ring == null)
      {
        return null;
      }

      var polygon = WkbPolygon.TryCreate(new[] { ring });

      var wkb = WkbGeometryWriter.Write(WkbMultiPolygon.FromPolygon(polygon));
      if (wkb != null)
      {
        return new ProjectedGeometry
        {
          Wkb = Google.Protobuf.ByteString.CopyFrom(wkb),
        };
      }

      return null;
    }

    private static Point ToPoint(DomainPoint3D point)
    {
      // Only X and Y are used, so Z is dropped.
      return new Point(point.X, point.Y);
    }
  }
}
