/*
 * Wraps an asset instance as a known object. The base wrapper provides its id and metadata, and
 * the typed reference kept here provides its name and internal access.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexAssetInstanceWrapper : ZalsavexKnownObjectWrapper, IZalsavexAssetInstanceWrapper
    {
        readonly AlmetiaAssetInstance assetInstance;
        internal AlmetiaAssetInstance AssetInstance => assetInstance;
        public string Name => assetInstance.Name;

        public ZalsavexAssetInstanceWrapper(AlmetiaAssetInstance assetInstance) : base(assetInstance)
        {
            this.assetInstance = assetInstance;
        }
    }
}
