/*
 * Builds a DomainThreeDModelDynamicAsset from a Rhino block definition, looked up by id in the
 * document named by the options' runtime serial number. The definition supplies the name and an
 * optional PNG thumbnail. The pending conversion supplies ids, properties and the bounding box,
 * from which Zalsavex 2 also derives reference geometry. Bounding-box artifacts keyed by the asset
 * id are returned with the asset in a RhinoAssetConversionResult.
 */
namespace Zalsavex.Plugin.Rhino.Conversions.Converters;

using System;
using System.Buffers;
using System.Linq;
using Core;
using Core.Conversions.Interfaces;
using Core.Conversions.Results;
using Core.Exceptions;
using Core.Extensions;
using Core.Models.Domain;
using Extensions;
using Pending;
using Results;
using Rhino.Extensions;

/// <summary>
/// Converts a Rhino InstanceDefinition to a DomainAsset
/// </summary>
public class RhinoBlockConverter : IObjectConverter
{
    /// <inheritdoc />
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull();

        return pendingConversion.IsType<RhinoBlockConversion>();
    }

    /// <inheritdoc />
    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        var blockConversion = (RhinoBlockConversion)pendingConversion;

        pendingConversion.ThrowIfNull();
        var blockId = blockConversion.BlockId;
        // The document is found by its runtime serial number, so the conversion depends on that
        // document still being open. A null document and an empty block id are rejected before
        // FindId is called.
        var rhinoDoc = global::Rhino.RhinoDoc.FromRuntimeSerialNumber(blockConversion.ConversionOptions.DocumentRuntimeSerialNumber);
        rhinoDoc.ThrowIfNull();
        blockId.ThrowIfEmpty();

        // An id with no matching definition throws ConversionException instead of producing an
        // asset without a name or thumbnail.
        var instanceDefinition = rhinoDoc.InstanceDefinitions.FindId(blockId)
                               ?? throw new ConversionException("Undefined block");

        // With no thumbnail bitmap the asset carries a null Thumbnail. Otherwise the bitmap's byte
        // sequence is materialized into an array and labelled PNG.
        var thumbnail = instanceDefinition.GetAlmetiaThumbnailBitmap() is { } bitmap
                      ? new DomainThumbnail
                        {
                            Data = bitmap.ToByteSequence().ToArray(),
                            MimeType = DomainMimeType.Png
                        }
                      : null ;

        var externalProperties = blockConversion.RhinoObjectId.GetExternalProperties(blockConversion.Hash);

        var options = blockConversion.ConversionOptions;
        var asset = new DomainThreeDModelDynamicAsset
        {
            Name = instanceDefinition.GetAlmetiaAssetName(),
            ObjectId = blockConversion.AssetId,
            ParentObjectId = blockConversion.DocumentAssetId,
            Properties = blockConversion.Properties,
            Thumbnail = thumbnail,
            ExternalProperties = externalProperties,
            SourceProperties = blockConversion.SourceProperties,
            ReferenceGeometry = options.IsZalsavex2
                                    ? Exporters.RhinoReferenceGeometryExporter.ExportFromBoundingBox(blockConversion.BoundingBox,
                                                                                                     options.Units.ToAlmetiaScale)
                                    : null
        };

        options.AssignParentModel(asset);

        // Artifacts use the block's bounding box at the target unit scale and are keyed by the
        // same AssetId as the asset.
        var artifacts = blockConversion.BoundingBox.ToBoundingBoxArtifacts(blockConversion.AssetId, options.Units.ToAlmetiaScale);

        // When CorePluginOptions is null, a new options object carrying only the Backend is
        // passed, so the result always receives options.
        return new RhinoAssetConversionResult(pendingConversion.OrderNumber,
                                              [asset],
                                              pendingConversion.IsDesignAppObject,
                                              pendingConversion.ChangeType,
                                              options.CorePluginOptions ?? new() { Backend = options.Backend },
                                              artifacts);
    }
}
