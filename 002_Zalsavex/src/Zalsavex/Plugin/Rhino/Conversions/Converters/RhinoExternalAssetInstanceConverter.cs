/*
 * Produces an ExternalAssetInstance that places an already converted asset, referenced by
 * ReferenceAssetId, under a parent object with a transform. Convert first rescales the transform's
 * translation into Almetia units. It then copies the name, ids and properties and builds the
 * external and source properties. Unlike the asset converters, it attaches no bounding-box
 * artifacts.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Model.External;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using System.ComponentModel.Composition;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters
{
    /// <summary>
    /// Converts a Rhino definition instance to an Almetia Asset instance
    /// </summary>
    [Export(typeof(IObjectConverter))]
    public class RhinoExternalAssetInstanceConverter : IObjectConverter
    {
        /// <summary>
        /// Determines if the converter is able to convert the provided conversion
        /// </summary>
        /// <param name="pendingConversion">Conversion to convert</param>
        /// <returns>True if that converter can convert this conversion</returns>
        public bool CanConvert(IPendingConversion pendingConversion)
        {
            ValidationExtensions.ThrowIfNull(pendingConversion, nameof(pendingConversion));
            return pendingConversion.IsType<RhinoExternalAssetInstanceConversion>();
        }

        /// <summary>
        /// Relies on CanConvert having matched the type, since the cast throws otherwise.
        /// </summary>
        public IConversionResult Convert(IPendingConversion pendingConversion)
        {
            RhinoExternalAssetInstanceConversion definitionInstanceConversion = (RhinoExternalAssetInstanceConversion)pendingConversion;

            // Scale the transform if needed
            var assetTransform = definitionInstanceConversion.Transform;
            // A null transform is left as it is and becomes the instance's Transform unchanged.
            if(assetTransform is not null)
            {
                // Only entries [3][0..2] of the matrix are multiplied, which hold the translation
                // in Almetia's column-major layout, so rotation and scale stay as they are. For
                // example, with a factor of 0.001 a translation X of 2500 becomes 2.5. The change
                // is written into the matrix the conversion's Transform refers to, so the
                // initializer below can assign Transform directly.
                assetTransform.Scale(definitionInstanceConversion.ConversionOptions.Units.ToAlmetiaScale);
            }

            var rhinoExternalAsset = new ExternalAssetInstance
            {
                Asset = new AlmetiaReference { ObjectId = definitionInstanceConversion.ReferenceAssetId },
                Name = definitionInstanceConversion.Name,
                ParentObjectId = definitionInstanceConversion.ParentObjectId,
                Properties = definitionInstanceConversion.Properties,
                Transform = definitionInstanceConversion.Transform,
                ExternalProperties = definitionInstanceConversion.ObjectId.GetExternalProperties(definitionInstanceConversion.Hash),
                SourceProperties = SourcePropertiesProvider.CreateSourceProperties(definitionInstanceConversion.ExternalId, definitionInstanceConversion.ExternalIdType)
            };
            // No bounding-box artifacts are passed, so only the referenced asset carries them.
            return new ConversionResult(
                 pendingConversion.OrderNumber,
                 rhinoExternalAsset,
                 pendingConversion.IsDesignAppObject,
                 pendingConversion.ChangeType);
        }
    }
}
