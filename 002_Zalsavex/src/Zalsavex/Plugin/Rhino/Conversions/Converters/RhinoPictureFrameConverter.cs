/*
 * Turns a pending Rhino picture frame into a static PNG asset. Convert describes the asset with
 * its name, ids, properties and source tags, reads the image file into bytes, and returns those
 * bytes with bounding box artifacts scaled to Almetia units. CanConvert accepts only
 * RhinoPictureFrameConversion, which Convert casts without checking.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using System.ComponentModel.Composition;
using System.Drawing;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters
{
    /// <summary>
    /// Defines the <see cref="RhinoPictureFrameConverter" />.
    /// </summary>
    [Export(typeof(IObjectConverter))]
    public class RhinoPictureFrameConverter : IObjectConverter
    {
        /// <inheritdoc/>
        public bool CanConvert(IPendingConversion pendingConversion)
        {
            pendingConversion.ThrowIfNull(nameof(pendingConversion));

            return pendingConversion.IsType<RhinoPictureFrameConversion>();
        }

        /// <inheritdoc/>
        public IConversionResult Convert(IPendingConversion pendingConversion)
        {
            var pendingRhinoPictureFrameConversion = (RhinoPictureFrameConversion)pendingConversion;

            // The asset's object id comes from AssetId, while the external and source properties
            // are keyed on the Rhino ObjectId. This keeps the asset linked to the Rhino object it
            // came from.
            var asset = new StaticAsset
            {
                Name = pendingRhinoPictureFrameConversion.Name,
                MimeType = MimeType.Png.ToMimeString(),
                ObjectId = pendingRhinoPictureFrameConversion.AssetId,
                Properties = pendingRhinoPictureFrameConversion.Properties,
                ExternalProperties = pendingRhinoPictureFrameConversion.ObjectId.GetExternalProperties(pendingRhinoPictureFrameConversion.Hash),
                SourceProperties = SourcePropertiesProvider.CreateSourceProperties(
                    pendingRhinoPictureFrameConversion.ObjectId.ToString(),
                    ExternalIdType.Rhino,
                    SourceTagsType.Image),
            };

            // The image is loaded from ImagePath, and a missing or unreadable file makes the
            // Bitmap constructor throw. The using declaration disposes the bitmap only after the
            // return expression, including its byte sequence, has been evaluated.
            using var image = new Bitmap(pendingRhinoPictureFrameConversion.ImagePath);

            // The bytes are labelled PNG. The bounding box artifacts are tied to AssetId and
            // scaled with the same unit scale that vertices and translations use elsewhere.
            return new FileRepresentationConversionResult(
                image.ToByteSequence(),
                MimeType.Png,
                pendingConversion.OrderNumber,
                asset,
                pendingConversion.IsDesignAppObject,
                pendingRhinoPictureFrameConversion.ChangeType,
                pendingRhinoPictureFrameConversion.BoundingBox.ToBoundingBoxArtifacts(
                pendingRhinoPictureFrameConversion.AssetId,
                pendingRhinoPictureFrameConversion.ConversionOptions.Units.ToAlmetiaScale));
        }
    }
}
