/*
 * Wraps a sketch rectangle, adding length and width from the rectangle wrapper to the shared
 * sketch data.
 */
using System;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexSketchRectangle : ZalsavexSketchObject
    {
        private readonly IZalsavexSketchRectangleWrapper zalsavexSketchRectangle;

        internal IZalsavexSketchRectangleWrapper ZalsavexSketchRectangleImpl => zalsavexSketchRectangle;

        public double Length => zalsavexSketchRectangle.Length;

        public double Width => zalsavexSketchRectangle.Width;

        public ZalsavexSketchRectangle(
            IZalsavexSketchRectangleWrapper zalsavexSketchRectangle,
            ZalsavexProject project)
            : base(zalsavexSketchRectangle, project)
        {
            this.zalsavexSketchRectangle = zalsavexSketchRectangle;
        }

        /// <summary>
        /// Only the width goes into the label, rounded to three places, so two rectangles of equal
        /// width but different length print alike apart from their ids.
        /// </summary>
        public override string ToString() =>
            $"SketchRectangle: Width={Math.Round(this.Width, 3)} {ObjectId}";
    }
}
