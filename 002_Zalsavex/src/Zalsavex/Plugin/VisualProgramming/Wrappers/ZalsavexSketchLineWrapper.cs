/*
 * Specializes the sketch wrapper for line sketches with Line2 geometry. Points, transforms and
 * parent id come from the base, and the concrete sketch stays available internally.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry2;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexSketchLineWrapper:ZalsavexSketchObjectWrapper<Line2>
    {
        private readonly SketchLine sketchLine;

        internal SketchLine SketchLine => sketchLine;
        
        internal ZalsavexSketchLineWrapper(SketchLine sketchLine):base(sketchLine)
        {
            this.sketchLine = sketchLine;
        }
    }
}
