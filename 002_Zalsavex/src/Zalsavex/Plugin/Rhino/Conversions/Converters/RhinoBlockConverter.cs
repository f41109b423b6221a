/*
 * Builds a ThreeDModelDynamicAsset for a Rhino block definition by looking the definition up in
 * the live Rhino document. Convert resolves the document from the serial number in
 * ConversionOptions and finds the InstanceDefinition by BlockId. It then renders a thumbnail
 * through InstanceDefinitionExtensions and derives the name, external properties and sub-asset
 * source tags itself. Finally it wraps the asset in a ConversionResult with scaled bounding-box
 * artifacts.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using static Zalsavex.Plugin.Rhino.Extensions.InstanceDefinitionExtensions;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters
{
    /// <summary>
    /// Rhino definition converter
    /// </summary>
    [Export(typeof(IObjectConverter))]
    public class RhinoBlockConverter : IObjectConverter
    {
        /// <summary>
        /// Determines if the converter is able to convert the provided conversion
        /// </summary>
        /// <param name="pendingConversion">Conversion to convert</param>
        /// <returns>True if that converter can convert this conversion</returns>
        public bool CanConvert(IPendingConversion pendingConversion)
        {
            ValidationExtensions.ThrowIfNull(pendingConversion, nameof(pendingConversion));
            return pendingConversion.IsType<RhinoBlockConversion>();
        }

        /// <summary>
        /// Performs the conversion of a Rhino InstanceDefinition into an AlmetiaObject
        /// </summary>
        /// <param name="pendingConversion">Pending conversion adapter for a Rhino GeometryBase</param>
        /// <returns>The Rhino definition conversion result</returns>
        public IConversionResult Convert(IPendingConversion pendingConversion)
        {
            RhinoBlockConversion definitionConversion = (RhinoBlockConversion)pendingConversion;

            ValidationExtensions.ThrowIfNull(pendingConversion, nameof(pendingConversion));

            Guid definitionId = definitionConversion.BlockId;

            // A serial number that matches no open document gives null here, and the next check
            // turns that into an exception. The Default options carry the serial of whichever
            // document was active when they were first created.
            RhinoDoc rhinoDoc = RhinoDoc.FromRuntimeSerialNumber(definitionConversion.ConversionOptions.DocumentRuntimeSerialNumber);
            ValidationExtensions.ThrowIfNull(rhinoDoc, nameof(rhinoDoc));
            ValidationExtensions.ThrowIfEmpty(definitionId, "blockId");

            // Find instance definition with this id
            InstanceDefinition instanceDefinition = rhinoDoc.InstanceDefinitions.FindId(definitionId) ?? 
                throw new ConversionException("Undefined block");

            // Rendering runs on the UI thread while this call waits up to 30 seconds. A failed or
            // unfinished render gives null, and the asset then has no thumbnail.
            Bitmap thumbnail = instanceDefinition.GetAlmetiaThumbnailBitmap();
            Representation repr = null;

            if (thumbnail is not null)
            {
                repr = new Representation
                {
                    Data = new ReadOnlySequence<byte>(thumbnail.ToByteSequence()),
                    MimeType = Almetia.Core.Model.MimeType.Png.ToMimeString() 
                    // Previews only support Png 
                }; 
            }

            // Name becomes almetia:asset/ followed by the definition name, or by the Untitled
            // string when that name is blank; a definition named Chair gives almetia:asset/Chair.
            // Properties always start empty. The source properties use the Rhino ObjectId as a
            // RhinoId tagged as a sub-asset.
            var almetiaObject = new AlmetiaObjects(new ThreeDModelDynamicAsset
            {
                Name = instanceDefinition.GetAlmetiaAssetName(),
                ObjectId = definitionConversion.AssetId,
                Properties = new Dictionary<string, string>(),
                Thumbnail = repr,
                ExternalProperties = definitionConversion.ObjectId.GetExternalProperties(definitionConversion.Hash),
                SourceProperties = SourcePropertiesProvider.CreateSourceProperties( 
                    externalId: definitionConversion.ObjectId.ToString(), externalIdType: ExternalIdType.RhinoId, 
                    tags: SourceTagsType.SubAsset)
            });
            // The bounding box's min and max are multiplied by ToAlmetiaScale before the
            // artifact's min, max and centre are taken from them.
            return new ConversionResult(
                 pendingConversion.OrderNumber,
                 almetiaObject,
                 pendingConversion.IsDesignAppObject,
                 pendingConversion.ChangeType,
                 definitionConversion.BoundingBox.ToBoundingBoxArtifacts(definitionConversion.AssetId, definitionConversion.ConversionOptions.Units.ToAlmetiaScale));
        }
    }
}
