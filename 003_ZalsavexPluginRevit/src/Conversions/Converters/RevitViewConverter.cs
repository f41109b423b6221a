using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;
using ViewSheet = Autodesk.Revit.DB.ViewSheet;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
    /// <summary>
    /// Converts Revit <see cref="ViewSheet"/> and <see cref="View"/> elements into Zalsavex domain assets (<see cref="DomainSheet"/> or
    /// <see cref="DomainStaticAsset"/>).
    /// </summary>
    internal class RevitViewConverter : MainThreadConverterBase<RevitViewConversion>
    {
        // Define the conversion factor: 12 inches to 1 foot
        private const double InchesPerFoot = 12;

        private readonly ZalsavexPluginLocator zalsavexPluginLocator;
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="RevitViewConverter"/> class and registers the conversion callback with the main-thread
        /// dispatcher.
        /// </summary>
        /// <param name="zalsavexPluginLocator">Locator used to resolve the temporary path for rendered PNGs.</param>
        /// <param name="mainThreadDispatcher">Dispatcher that executes Revit API work on the main thread.</param>
        /// <param name="logger">Logger for diagnostics.</param>
        /// <exception cref="ArgumentNullException">Thrown when any of the parameters is <see langword="null"/>.</exception>
        public RevitViewConverter(
            ZalsavexPluginLocator zalsavexPluginLocator,
            IMainThreadDispatcher mainThreadDispatcher,
            ILogger<RevitViewConverter> logger)
            : base(mainThreadDispatcher, logger.ThrowIfNull())
        {
            this.zalsavexPluginLocator = zalsavexPluginLocator.ThrowIfNull();
            this.logger = logger;
        }

        protected override bool CanConvert(RevitViewConversion pendingConversion) => base.CanConvert(pendingConversion) && pendingConversion.View != null;

        protected override IConversionResult ConvertCallback(RevitViewConversion pendingConversion)
        {
            var view = pendingConversion.View!;
            RevitSheetConversionOptions options = pendingConversion.ConversionOptions;

            DomainStaticAsset domainAsset = GetImageAsset(view,
                pendingConversion.Version,
                pendingConversion.ZalsavexId,
                view.Id.ToExternalId(options.DocumentAssetId),
                options.ImageResolution,
                options.Units.ToAlmetiaScale,
                out ReadOnlySequence<byte> imageBytes,
                out Size size);

            return CreateImageConversionResult(pendingConversion, view, domainAsset, imageBytes, size);
        }

        private static ImageConversionResult CreateImageConversionResult(
            RevitViewConversion pendingConversion,
            View view,
            DomainStaticAsset domainAsset,
            ReadOnlySequence<byte> imageBytes,
            Size size)
        {
            // Build the bounding box from the asset's board-unit width/height, converted back to feet.
            double toAlmetiaScale = pendingConversion.ConversionOptions.Units.ToAlmetiaScale;
            // A non-positive scale yields a zero-size box instead of dividing by zero or producing
            // a negative extent. With width 240 board units and scale 10, the half width is 240 /
            // 20 = 12 feet.
            double halfWidthFeet = toAlmetiaScale > 0 ? domainAsset.Width.GetValueOrDefault() / (toAlmetiaScale * 2) : 0;
            double halfHeightFeet = toAlmetiaScale > 0 ? domainAsset.Height.GetValueOrDefault() / (toAlmetiaScale * 2) : 0;

            // The box is centered on the origin and given only the minimum Revit thickness in Z,
            // because a flat image has no real depth.
            var bbox = new BoundingBoxXYZ
            {
                Min = new XYZ(-halfWidthFeet, -halfHeightFeet, 0),
                Max = new XYZ(halfWidthFeet, halfHeightFeet, Application.MinimumThickness)
            };

            return new ImageConversionResult(
                pendingConversion.OrderNumber,
                view,
                domainAsset,
                imageBytes,
                size,
                pendingConversion.ChangeType,
                bbox.ToBoundingBoxArtifactsDomain(pendingConversion.ZalsavexId, toAlmetiaScale));
        }

        private DomainStaticAsset GetImageAsset(
            View view,
            Guid version,
            Guid assetId,
            string sourceId,
            SheetResolution imageResolution,
            double toAlmetiaScale,
            out ReadOnlySequence<byte> imageBytes,
            out Size size)
        {
            // Retrieve PNG rendering bytes
            imageBytes = new ReadOnlySequence<byte>(view.ToPngImageBytes(zalsavexPluginLocator.GetPluginTempPath(), imageResolution, logger, out size));

            // Get the view size in feet from its outline, falling back to the PNG size and DPI when the outline is empty.
            (double viewWidthFeet, double viewHeightFeet) = GetViewDimensionsInFeet(view, imageResolution, size, logger);

            // Convert to Almetia board units by multiplying with scale
            double imageWidth = viewWidthFeet * toAlmetiaScale;
            double imageHeight = viewHeightFeet * toAlmetiaScale;

            // Sheets become DomainSheet assets carrying sheet number and name, while every other
            // view becomes a DomainViewAsset with a drawing scale.
            if (view is ViewSheet viewSheet)
            {
                // For sheets, replace non-positive sheet width/height values with the computed size.
                Dictionary<string, string> allParameters = view.GetAllParameters(logger, true);
                // The overrides change only the property dictionary sent to the board; the Revit
                // parameters themselves are never written.
                OverrideIfZero(allParameters, viewSheet, BuiltInParameter.SHEET_WIDTH, viewWidthFeet, logger);
                OverrideIfZero(allParameters, viewSheet, BuiltInParameter.SHEET_HEIGHT, viewHeightFeet, logger);

                var asset = new DomainSheet
                {
                    Name = $"{viewSheet.SheetNumber} - {view.Name}",
                    SheetNumber = viewSheet.SheetNumber,
                    SheetName = view.Name,
                    ObjectId = assetId,
                    MimeType = DomainMimeType.Png,
                    Properties = allParameters,
                    ExternalProperties = GetExternalProperties(view, version, imageWidth, imageHeight),
                    SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", "ViewSheet"),
                    Width = imageWidth,
                    Height = imageHeight
                };

                return asset;
            }

            // The scale may be null, and in that case the asset is published without a scale.
            Almetia.Core.Model.Geometry.Scale? almetiaScale = view.GetAlmetiaScale(logger);

            var referenceImage = new DomainViewAsset
            {
                Name = view.Name,
                ObjectId = assetId,
                MimeType = DomainMimeType.Png,
                Properties = view.GetAllParameters(logger, true),
                ExternalProperties = GetExternalProperties(view, version, imageWidth, imageHeight),
                SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", "View"),
                Width = imageWidth,
                Height = imageHeight,
                Scale = almetiaScale != null ? new DomainScale(almetiaScale.Factor, almetiaScale.ScaleString) : null
            };

            return referenceImage;
        }

        /// <summary>
        /// Resolves the cropped view's outline as widthFeet × heightFeet, falling back to (imagePixels / PNG DPI) when the outline is missing or zero.
        /// The fallback covers views (notably printed-only sheets with no viewport content placed) where Revit's outline reports zero — otherwise the
        /// DomainViewAsset would be emitted with width=height=0 and consumers would see a degenerate reference image.
        /// </summary>
        /// <param name="view">The Revit view being published.</param>
        /// <param name="imageResolution">Resolution used when rendering the PNG, fallback DPI source.</param>
        /// <param name="imageSize">Pixel size returned by <see cref="ViewExtensions.ToPngImageBytes(View, string, SheetResolution, ILogger, out Size)"/>.</param>
        /// <param name="logger">Diagnostics logger.</param>
        private static (double widthFeet, double heightFeet) GetViewDimensionsInFeet(
            View view,
            SheetResolution imageResolution,
            Size imageSize,
            ILogger logger)
        {
            BoundingBoxUV viewOutline = view.Outline;

            // The outline spans are taken as feet, and the fallback below produces values in the
            // same unit.
            double widthFeet = viewOutline.Max.U - viewOutline.Min.U;
            double heightFeet = viewOutline.Max.V - viewOutline.Min.V;

            // A zero or negative span on either axis switches both axes to the fallback, so width
            // and height always come from the same source.
            if (widthFeet <= 0 || heightFeet <= 0)
            {
                // For viewport-less sheets (or any view whose outline is zero-sized), derive dimensions from the rendered PNG and the DPI used to produce it.
                logger.LogDebug(
                    "View {ViewId} '{ViewName}': Outline is zero, falling back to PNG/DPI ({ImgW}x{ImgH}px).",
                    view.Id,
                    view.Name,
                    imageSize.Width,
                    imageSize.Height);

                // This value is pixels per foot, not per inch. For example, 150 DPI gives 1800
                // pixels per foot, so a 3600-pixel-wide image is 2 feet wide.
                double dpi = imageResolution.ToDpi() * InchesPerFoot;

                widthFeet = imageSize.Width / dpi;
                heightFeet = imageSize.Height / dpi;
            }

            return (widthFeet, heightFeet);
        }

        private static void OverrideIfZero(
            Dictionary<string, string> properties,
            ViewSheet viewSheet,
            BuiltInParameter builtInParam,
            double replacementFt,
            ILogger logger)
        {
            // Only override when the parameter value is not positive and a positive replacement is available.
            Parameter param = viewSheet.get_Parameter(builtInParam);
            // The method returns without a change when the replacement is non-positive, the
            // parameter is missing, or Revit already reports a positive value, so real sheet sizes
            // are never overwritten.
            if (replacementFt <= 0 || param is null || param.AsDouble() > 0)
                return;

            try
            {
                // The key comes from the parameter's unique name, so the override replaces the
                // existing entry in the dictionary rather than adding a second one.
                var key = param.GetUniqueName();
                // The replacement is formatted with the document's own length units, so it reads
                // like the other length values in the dictionary.
                var value = UnitFormatUtils.Format(
                    viewSheet.Document.GetUnits(),
                    SpecTypeId.Length,
                    replacementFt,
                    false);

                properties[key] = value;
                logger.LogDebug(
                    "OverrideIfZero: Overrode {Param} for sheet {SheetId} with '{Value}'.",
                    builtInParam,
                    viewSheet.Id,
                    value);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "OverrideIfZero: Failed to format replacement value for {Param} on sheet {SheetId}.", builtInParam, viewSheet.Id);
            }
        }

        private static DomainExternalProperties GetExternalProperties(
            View view,
            Guid version,
            double widthBoardUnits,
            double heightBoardUnits)
        {
            // When the view has no model-to-view transform, or retrieving it throws, an empty
            // array is published instead.
            double[] transform = [];
            try
            {
                Autodesk.Revit.DB.Transform? viewTransform = view.GetModelToViewTransform();
                if (viewTransform != null)
                    transform = viewTransform.ToArray();
            }
            catch (Exception)
            {
                // ignore
            }

            return new DomainExternalProperties
            {
                RevitObjectBase = new DomainRevitObjectBaseData
                {
                    ElementId = view.Id.ToLong(),
                    Version = version
                },
                RevitViewSheetMetadata = new DomainRevitViewSheetMetadata
                {
                    ModelToProjectionTransform = transform,
                    ViewDirection = view.ViewDirection.ToArray(),
                    ViewOutline = view.Outline.ToArray(),
                    SizeBoardUnits = [widthBoardUnits, heightBoardUnits]
                }
            };
        }
    }
}
