/*
 * Renders a Revit view or sheet to PNG bytes and wraps them in an image conversion result with a
 * domain asset and a bounding box. GetImageAsset exports the PNG through the plugin temp path. It
 * then takes the view's size in feet from its outline, or from pixel size and resolution when the
 * outline is empty. It builds a DomainSheet for a ViewSheet and a DomainViewAsset with a scale for
 * any other view. For sheets, zero width or height parameters are replaced with the computed size.
 * CreateImageConversionResult turns the asset's width and height back into feet to build a box
 * centred on the origin.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
    internal class RevitViewConverter : MainThreadConverterBase<RevitViewConversion>
    {
        /// <summary>
        /// Turns dots per inch into dots per foot for the pixel-size fallback.
        /// </summary>
        private const double InchesPerFoot = 12.0;

        /// <summary>
        /// Supplies the temp path that the PNG export uses.
        /// </summary>
        private readonly ZalsavexPluginLocator zalsavexPluginLocator;
        private readonly ILogger logger;

        public RevitViewConverter(
            ZalsavexPluginLocator zalsavexPluginLocator,
            IMainThreadDispatcher mainThreadDispatcher,
            ILogger<RevitViewConverter> logger)
            : base(mainThreadDispatcher, logger.ThrowIfNull(nameof(logger)))
        {
            this.zalsavexPluginLocator = zalsavexPluginLocator.ThrowIfNull(nameof(zalsavexPluginLocator));
            this.logger = logger;
        }

        protected override bool CanConvert(RevitViewConversion pendingConversion)
        {
            // A view that is null (the default for this reference type) is declined.
            return base.CanConvert(pendingConversion) && pendingConversion.View != default;
        }

        protected override IConversionResult ConvertCallback(RevitViewConversion pendingConversion)
        {
            var view = pendingConversion.View;
            var options = pendingConversion.ConversionOptions;
            // The PNG bytes and pixel size come back through out parameters and are passed
            // unchanged into the result.
            var domainAsset = GetImageAsset(
                view,
                pendingConversion.Version,
                pendingConversion.ZalsavexId,
                view.Id.ToExternalId(options.DocumentAssetId),
                options.ImageResolution,
                options.Units.ToAlmetiaScale,
                out var imageBytes,
                out var size);

            return CreateImageConversionResult(pendingConversion, view, domainAsset, imageBytes, size);
        }

        private static ImageConversionResult CreateImageConversionResult(
            RevitViewConversion pendingConversion,
            View view,
            DomainStaticAsset domainAsset,
            ReadOnlySequence<byte> imageBytes,
            Size size)
        {
            double toAlmetia = pendingConversion.ConversionOptions.Units.ToAlmetiaScale;

            // Dividing by the scale undoes the scaling applied in GetImageAsset, and halving gives
            // a box centred on the origin. For example, width 0.6096 with scale 0.3048 gives 2 ft,
            // so X runs from -1 to 1. A null width counts as 0, and a non-positive scale collapses
            // both half-sizes to 0.
            double wFt = (toAlmetia > 0) ? ((domainAsset.Width ?? 0) / toAlmetia) / 2.0 : 0;
            double hFt = (toAlmetia > 0) ? ((domainAsset.Height ?? 0) / toAlmetia) / 2.0 : 0;

            // Z spans from 0 to Revit's MinimumThickness, giving the box a tiny nonzero depth
            // instead of a zero-height box.
            var artifactBbox = new BoundingBoxXYZ
            {
                Min = new XYZ(-wFt, -hFt, 0),
                Max = new XYZ(wFt, hFt, Autodesk.Revit.ApplicationServices.Application.MinimumThickness)
            };

            // The feet-based box is handed to the extension together with the object id and the
            // same scale factor.
            var domainBbox = artifactBbox.ToBoundingBoxArtifactsDomain(pendingConversion.ZalsavexId, toAlmetia);

            return new ImageConversionResult(
                pendingConversion.OrderNumber,
                view,
                domainAsset,
                imageBytes,
                size,
                pendingConversion.ChangeType,
                domainBbox
            );
        }

        private DomainStaticAsset GetImageAsset(
            View view,
            Guid version,
            Guid assetId,
            string? sourceId,
            SheetResolution imageResolution,
            double toAlmetiaScale,
            out ReadOnlySequence<byte> imageBytes,
            out Size size)
        {
            // ToPngImageBytes fills size with the image's pixel dimensions. Those dimensions feed
            // the outline fallback below and end up in the conversion result.
            imageBytes = new(view.ToPngImageBytes(zalsavexPluginLocator.GetPluginTempPath(), imageResolution, logger, out size));

            (double widthFt, double heightFt) = GetViewDimensionsInFeet(view, imageResolution, size, logger);

            // These scaled lengths become Width and Height on both asset kinds and are also
            // written into the external properties as board-unit size.
            double widthMeters = widthFt * toAlmetiaScale;
            double heightMeters = heightFt * toAlmetiaScale;

            // Sheets get sheet number and name fields and the zero-size override. Other views
            // instead carry a scale.
            if (view is ViewSheet viewSheet)
            {
                // Parameters are collected first so that OverrideIfZero can patch entries in this
                // dictionary before it is stored.
                var properties = view.GetAllParameters(logger, true);

                // The unscaled feet values are passed in, because OverrideIfZero formats them with
                // the document's length units.
                OverrideIfZero(properties, viewSheet, BuiltInParameter.SHEET_WIDTH, widthFt, logger);
                OverrideIfZero(properties, viewSheet, BuiltInParameter.SHEET_HEIGHT, heightFt, logger);

                // A sheet numbered "A101" on a view named "Plan" gets the name "A101 - Plan".
                var domainSheet = new DomainSheet()
                {
                    Name = $"{viewSheet.SheetNumber} - {view.Name}",
                    SheetNumber = viewSheet.SheetNumber,
                    SheetName = view.Name,
                    ObjectId = assetId,
                    MimeType = DomainMimeType.Png,
                    Properties = properties,
                    ExternalProperties = GetExternalProperties(view, version, widthMeters, heightMeters),
                    SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", ["ViewSheet"]),
                    Width = widthMeters,
                    Height = heightMeters,
                };

                return domainSheet;
            }

            // GetAlmetiaScale may return null, in which case the asset's Scale stays null.
            var scale = view.GetAlmetiaScale(logger);
            var domainViewAsset = new DomainViewAsset()
            {
                Name = view.Name,
                ObjectId = assetId,
                MimeType = DomainMimeType.Png,
                Properties = view.GetAllParameters(logger, true),
                ExternalProperties = GetExternalProperties(view, version, widthMeters, heightMeters),
                SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(sourceId, "Revit", ["View"]),
                Width = widthMeters,
                Height = heightMeters,
                Scale = scale is not null ? new DomainScale(scale.Factor, scale.ScaleString) : null,
            };

            return domainViewAsset;
        }

        private static (double widthFt, double heightFt) GetViewDimensionsInFeet(
            View view,
            SheetResolution imageResolution,
            Size imageSize,
            ILogger logger)
        {
            // The size is taken as the U and V spans of the view's outline.
            BoundingBoxUV ov = view.Outline;
            double widthFt = ov.Max.U - ov.Min.U;
            double heightFt = ov.Max.V - ov.Min.V;

            // If either span is not positive, both dimensions come from the image instead. For
            // example, if ToDpi returns 150, there are 1800 dots per foot, so a 3600 × 1800 px
            // image gives 2 × 1 ft.
            if (widthFt <= 0 || heightFt <= 0)
            {
                logger.LogDebug(
                    "View {ViewId} '{ViewName}': Outline is zero, falling back to PNG/DPI ({ImgW}x{ImgH}px).",
                    view.Id, view.Name, imageSize.Width, imageSize.Height);
                double dpi = imageResolution.ToDpi() * InchesPerFoot;
                widthFt = imageSize.Width / dpi;
                heightFt = imageSize.Height / dpi;
            }

            return (widthFt, heightFt);
        }

        /// <summary>
        /// Replaces a zero sheet width/height parameter value with the given length, formatted in the document's units.
        /// </summary>
        private static void OverrideIfZero(
            Dictionary<string, string> properties,
            ViewSheet viewSheet,
            BuiltInParameter builtInParam,
            double replacementFt,
            ILogger logger)
        {
            // Nothing is changed when the replacement is not positive, the sheet lacks the
            // parameter, or the parameter already holds a positive value.
            Parameter? param = viewSheet.get_Parameter(builtInParam);
            if (replacementFt <= 0 || param == null || param.AsDouble() > 0)
            {
                return;
            }

            try
            {
                // The value is written under the parameter's unique name, overwriting an existing
                // entry with that key or adding a new one.
                string paramName = param.GetUniqueName();
                // The feet value is formatted with the document's unit settings for length,
                // passing false for the forEditing flag.
                string replacement = UnitFormatUtils.Format(
                    viewSheet.Document.GetUnits(),
                    SpecTypeId.Length,
                    replacementFt,
                    false);
                properties[paramName] = replacement;
                logger.LogDebug(
                    "OverrideIfZero: Overrode {Param} for sheet {SheetId} with '{Value}'.",
                    builtInParam, viewSheet.Id, replacement);
            }
            catch (Exception ex)
            {
                // A formatting failure is only logged, leaving the properties dictionary
                // untouched.
                logger.LogWarning(
                    ex,
                    "OverrideIfZero: Failed to format replacement value for {Param} on sheet {SheetId}.",
                    builtInParam, viewSheet.Id);
            }
        }

        private static DomainExternalProperties GetExternalProperties(View view, Guid version, double widthBoardUnits, double heightBoardUnits)
        {
            // Stays empty when the view yields no transform or the call throws, so
            // ModelToProjectionTransform is never null.
            double[] modelToProjection = Array.Empty<double>();

            try
            {
                Transform? transform = view.GetModelToViewTransform();
                if (transform is not null)
                {
                    modelToProjection = transform.ToArray();
                }
            }

            // API exception
            // no problem - just ignore this value and pass nothing
            catch (Exception)
            {
            }

            // The width and height arriving here are the scaled lengths computed in GetImageAsset.
            // They are stored as SizeBoardUnits alongside the view's direction and outline.
            return new DomainExternalProperties
            {
                RevitObjectBase = new DomainRevitObjectBaseData
                {
                    ElementId = view.Id.ToLong(),
                    Version = version
                },

                RevitViewSheetMetadata = new DomainRevitViewSheetMetadata
                {
                    ModelToProjectionTransform = modelToProjection,
                    ViewDirection = view.ViewDirection.ToArray(),
                    ViewOutline = view.Outline.ToArray(),
                    SizeBoardUnits = [widthBoardUnits, heightBoardUnits],
                },
            };
        }
    }
}
