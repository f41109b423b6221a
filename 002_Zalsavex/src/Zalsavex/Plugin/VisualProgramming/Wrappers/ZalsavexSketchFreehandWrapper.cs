/*
 * Specializes the sketch wrapper for freehand sketches, whose geometry type is Nurbs2. It keeps
 * the concrete sketch for internal use, while all shared sketch data comes from the base.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry2;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexSketchFreehandWrapper : ZalsavexSketchObjectWrapper<Nurbs2>
    {
        private readonly SketchFreehand sketchFreehand;

        internal SketchFreehand SketchFreehand => sketchFreehand;
        

        internal ZalsavexSketchFreehandWrapper(SketchFreehand sketchFreehand):base(sketchFreehand)
        {
            this.sketchFreehand = sketchFreehand;
        }
    }
}
