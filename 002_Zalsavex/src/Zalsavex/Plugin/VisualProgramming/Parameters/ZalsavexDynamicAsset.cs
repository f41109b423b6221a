/*
 * Wraps a 3D model asset whose category is always the fixed ThreeDCategory label, while its name
 * is read from the wrapper on each access.
 */
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexDynamicAsset : ZalsavexAsset
    {
        private readonly IZalsavexThreeDAssetWrapper wrapper;

        internal IZalsavexThreeDAssetWrapper IZalsavexThreeDAssetWrapperImpl => wrapper;

        public ZalsavexDynamicAsset(
            IZalsavexThreeDAssetWrapper wrapper, ZalsavexProject project)
            : base(wrapper, project)
        {
            this.wrapper = wrapper;
        }

        public override string Category => ThreeDCategory;
        public override string Name => wrapper.Name;
    }
}
