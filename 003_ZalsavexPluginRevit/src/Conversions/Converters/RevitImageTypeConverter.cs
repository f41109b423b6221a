/*
 * Turns a Revit ImageType into a PNG-labelled static asset, together with the image bytes, its
 * pixel size and a thin bounding box centred on the origin. CanConvert admits only ImageType
 * elements on top of the base checks. ConvertCallback first resolves a display name, then decodes
 * the bitmap once to build the asset and read the bytes and size. It sizes the box from those
 * pixel dimensions and scales it through the unit options into the result. The name comes from a
 * view whose name contains "Enscape" and which owns one of the image's instances; otherwise the
 * type's own name is used.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Imaging;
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

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitImageTypeConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitImageTypeConverter> logger) : MainThreadConverterBase<RevitElementConversion>(mainThreadDispatcher, logger)
{
    protected override bool CanConvert(RevitElementConversion pendingConversion)
    {
        return base.CanConvert(pendingConversion) && pendingConversion.Element is ImageType;
    }

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        Revit3DConversionOptions options = pendingConversion.ConversionOptions;
        ImageType imageType = (ImageType)pendingConversion.Element;
        string imageName = GetImageName(options.Document, imageType);
        Guid imageId = pendingConversion.ZalsavexId;
        // The external id is built from the element id and the document asset id, while imageId
        // (the ZalsavexId) becomes both the asset's ObjectId and the key for the bounding-box
        // artifacts.
        DomainStaticAsset imageAsset = GetImageAsset(imageType, pendingConversion.Version, imageId, imageType.Id.ToExternalId(options.DocumentAssetId), imageName, out var imageBytes, out var size);

        // Half-extents put the box's centre on the origin. For example, a 200×100 pixel image
        // gives x = 100 and y = 50, so Min is (-100, -50, 0) and Max is (100, 50,
        // MinimumThickness) before unit scaling.
        double x = size.Width / 2.0;
        double y = size.Height / 2.0;
        var boundingBox = new BoundingBoxXYZ
        {
            Min = new XYZ(-x, -y, 0),
            Max = new XYZ(x, y, Autodesk.Revit.ApplicationServices.Application.MinimumThickness)
        };

        return new ImageConversionResult(
            pendingConversion.OrderNumber,
            imageType,
            imageAsset,
            imageBytes,
            size,
            pendingConversion.ChangeType,
            boundingBox.ToBoundingBoxArtifactsDomain(imageId, options.Units.ToAlmetiaScale));
    }

    /// <summary>
    /// The bitmap is disposed when this method returns, so the bytes and the size are read from it
    /// before that. The source properties tag the asset as a Revit "Image".
    /// </summary>
    private static DomainStaticAsset GetImageAsset(ImageType imageType, Guid version, Guid assetId, string sourceId, string name, out ReadOnlySequence<byte> imageBytes, out Size size)
    {
        using Bitmap bitmap = imageType.GetImage();

        imageBytes = bitmap.ToByteSequence();
        size = bitmap.Size;
        var externalProperties = GetExternalProperties(imageType, version);

        return GetImageAsset(name, assetId, externalProperties, SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", new[] { "Image" }));
    }

    /// <summary>
    /// The MIME type is always Png here, whatever GetImage produced. sourceProperties may be null
    /// and is stored as given.
    /// </summary>
    private static DomainStaticAsset GetImageAsset(string name, Guid assetId, DomainExternalProperties externalProperties, DomainSourceProperties? sourceProperties)
    {
            return new DomainStaticAsset
            {
                Name = name,
                ObjectId = assetId,
                MimeType = DomainMimeType.Png,
                ExternalProperties = externalProperties,
                SourceProperties = sourceProperties,
            };
    }

    private static string GetImageName(Document document, ImageType imageType)
    {
        // Only dependent ImageInstance elements are examined. If several sit in matching views,
        // the order returned by GetDependentElements decides which view name wins.
        var dependentElements = imageType.GetDependentElements(new ElementClassFilter(typeof(ImageInstance)));
        foreach (var elementId in dependentElements)
        {
            var element = document.GetElement(elementId);
            // Instances that are not owned by a view (InvalidElementId) are skipped, because they
            // have no view name to test.
            if (element.OwnerViewId != ElementId.InvalidElementId)
            {
                var view = document.GetElement(element.OwnerViewId);
                // This is a case-sensitive substring test. The first matching view's full name
                // becomes the image name.
                if (view.Name.Contains("Enscape"))
                {
                    return view.Name;
                }
            }
        }

        // This fallback is used when the image has no instances or none of them lies in a matching
        // view.
        return imageType.Name;
    }
}
