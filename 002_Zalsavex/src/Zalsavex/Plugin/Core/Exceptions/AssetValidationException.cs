using System;
using Almetia.Core.Model.Assets;

namespace Zalsavex.Plugin.Core.Exceptions
{
    /// <summary>
    /// Base class for asset validation exceptions.
    /// </summary>
    public abstract class AssetValidationException : Exception
    {
        /// <summary>
        /// The asset on which validation failed.
        /// </summary>
        public ThreeDModelDynamicAsset Asset { get; }

        /// <summary>
        /// Timestamp of the target asset.
        /// </summary>
        public DateTime? Timestamp => Asset.ModifiedTimestamp ?? Asset.CreatedTimestamp;

        /// <summary>
        /// Target asset author email.
        /// </summary>
        public string Author => Asset.ModifiedByUser?.Email ?? Asset.CreatedByUser?.Email;

        protected AssetValidationException(ThreeDModelDynamicAsset asset)
        {
            // A null asset is rejected so that Timestamp and Author never dereference null.
            asset.ThrowIfNull(nameof(asset));
            Asset = asset;
        }
    }
}
