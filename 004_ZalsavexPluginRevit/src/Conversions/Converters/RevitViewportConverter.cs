/*
 * Converts a sheet viewport into a domain viewport that records the viewport's parameters, the
 * scale of the view it shows, and its 2D box outline scaled by the unit factor. ConvertCallback
 * builds the model and wraps it in a single-object conversion result. The two private helpers each
 * return null instead of failing when the scale or bounds can't be found, so a viewport without
 * them is still converted. The viewport is parented to the sheet image and points at the
 * referenced view asset.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitViewportConverter(
    IMainThreadDispatcher mainThreadDispatcher,
    ILogger<RevitViewportConverter> logger)
    : MainThreadConverterBase<RevitSheetViewportConversion>(
        mainThreadDispatcher,
        logger.ThrowIfNull())
{
    /// <inheritdoc />
    protected override bool CanConvert(RevitSheetViewportConversion pendingConversion) =>
        base.CanConvert(pendingConversion) && pendingConversion.Viewport is not null;

    /// <inheritdoc />
    protected override IConversionResult ConvertCallback(RevitSheetViewportConversion pendingConversion)
    {
        var viewport = pendingConversion.Viewport;
        // Factor applied to every outline coordinate; it comes from the conversion's unit
        // settings.
        var toAlmetiaScale = pendingConversion.ConversionOptions.Units.ToAlmetiaScale;

        var viewportModel = new DomainViewport
        {
            ObjectId = pendingConversion.ViewportZalsavexId,
            Name = viewport.Name,
            Properties = viewport.GetAllParameters(logger, includeTypeParameters: true),
            ExternalProperties = GetExternalProperties(viewport, viewport.VersionGuid, null),
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(
                pendingConversion.InternalId,
                "Revit",
                ["Viewport"]),
            ParentObjectId = pendingConversion.SheetImageZalsavexId,
            ViewReferenceId = pendingConversion.ReferenceViewAssetId,
            Scale = GetViewportScale(viewport, pendingConversion.ConversionOptions.Document),
            Bounds = GetViewportBounds(viewport, toAlmetiaScale),
        };

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            viewport,
            new DomainObjects(viewportModel),
            pendingConversion.ChangeType,
            null,
            pendingConversion.IsDesignAppObject);
    }

    /// <summary>
    /// Gets the scale of the viewport from the scale of its view.
    /// </summary>
    private DomainScale? GetViewportScale(Viewport viewport, Document document)
    {
        // The scale belongs to the view placed in the viewport, so it is looked up from the
        // document; a missing element, or one that is not a View, yields no scale.
        if (document.GetElement(viewport.ViewId) is not View view)
            return null;

        var almetiaScale = view.GetAlmetiaScale(logger);
        if (almetiaScale is null)
            return null;

        return new DomainScale(almetiaScale.Factor, almetiaScale.ScaleString);
    }
    
    /// <summary>
    /// Gets the bounding box of the viewport from GetBoxOutline.
    /// </summary>
    private DomainOutline2? GetViewportBounds(Viewport viewport, double toAlmetiaScale)
    {
        // Any exception from reading the outline is logged as a warning and turns into null
        // bounds, so one bad viewport does not stop the conversion.
        try
        {
            var box = viewport.GetBoxOutline();

            // Only X and Y are kept, each multiplied by the factor: with factor 2 and a minimum
            // point of (0.5, 1.0), the outline minimum becomes (1.0, 2.0).
            var minX = box.MinimumPoint.X * toAlmetiaScale;
            var minY = box.MinimumPoint.Y * toAlmetiaScale;
            var maxX = box.MaximumPoint.X * toAlmetiaScale;
            var maxY = box.MaximumPoint.Y * toAlmetiaScale;

            var min = new DomainPoint2(minX, minY);
            var max = new DomainPoint2(maxX, maxY);

            return new DomainOutline2(min, max);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to get bounding box for viewport {ViewportId}. Bounds will be null.", viewport.Id);
            return null;
        }
    }
}
