/*
 * Exposes the X and Y coordinates of a two-dimensional point, read from the wrapped point on each
 * access; the sketch wrappers create one for each user point.
 */
using Almetia.Core.Model.Geometry2;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    /// <summary>
    /// Wrapper class of Almetia.Core.Model.Geometry2.Point2
    /// </summary>
    public class ZalsavexPoint2Wrapper : IZalsavexPoint2Wrapper
    {
        private readonly Point2 point2;
        internal Point2 Point2 => point2;
        
        public double X => point2.X;
        public double Y => point2.Y;

        /// <summary>
        /// Internal, so only this assembly creates these wrappers.
        /// </summary>
        internal ZalsavexPoint2Wrapper(Point2 point2)
        {
            this.point2 = point2;
        }
    }
    
    
}
