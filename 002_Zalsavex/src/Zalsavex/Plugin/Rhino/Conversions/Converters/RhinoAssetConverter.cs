/*
 * Turns a pending RhinoAssetConversion into a ConversionResult that wraps a
 * ThreeDModelDynamicAsset. CanConvert lets the caller pick this converter by the pending
 * conversion's type. Convert then copies the prepared name, ids, properties and source data
 * straight across, and adds an optional thumbnail and bounding-box artifacts scaled to Almetia
 * units.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using System.Buffers;
using System.ComponentModel.Composition;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters
{
    /// <summary>
    ///  Converts a Rhino Definition to an Almetia Asset
    /// </summary>
    [Export(typeof(IObjectConverter))]
    public class RhinoAssetConverter : IObjectConverter
    {
        /// <summary>
        /// Determines if the converter is able to convert the provided conversion
        /// </summary>
        /// <param name="pendingConversion">Conversion to convert</param>
        /// <returns>True if that converter can convert this conversion</returns>
        public bool CanConvert(IPendingConversion pendingConversion)
        {
            ValidationExtensions.ThrowIfNull(pendingConversion, nameof(pendingConversion));
            return pendingConversion.IsType<RhinoAssetConversion>();
        }

        /// <summary>
        /// Assumes CanConvert has already matched the type, since the cast throws for any other
        /// pending conversion type.
        /// </summary>
        public IConversionResult Convert(IPendingConversion pendingConversion)
        {
            RhinoAssetConversion rhinoConversion = (RhinoAssetConversion)pendingConversion;

            // Stays null when the conversion carries no Thumbnail, so the asset goes out without a
            // preview.
            Representation repr = null;
            if (rhinoConversion.Thumbnail != null)
            {
                repr = new Representation
                {
                    Data = new ReadOnlySequence<byte>(rhinoConversion.Thumbnail.ToByteSequence()),
                    MimeType = Almetia.Core.Model.MimeType.Png.ToMimeString()
                    // Previews only support Png
                };
            }

            // The asset's ObjectId is AssetId rather than the Rhino ObjectId, and that same
            // AssetId owns the bounding-box artifact. If BoundingBox still holds its default
            // BoundingBox.Empty, which is not valid, the artifact list is null.
            return new ConversionResult(
                rhinoConversion.OrderNumber,
                new ThreeDModelDynamicAsset
                {
                    Name = rhinoConversion.Name,
                    ObjectId = rhinoConversion.AssetId,
                    Properties = rhinoConversion.Properties,
                    Thumbnail = repr,
                    ExternalProperties = rhinoConversion.ExternalProperties,
                    SourceProperties = rhinoConversion.SourceProperties
                },
                pendingConversion.IsDesignAppObject,
                pendingConversion.ChangeType,
                rhinoConversion.BoundingBox.ToBoundingBoxArtifacts(rhinoConversion.AssetId, rhinoConversion.ConversionOptions.Units.ToAlmetiaScale));
        }
    }
}
