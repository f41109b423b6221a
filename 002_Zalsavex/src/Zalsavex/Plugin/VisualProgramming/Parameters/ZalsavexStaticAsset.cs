/*
 * Wraps an asset whose category label is taken from its wrapper rather than fixed.
 */
using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using Zalsavex.Plugin.VisualProgramming.Wrappers;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexStaticAsset : ZalsavexAsset
    {
        private readonly IZalsavexStaticAssetWrapper asset;
        private readonly string category;

        internal IZalsavexStaticAssetWrapper ZalsavexStaticAssetImpl => this.asset;

        public override string Category => category;

        public ZalsavexStaticAsset(
            IZalsavexStaticAssetWrapper zalsavexStaticAsset,
            ZalsavexProject project)
            : base(zalsavexStaticAsset, project)
        {
            this.asset = zalsavexStaticAsset;
            // The category is read once here and cached, so later changes on the wrapper do not
            // show up in Category or in sorting. Name, by contrast, is read afresh each time.
            category = asset.Category;
        }

        public override string Name => this.asset.Name;
    }
}
