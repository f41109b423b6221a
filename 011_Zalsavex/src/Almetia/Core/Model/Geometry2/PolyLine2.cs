using System.Collections.Generic;

namespace Almetia.Core.Model.Geometry2
{
    /// <summary>
    /// Connected segments through Points, in order; a closed outline repeats its first point last.
    /// </summary>
    public class PolyLine2 : IGeometry2
    {
        public List<Point2> Points { get; set; }
    }
}
