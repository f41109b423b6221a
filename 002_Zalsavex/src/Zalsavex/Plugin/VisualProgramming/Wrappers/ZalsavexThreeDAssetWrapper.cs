/*
 * Wraps a 3D model asset as a known object and exposes it directly, along with a display name.
 */
using System.Text.RegularExpressions;
using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexThreeDAssetWrapper : ZalsavexKnownObjectWrapper, IZalsavexThreeDAssetWrapper
    {
        readonly ThreeDModelDynamicAsset? asset;
        public ThreeDModelDynamicAsset? Value => asset;
        
        public ZalsavexThreeDAssetWrapper(ThreeDModelDynamicAsset asset) : base(asset)
        {
            this.asset = asset;
        }

        /// <summary>
        /// Drops a leading lowercase almetia: scheme and the type segment up to the first slash,
        /// the same way the static asset and view wrappers do.
        /// </summary>
        public string Name => Regex.Replace(asset.Name, @"^almetia:[a-z]+\/", "");
    }
}
