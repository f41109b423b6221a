/*
 * Read-only 3D point over a point wrapper, constructible only inside this assembly.
 */
using System;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexPoint
    {
        private readonly IZalsavexPointWrapper point;

        public double X => point.X;

        public double Y => point.Y;

        public double Z => point.Z;

        internal IZalsavexPointWrapper ZalsavexPointImpl => point;

        internal ZalsavexPoint(IZalsavexPointWrapper zalsavexPoint)
        {
            point = zalsavexPoint;
        }

        /// <summary>
        /// Each coordinate is rounded to three places using Math.Round's default to-even midpoint
        /// rule, e.g. (1.23456, 2, 0) prints as (1.235, 2, 0).
        /// </summary>
        public override string ToString() =>
            $"({Math.Round(this.X, 3)}, {Math.Round(this.Y, 3)}, {Math.Round(this.Z, 3)})";
    }
}
