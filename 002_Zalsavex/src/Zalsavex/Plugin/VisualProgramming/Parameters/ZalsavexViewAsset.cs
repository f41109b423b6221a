/*
 * Adapts a view wrapper into the asset model by passing it to the base asset with the project and
 * keeping it for view-specific reads.
 */
using Grasshopper.Kernel;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexViewAsset : ZalsavexAsset
    {
        readonly IZalsavexViewWrapper view;
        /// <summary>
        /// Checked for null because a view may have no target, so callers must handle a null
        /// Target. Each read creates a new point.
        /// </summary>
        public ZalsavexPoint Target => view.Target == null ? null : new ZalsavexPoint(view.Target);
        public double[] TransformationMatrix => view.TransformationMatrix;

        internal IZalsavexViewWrapper ZalsavexViewAssetImpl => view;

        public ZalsavexViewAsset(IZalsavexViewWrapper wrapper, ZalsavexProject project) : base(wrapper, project)
        {
            view = wrapper;
        }

        public override string Category => ViewCategory;

        public override string Name => view.Name;

        public override string ToString() => $"View: Target {this.Target} {this.CreatedBy} {ObjectId}";
    }
}
