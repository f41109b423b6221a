/*
 * Lists the two geometry type codes handled, as uint: Polygon is 3 and MultiPolygon is 6.
 */
namespace Zalsavex.Plugin.Core.WkbGeometry
{
    public enum WkbGeometryType : uint
    {
        Polygon = 3,
        MultiPolygon = 6,
    }
}
