/*
 * Wraps a sketch line, labelling it with its points and id in the same way as a freehand stroke.
 */
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexSketchLine : ZalsavexSketchObject
    {
        private readonly IZalsavexSketchObjectWrapper zalsavexSketchLine;

        internal IZalsavexSketchObjectWrapper ZalsavexSketchLineImpl => zalsavexSketchLine;

        public ZalsavexSketchLine(
            IZalsavexSketchObjectWrapper zalsavexSketchLine,
            ZalsavexProject project)
            : base(zalsavexSketchLine, project)
        {
            this.zalsavexSketchLine = zalsavexSketchLine;
        }

        /// <summary>
        /// An empty point list prints as SketchLine: followed by two spaces and the id, because
        /// string.Join over no items yields an empty string.
        /// </summary>
        public override string ToString() =>
            $"SketchLine: {string.Join(",", Points)} {ObjectId}";
    }
}
