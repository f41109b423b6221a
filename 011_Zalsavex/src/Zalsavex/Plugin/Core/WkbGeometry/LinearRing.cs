using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.WkbGeometry
{
    /// <summary>
    /// A closed ring of a polygon: the last point repeats the first, as WKB requires.
    /// </summary>
    public sealed class LinearRing
    {
        public const double DefaultTolerance = 1e-10;

        public IReadOnlyList<Point> Points { get; }

        private LinearRing(IReadOnlyList<Point> points)
        {
            Points = points;
        }

        /// <summary>
        /// Drops consecutive points closer than <paramref name="tolerance"/>, closes the ring, and
        /// returns null when fewer than three distinct points remain.
        /// </summary>
        public static LinearRing? TryCreate(IEnumerable<Point>? points, double tolerance = DefaultTolerance)
        {
            if (points == null)
            {
                return null;
            }

            var cleaned = new List<Point>();
            foreach (var point in points)
            {
                if (double.IsNaN(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.X) || double.IsInfinity(point.Y))
                {
                    return null;
                }

                if (cleaned.Count == 0 || !cleaned[cleaned.Count - 1].IsCloseTo(point, tolerance))
                {
                    cleaned.Add(point);
                }
            }

            // A closing point given by the caller is dropped here and added back below.
            while (cleaned.Count > 1 && cleaned[cleaned.Count - 1].IsCloseTo(cleaned[0], tolerance))
            {
                cleaned.RemoveAt(cleaned.Count - 1);
            }

            if (cleaned.Count < 3)
            {
                return null;
            }

            cleaned.Add(cleaned[0]);
            return new LinearRing(cleaned.ToList());
        }
    }
}
