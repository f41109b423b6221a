/*
 * Turns a pending Rhino asset conversion into a single 3D model asset wrapped in a conversion
 * result. Convert first copies any thumbnail into one contiguous PNG byte array, and adds
 * publish-version properties only when the source is the Rhino document itself. It then records
 * the new model on the shared conversion options as both owning asset and parent model. Last, it
 * attaches a scaled bounding-box artifact list and either the supplied core plugin options or a
 * fallback built from the backend.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using Zalsavex.Plugin.Rhino.Conversions.Results;
using System.Buffers;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters
{
    public class RhinoAssetConverter : IObjectConverter
    {
        private readonly PluginHostSettings pluginHostSettings;

        public RhinoAssetConverter(PluginHostSettings pluginHostSettings)
        {
            this.pluginHostSettings = pluginHostSettings
                .ThrowIfNull(nameof(pluginHostSettings));
        }

        /// <summary>
        /// Only the runtime type is checked here; Convert relies on this test having passed before
        /// it is called.
        /// </summary>
        public bool CanConvert(IPendingConversion pendingConversion)
        {
            pendingConversion.ThrowIfNull(nameof(pendingConversion));

            return pendingConversion.IsType<RhinoAssetConversion>();
        }

        public IConversionResult Convert(IPendingConversion pendingConversion)
        {
            // The cast throws InvalidCastException if anything other than a RhinoAssetConversion
            // is passed in.
            var assetConversion = (RhinoAssetConversion)pendingConversion;

            DomainThumbnail? thumbnail = null;

            if (assetConversion.Thumbnail != null)
            {
                // The sequence may be split into several segments, so each segment is copied in
                // order into one array sized to the total length. For example, segments of 3 and 5
                // bytes land at offsets 0 and 3 of an 8-byte array.
                var byteSequence = assetConversion.Thumbnail.ToByteSequence();
                var bytes = new byte[byteSequence.Length];
                var offset = 0;

                foreach (var segment in byteSequence)
                {
                    var segmentBytes = segment.ToArray();
                    System.Buffer.BlockCopy(segmentBytes, 0, bytes, offset, segmentBytes.Length);
                    offset += segmentBytes.Length;
                }

                thumbnail = new DomainThumbnail()
                {
                    Data = bytes,
                    MimeType = DomainMimeType.Png
                };
            }

            // Only a conversion whose internal type name is exactly "RhinoDoc" counts as the model
            // asset; other assets keep their properties unchanged and may pass null through.
            var isModel = pendingConversion.InternalTypeName == "RhinoDoc";
            var properties = assetConversion.Properties;

            if (isModel)
            {
                // A dictionary is created when none exists so that Enrich always receives a
                // non-null target.
                properties ??= [];
                PublishAssetVersionProperties.Enrich(
                    properties,
                    this.pluginHostSettings);
            }

            var model = new DomainThreeDModelDynamicAsset()
            {
                Name = assetConversion.Name,
                ObjectId = assetConversion.AssetId,
                Properties = properties,
                Thumbnail = thumbnail,
                ExternalProperties = assetConversion.ExternalProperties,
                SourceProperties = assetConversion.SourceProperties,
                IsModel = isModel,
                ReferenceGeometry = null,
                ModelUnitSettings = assetConversion.ModelUnitSettings
            };

            var options = assetConversion.ConversionOptions;
            // This mutates the options object held by the conversion, so the model is visible to
            // any code that later reads these options.
            options.RegisterOwningModelAsset(model);
            options.AssignParentModel(model);

            // A null list comes back when the box is not valid, and the box is scaled by the same
            // unit factor as the geometry.
            var boundingBoxArtifacts = assetConversion.BoundingBox.ToBoundingBoxArtifacts(
                assetConversion.AssetId,
                options.Units.ToAlmetiaScale);

            // With no core plugin options on the conversion, a fresh instance carrying only the
            // backend is used.
            var corePluginOptions = options.CorePluginOptions ?? new CorePluginOptions()
            {
                Backend = options.Backend
            };

            return new RhinoAssetConversionResult(
                assetConversion.OrderNumber,
                new Core.Collections.DomainObjects(model),
                pendingConversion.IsDesignAppObject,
                pendingConversion.ChangeType,
                corePluginOptions,
                boundingBoxArtifacts);
        }
    }
}
