/*
 * Turns a Revit ImageType into a static PNG asset together with its raw image bytes, its pixel
 * size and a flat bounding box. ConvertCallback first picks a display name with GetImageName, then
 * the first GetImageAsset overload reads the image once, hands back the bytes and size through out
 * parameters, and builds the asset through the second overload. The box is centred on the origin,
 * spans the pixel width and height, and has the application's minimum thickness in depth.
 */
using System.Buffers;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.UI.Abstractions;
using Size = System.Drawing.Size;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitImageTypeConverter : MainThreadConverterBase<RevitElementConversion>
{
    public RevitImageTypeConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitImageTypeConverter> logger)
        : base(mainThreadDispatcher, logger) { }

    /// <summary>
    /// The base check runs first, so the cast in ConvertCallback only ever sees elements that the
    /// base accepted and that are ImageType.
    /// </summary>
    protected override bool CanConvert(RevitElementConversion pendingConversion) =>
        base.CanConvert(pendingConversion) && pendingConversion.Element is ImageType;

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        var conversionOptions = pendingConversion.ConversionOptions;
        var image = (ImageType)pendingConversion.Element;

        // Get image name from instances in views
        var name = GetImageName(conversionOptions.Document, image);
        // The same id becomes the asset's ObjectId and is also passed to the bounding box
        // artifacts, so the two stay linked.
        var assetId = pendingConversion.ZalsavexId;
        // The source id is the type's element id turned into an external id with the document
        // asset id as its prefix.
        var imageAsset = GetImageAsset(image, pendingConversion.Version, assetId,
            image.Id.ToExternalId(conversionOptions.DocumentAssetId),
            name,
            out var imageBytes, out var size);

        // Dividing by 2.0 keeps odd sizes exact: an 801 x 600 image gives X from -400.5 to 400.5
        // and Y from -300 to 300.
        var halfWidth = size.Width / 2.0;
        var halfHeight = size.Height / 2.0;
        // Max Z is Application.MinimumThickness rather than 0, so the box has a small non-zero
        // depth.
        var bbox = new BoundingBoxXYZ
        {
            Min = new XYZ(-halfWidth, -halfHeight, 0),
            Max = new XYZ(halfWidth, halfHeight, Application.MinimumThickness)
        };

        return new ImageConversionResult(pendingConversion.OrderNumber, image, imageAsset, imageBytes, size,
            pendingConversion.ChangeType, bbox.ToBoundingBoxArtifactsDomain(assetId, conversionOptions.Units.ToAlmetiaScale));
    }

    private static DomainStaticAsset GetImageAsset(ImageType imageType, Guid version, Guid assetId,
        string sourceId, string name,
        out ReadOnlySequence<byte> imageBytes, out Size size)
    {
        // img is disposed when this method returns, so the bytes and the size are both read from
        // it before that.
        using var img = imageType.GetImage();
        imageBytes = img.ToByteSequence();
        size = img.Size;

        // Create common properties domain for the RevitApi
        var externalProperties = GetExternalProperties(imageType, version);

        return GetImageAsset(name, assetId, externalProperties,
            SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", ["Image"]));
    }

    /// <summary>
    /// MimeType is fixed to Png for every image, whatever format the source image had.
    /// </summary>
    private static DomainStaticAsset GetImageAsset(string name, Guid assetId,
        DomainExternalProperties externalProperties, DomainSourceProperties? sourceProperties) =>
        new()
        {
            Name = name,
            ObjectId = assetId,
            MimeType = DomainMimeType.Png,
            ExternalProperties = externalProperties,
            SourceProperties = sourceProperties
        };

    /// <summary>
    /// Gets an image name from an ImageType.
    /// </summary>
    private static string GetImageName(Document document, ImageType imageType)
    {
        // Only dependent elements of class ImageInstance are visited, in the order Revit returns
        // them; the first match returns at once.
        foreach (var elementId in imageType.GetDependentElements(new ElementClassFilter(typeof(ImageInstance))))
        {
            var imageInstafce = document.GetElement(elementId);
            // Instances that are not owned by a view are skipped, because there is no view name to
            // test.
            if (imageInstafce.OwnerViewId == ElementId.InvalidElementId)
            {
                continue;
            }

            var view = document.GetElement(imageInstafce.OwnerViewId);

            // A view name that contains the fixed marker text is used as the image name in place
            // of the type name.
            if (view.Name.Contains("Enscape"))
            {
                return view.Name;
            }
        }

        // The type name is the fallback when no instances exist or none of them sits in a matching
        // view.
        return imageType.Name;
    }
}
