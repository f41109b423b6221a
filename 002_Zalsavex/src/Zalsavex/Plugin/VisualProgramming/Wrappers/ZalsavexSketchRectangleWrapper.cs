using Almetia.Core.Model;
using Almetia.Core.Model.Geometry2;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    /// <summary>
    /// Rectangle sketch stored as a polyline, adding its length and width.
    /// </summary>
    public class ZalsavexSketchRectangleWrapper:ZalsavexSketchObjectWrapper<PolyLine2>,IZalsavexSketchRectangleWrapper
    {
        private readonly SketchRectangle sketchRectangle;
        internal SketchRectangle SketchRectangle => sketchRectangle;
        public double Length => sketchRectangle.Length;
        public double Width => sketchRectangle.Width;

        internal ZalsavexSketchRectangleWrapper(SketchRectangle sketchRectangle):base(sketchRectangle)
        {
            this.sketchRectangle = sketchRectangle;
        }
    }
}
