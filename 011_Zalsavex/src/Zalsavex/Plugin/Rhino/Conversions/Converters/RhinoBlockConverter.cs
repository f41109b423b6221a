/*
 * Turns a pending Rhino block conversion into a DomainThreeDModelDynamicAsset for the block
 * definition and returns it with bounding-box artifacts in a RhinoAssetConversionResult. The
 * definition is looked up by id in the Rhino document found through the runtime serial number in
 * the options. A missing document, an empty id or an unknown definition each throw. When the
 * definition has a thumbnail bitmap, it is flattened into one byte array. Core plugin options come
 * from the conversion options or, if they are absent, are built from the backend alone.
 */
using System.Buffers;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Rhino.Conversions.Exporters;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;
using Zalsavex.Plugin.Rhino.Conversions.Results;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core;
using Rhino;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters;

/// <summary>
/// Represents a converter responsible for converting pending block conversions into domain threeDModelDynamicAsset.
/// </summary>
public class RhinoBlockConverter : IObjectConverter
{
    /// <summary>
    /// Evaluates if the conversion object can be converted by this class.
    /// </summary>
    /// <param name="pendingConversion"></param>
    /// <returns></returns>
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull(nameof(pendingConversion));
        return pendingConversion.IsType<RhinoBlockConversion>();
    }

    /// <summary>
    /// Converts the pending conversion object into a domain object, raising an exception if not possible.
    /// </summary>
    /// <param name="pendingConversion"></param>
    /// <returns></returns>
    /// <exception cref="ConversionException"></exception>
    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        var blockInstanceConversion = (RhinoBlockConversion)pendingConversion;
        // Casting null to a class yields null rather than throwing, so this check still rejects a
        // null argument before any member is read.
        pendingConversion.ThrowIfNull(nameof(pendingConversion));

        var blockId = blockInstanceConversion.BlockId;

        // The options must carry the serial number of a document open in this Rhino session;
        // otherwise the lookup gives null and the next line throws.
        var rhinoDoc = RhinoDoc.FromRuntimeSerialNumber(blockInstanceConversion.ConversionOptions.DocumentRuntimeSerialNumber);
        rhinoDoc.ThrowIfNull(nameof(rhinoDoc));
        // An empty block id is rejected before the lookup, so it never reaches FindId.
        blockId.ThrowIfEmpty(nameof(blockId));
        // An id with no matching definition becomes a ConversionException instead of a null
        // definition.
        var definition = rhinoDoc.InstanceDefinitions.FindId(blockId) ?? throw new ConversionException("Undefined block");

        // With no bitmap, the thumbnail stays null and the asset is exported without one.
        var image = definition.GetAlmetiaThumbnailBitmap();
        DomainThumbnail? thumbnail = null;
        if (image is not null)
        {
            // The sequence may be split into segments, which are copied back to back into an array
            // sized to the total length. For example, segments of 4096 and 1000 bytes are written
            // at positions 0 and 4096 into a 5096-byte array.
            var imageSequence = image.ToByteSequence();
            var fileRepresentationBytes = new byte[imageSequence.Length];
            var pos = 0;
            foreach (ReadOnlyMemory<byte> segment in imageSequence)
            {
                ReadOnlySpan<byte> span = segment.Span;
                span.CopyTo(fileRepresentationBytes.AsSpan(pos));
                pos += span.Length;
            }

            thumbnail = new DomainThumbnail
            {
                Data = fileRepresentationBytes,
                MimeType = DomainMimeType.Png
            };
        }


        var externalProperties = blockInstanceConversion.RhinoObjectId.GetExternalProperties(blockInstanceConversion.Hash);
        var conversionOptions = blockInstanceConversion.ConversionOptions;
        // The asset takes its name from the definition and is parented to the document asset
        // through DocumentAssetId.
        var domainObject = new DomainThreeDModelDynamicAsset
        {
            Name = definition.GetAlmetiaAssetName(),
            ObjectId = blockInstanceConversion.AssetId,
            ParentObjectId = blockInstanceConversion.DocumentAssetId,
            Properties = blockInstanceConversion.Properties,
            Thumbnail = thumbnail,
            ExternalProperties = externalProperties,
            SourceProperties = blockInstanceConversion.SourceProperties,
            ReferenceGeometry = conversionOptions.IsZalsavex2
                ? RhinoReferenceGeometryExporter.ExportFromBoundingBox(
                    blockInstanceConversion.BoundingBox,
                    conversionOptions.Units.ToAlmetiaScale)
                : null
        };
        // The parent model is assigned only after every field is set.
        conversionOptions.AssignParentModel(domainObject);

        // The artifacts use the same AssetId as the domain object and the same scale as the
        // reference geometry, so the two stay consistent.
        var artifacts = blockInstanceConversion.BoundingBox.ToBoundingBoxArtifacts(
            blockInstanceConversion.AssetId,
            conversionOptions.Units.ToAlmetiaScale);

        // Without core plugin options, a fresh set is built carrying only the backend, and every
        // other option keeps its default.
        var options = conversionOptions.CorePluginOptions
            ?? new CorePluginOptions { Backend = conversionOptions.Backend };

        return new RhinoAssetConversionResult(
            pendingConversion.OrderNumber,
            new Core.Collections.DomainObjects(domainObject),
            pendingConversion.IsDesignAppObject,
            pendingConversion.ChangeType,
            options,
            artifacts);
    }
}
