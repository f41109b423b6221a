/*
 * Read-only 2D point over a point wrapper, constructible only inside this assembly; sketch objects
 * build these for their outline points.
 */
using System;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexPoint2
    {
        private readonly IZalsavexPoint2Wrapper zalsavexPoint2;

        internal IZalsavexPoint2Wrapper ZalsavexPoint2Impl => zalsavexPoint2;

        public double X => zalsavexPoint2.X;

        public double Y => zalsavexPoint2.Y;

        internal ZalsavexPoint2(IZalsavexPoint2Wrapper zalsavexPoint2)
        {
            this.zalsavexPoint2 = zalsavexPoint2;
        }

        /// <summary>
        /// Rounds each coordinate to three places, so (0.1234, 5.6789) prints as (0.123, 5.679),
        /// formatted in the current culture.
        /// </summary>
        public override string ToString() =>
            $"({Math.Round(this.X, 3)}, {Math.Round(this.Y, 3)})";
    }
}
