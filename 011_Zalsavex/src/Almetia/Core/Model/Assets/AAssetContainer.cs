/*
 * Abstract base for asset containers. It adds to the container model the property-blob
 * representations, a detail-level representation, a MIME type, and an optional height and width.
 */
using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Model.Assets
{
    public abstract class AAssetContainer : AContainer,
        IAsset,
        IPropertyBlobRepresentableObject,
        IDetailLevels
    {
        public IRepresentation[] PropertyBlobRepresentations { get; set; }

        /// <inheritdoc />
        public IRepresentation DetailLevels { get; set; }

        /// <summary>
        /// Mime type of the asset
        /// </summary>
        public string MimeType { get; set; }

        /// <inheritdoc />
        public double? Height { get; set; }

        /// <inheritdoc />
        public double? Width { get; set; }
    }
}
