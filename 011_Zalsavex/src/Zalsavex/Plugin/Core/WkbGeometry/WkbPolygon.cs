using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.WkbGeometry
{
    /// <summary>
    /// A polygon: the first ring is the outer boundary, the others are holes.
    /// </summary>
    public sealed class WkbPolygon
    {
        public IReadOnlyList<LinearRing> Rings { get; }

        private WkbPolygon(IReadOnlyList<LinearRing> rings)
        {
            Rings = rings;
        }

        /// <summary>
        /// Null when there is no ring or any ring is null.
        /// </summary>
        public static WkbPolygon? TryCreate(IEnumerable<LinearRing?>? rings)
        {
            var list = rings?.ToList();
            if (list == null || list.Count == 0 || list.Any(r => r == null))
            {
                return null;
            }

            return new WkbPolygon(list!);
        }

        /// <summary>
        /// Builds the rings from plain coordinates; null when any ring is not a valid ring.
        /// </summary>
        public static WkbPolygon? TryCreate(IReadOnlyList<IReadOnlyList<(double X, double Y)>>? rings)
        {
            return rings == null
                ? null
                : TryCreate(rings.Select(ring => LinearRing.TryCreate(ring?.Select(p => new Point(p.X, p.Y)))));
        }
    }
}
