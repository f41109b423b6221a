/*
 * Wraps a freehand sketch stroke, labelling it with its outline points and id.
 */
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexSketchFreehand : ZalsavexSketchObject
    {
        private readonly IZalsavexSketchObjectWrapper zalsavexSketchFreehand;
        internal IZalsavexSketchObjectWrapper ZalsavexSketchFreehandImpl => zalsavexSketchFreehand;

        public ZalsavexSketchFreehand(
            IZalsavexSketchObjectWrapper zalsavexSketchFreehand,
            ZalsavexProject project)
            : base(zalsavexSketchFreehand, project)
        {
            this.zalsavexSketchFreehand = zalsavexSketchFreehand;
        }

        /// <summary>
        /// Points is rebuilt on each call, and the points are joined by commas in their rounded (x,
        /// y) form, e.g. SketchFreehand: (0, 0),(1.5, 2) followed by the id.
        /// </summary>
        public override string ToString() =>
            $"SketchFreehand: {string.Join(",", Points)} {ObjectId}";
    }
}
