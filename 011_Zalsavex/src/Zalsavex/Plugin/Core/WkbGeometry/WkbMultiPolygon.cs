/*
 * Groups polygons into a multipolygon that WkbGeometryWriter writes with one header and a polygon
 * count; FromPolygon wraps a single polygon so it can take multipolygon form.
 */
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.WkbGeometry
{
    public sealed class WkbMultiPolygon
    {
        public IReadOnlyList<WkbPolygon> Polygons { get; }

        public WkbMultiPolygon(IReadOnlyList<WkbPolygon> polygons)
        {
            Polygons = polygons.ThrowIfNull(nameof(polygons));
        }

        /// <summary>
        /// Null when there is no polygon.
        /// </summary>
        public static WkbMultiPolygon? FromPolygon(WkbPolygon? polygon)
        {
            return polygon == null ? null : new WkbMultiPolygon(new[] { polygon });
        }
    }
}
