/*
 * Turns a Rhino picture frame into a static PNG asset together with its image bytes. The asset
 * carries ids, properties, source properties and external properties whose Revit category is
 * forced to GenericModel, and it is attached to the parent model. It is returned in a
 * FileRepresentationConversionResult with the image bytes and bounding-box artifacts keyed by the
 * asset id.
 */
namespace Zalsavex.Plugin.Rhino.Conversions.Converters;

using System;
using System.Drawing;
using Core;
using Core.Conversions.Interfaces;
using Core.Conversions.Results;
using Core.Extensions;
using Core.Models.Domain;
using Extensions;
using Pending;

/// <summary>
/// Converts a Rhino picture frame to a DomainStaticAsset
/// </summary>
public class RhinoPictureFrameConverter : IObjectConverter
{
    /// <inheritdoc />
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull();

        return pendingConversion.IsType<RhinoPictureFrameConversion>();
    }

    /// <inheritdoc />
    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        var pictureFrameConversion = (RhinoPictureFrameConversion)pendingConversion;
        // Artifacts come from the frame's bounding box at the target unit scale, through the same
        // helper the block converter uses.
        var artifacts = pictureFrameConversion.BoundingBox.ToBoundingBoxArtifacts(pictureFrameConversion.AssetId,
                                                                                  pictureFrameConversion.ConversionOptions.Units.ToAlmetiaScale);
        var externalProperties = pictureFrameConversion.RhinoObjectId.GetExternalProperties(pictureFrameConversion.Hash);
        // Picture frames are always marked as the GenericModel category on the asset; the instance
        // converter clears this for Zalsavex 2.
        externalProperties.RevitCategoryValue = new()
                                                {
                                                    Value = DomainRevitCategory.GenericModel
                                                };

        var asset = new DomainStaticAsset
        {
            Name = pictureFrameConversion.Name,
            MimeType = DomainMimeType.Png,
            ObjectId = pictureFrameConversion.AssetId,
            Properties = pictureFrameConversion.Properties,
            ExternalProperties = externalProperties,
            SourceProperties = pictureFrameConversion.SourceProperties
        };
        
        pictureFrameConversion.ConversionOptions.AssignParentModel(asset);

        // A missing or unreadable file at ImagePath makes the Bitmap constructor throw, so no
        // result is produced. The using declaration disposes the bitmap when Convert returns,
        // after ToByteSequence has been called.
        using var bitmap = new Bitmap(pictureFrameConversion.ImagePath);

        // The MimeType given with the payload matches the asset's, so the file and the asset both
        // declare PNG.
        return new FileRepresentationConversionResult(bitmap.ToByteSequence(),
                                                      DomainMimeType.Png,
                                                      pendingConversion.OrderNumber,
                                                      asset,
                                                      pendingConversion.IsDesignAppObject,
                                                      pictureFrameConversion.ChangeType,
                                                      artifacts);
    }
}
