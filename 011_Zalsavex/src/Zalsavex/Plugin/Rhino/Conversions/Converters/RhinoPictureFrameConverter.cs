using System.Drawing;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Pending;

namespace Zalsavex.Plugin.Rhino.Conversions.Converters;

/// <summary>
/// Represents a converter responsible for converting pending picture frames conversions into domain threeDStaticAsset.
/// </summary>
public class RhinoPictureFrameConverter : IObjectConverter
{
    /// <summary>
    /// Evaluates if the conversion object can be converted by this class.
    /// </summary>
    /// <param name="pendingConversion"></param>
    /// <returns></returns>
    public bool CanConvert(IPendingConversion pendingConversion)
    {
        pendingConversion.ThrowIfNull(nameof(pendingConversion));
        return pendingConversion.IsType<RhinoPictureFrameConversion>();
    }

    /// <summary>
    /// Converts the pending conversion object into a domain object, raising an exception if not possible.
    /// </summary>
    /// <param name="pendingConversion"></param>
    /// <returns></returns>
    /// <exception cref="ConversionException"></exception>
    public IConversionResult Convert(IPendingConversion pendingConversion)
    {
        var pictureFrameConversion = (RhinoPictureFrameConversion)pendingConversion;

        // Bounding-box artifacts are keyed by the asset id and scaled into target units.
        var artifacts = pictureFrameConversion.BoundingBox.ToBoundingBoxArtifacts(
            pictureFrameConversion.AssetId,
            pictureFrameConversion.ConversionOptions.Units.ToAlmetiaScale);

        var externalProperties = pictureFrameConversion.RhinoObjectId.GetExternalProperties(pictureFrameConversion.Hash);
        // This always overwrites any category on the external properties and tags the asset as
        // raster images.
        externalProperties.RevitCategoryValue = new DomainRevitCategoryValueData
        {
            Value = DomainRevitCategory.RasterImages
        };

        var domainObject = new DomainStaticAsset
        {
            Name = pictureFrameConversion.Name,
            MimeType = DomainMimeType.Png,
            ObjectId = pictureFrameConversion.AssetId,
            Properties = pictureFrameConversion.Properties,
            ExternalProperties = externalProperties,
            SourceProperties = pictureFrameConversion.SourceProperties,
        };
        pictureFrameConversion.ConversionOptions.AssignParentModel(domainObject);

        // The bitmap is disposed when Convert returns, so the byte sequence is built before the
        // return completes.
        using var image = new Bitmap(pictureFrameConversion.ImagePath);

        return new FileRepresentationConversionResult(
            image.ToByteSequence(),
            DomainMimeType.Png,
            pendingConversion.OrderNumber,
            domainObject,
            pendingConversion.IsDesignAppObject,
            pictureFrameConversion.ChangeType,
            artifacts);
    }
}
