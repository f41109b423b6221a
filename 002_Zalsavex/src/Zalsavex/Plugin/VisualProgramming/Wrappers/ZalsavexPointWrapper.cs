/*
 * Exposes a three-dimensional point's X, Y and Z, reading them from the wrapped point on each
 * access, and keeps the point itself for internal use.
 */
using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexPointWrapper : IZalsavexPointWrapper
    {
        private readonly Point point;
        internal Point AlmetiaPoint => point;

        public ZalsavexPointWrapper(Point almetiaPoint)
        {
            this.point = almetiaPoint;
        }

        public double X => point.X;
        public double Y => point.Y;
        public double Z => point.Z;
    }
}
