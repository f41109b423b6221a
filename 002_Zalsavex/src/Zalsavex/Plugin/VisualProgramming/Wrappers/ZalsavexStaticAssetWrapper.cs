/*
 * Wraps a static asset as a known object, stripping its name for display and sorting it into a
 * coarse category by MIME type. GetAssetCategory starts from the asset's own MIME type and, when
 * that is empty, falls back to the first property blob's type. It then converts the string to a
 * MimeType value and maps it to Image, PDF, 3d model or Miscellaneous.
 */
using System.Text.RegularExpressions;
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexStaticAssetWrapper : ZalsavexKnownObjectWrapper, IZalsavexStaticAssetWrapper
    {
        private readonly StaticAsset staticAsset;
        internal StaticAsset StaticAsset => staticAsset;
        /// <summary>
        /// Strips a leading lowercase scheme-and-type prefix, e.g. "almetia:image/plan.png"
        /// becomes "plan.png"; other names pass unchanged.
        /// </summary>
        public string Name => Regex.Replace(staticAsset.Name, @"^almetia:[a-z]+\/", "");
        /// <summary>
        /// Computed again on each read, so it follows changes to the asset's MIME data.
        /// </summary>
        public string Category => GetAssetCategory();

        public ZalsavexStaticAssetWrapper(StaticAsset staticAsset):base(staticAsset)
        {
            this.staticAsset = staticAsset;
        }

        private string GetAssetCategory()
        {
            var mimeType = this.staticAsset.MimeType;
            if (string.IsNullOrEmpty(this.staticAsset.MimeType))
            {
                // Only the first blob is consulted. A null or empty blob array, or an empty type
                // on the first blob, ends in Miscellaneous without any parsing. An asset with no
                // MIME type whose first blob has one is categorised from that blob's type.
                if (this.staticAsset.PropertyBlobRepresentations != null && this.staticAsset.PropertyBlobRepresentations.Length > 0 && !string.IsNullOrEmpty(this.staticAsset.PropertyBlobRepresentations[0].MimeType))
                {
                    mimeType = this.staticAsset.PropertyBlobRepresentations[0].MimeType;
                }
                else
                {
                    return "Miscellaneous";
                }
            }

            var mimeTypeEnum = mimeType.ToMimeType();
            string category;
            // Any value without its own case falls to Miscellaneous, so a format needs a case here
            // to get another category.
            switch (mimeTypeEnum)
            {
                case MimeType.Jpg:
                case MimeType.Png:
                case MimeType.Svg:
                    category = "Image";
                    break;
                case MimeType.Pdf:
                    category = "PDF";
                    break;
                case MimeType.Dwg:
                case MimeType.AlmetiaObjectJson:
                case MimeType.Gltf:
                case MimeType.Obj:
                    category = "3d model";
                    break;
                default:
                    category = "Miscellaneous";
                    break;
            }
            return category;
        }
    }
}
