/*
 * Builds one DomainViewport from a Revit Viewport and links it to its sheet's image asset through
 * ParentObjectId and to the shown view's asset through ViewReferenceId. The scale comes from the
 * view the viewport displays, which is looked up in the conversion document. The bounds come from
 * the viewport's box outline in sheet feet, multiplied by the unit scale. Either value can be
 * null: the scale when the view cannot be resolved or has no Almetia scale, and the bounds when
 * reading the outline throws. The one asset is then wrapped in an element result that carries the
 * pending conversion's order number, change type and design-app flag.
 */
using System;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;
using View = Autodesk.Revit.DB.View;
using Outline = Autodesk.Revit.DB.Outline;
using Viewport = Autodesk.Revit.DB.Viewport;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
    /// <summary>
    /// Converts a Revit <see cref="Autodesk.Revit.DB.Viewport"/> element into a <see cref="DomainViewport"/>.
    /// </summary>
    internal class RevitViewportConverter : MainThreadConverterBase<RevitSheetViewportConversion>
    {
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="RevitViewportConverter"/> class and registers the conversion callback with the main-thread
        /// dispatcher.
        /// </summary>
        /// <param name="mainThreadDispatcher">Dispatcher that executes Revit API work on the main thread.</param>
        /// <param name="logger">Logger for diagnostics.</param>
        /// <exception cref="ArgumentNullException">Thrown when any of the parameters is <see langword="null"/>.</exception>
        public RevitViewportConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitViewportConverter> logger)
            : base(mainThreadDispatcher, logger.ThrowIfNull())
            => this.logger = logger;

        /// <summary>
        /// Adds to the base check the requirement that a Viewport is present, which ConvertCallback
        /// then reads with the null-forgiving operator.
        /// </summary>
        protected override bool CanConvert(RevitSheetViewportConversion pendingConversion)
            => base.CanConvert(pendingConversion) && pendingConversion.Viewport != null;

        protected override IConversionResult ConvertCallback(RevitSheetViewportConversion pendingConversion)
        {
            Viewport viewport = pendingConversion.Viewport!;
            // Multiplier from Revit feet to Almetia board units, applied to both outline corners
            // in GetViewportBounds.
            double toAlmetiaScale = pendingConversion.ConversionOptions.Units.ToAlmetiaScale;

            // The external properties take their version from the viewport's own VersionGuid, not
            // from the pending conversion.
            var viewportAsset = new DomainViewport
            {
                ObjectId = pendingConversion.ViewportZalsavexId,
                Name = viewport.Name,
                Properties = viewport.GetAllParameters(logger, true),
                ExternalProperties = GetExternalProperties(viewport, viewport.VersionGuid, null),
                SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(pendingConversion.InternalId, "Revit", "Viewport"),
                ParentObjectId = pendingConversion.SheetImageZalsavexId,
                ViewReferenceId = pendingConversion.ReferenceViewAssetId,
                Scale = GetViewportScale(viewport, pendingConversion.ConversionOptions.Document),
                Bounds = GetViewportBounds(viewport, toAlmetiaScale)
            };

            // The result holds exactly one domain object, and IsDesignAppObject is passed through
            // unchanged.
            return new RevitElementConversionResult(
                pendingConversion.OrderNumber,
                viewport,
                new DomainObjects(viewportAsset),
                pendingConversion.ChangeType,
                null,
                pendingConversion.IsDesignAppObject);
        }

        private DomainScale? GetViewportScale(Viewport viewport, Autodesk.Revit.DB.Document document)
        {
            // The scale belongs to the view the viewport displays. If ViewId does not resolve to a
            // View in this document, no scale is reported.
            if (document.GetElement(viewport.ViewId) is not View view)
                return null;

            Almetia.Core.Model.Geometry.Scale? almetiaScale = view.GetAlmetiaScale(logger);

            // A view without an Almetia scale leaves the viewport's Scale null instead of failing
            // the conversion.
            if (almetiaScale == null)
                return null;

            return new DomainScale(almetiaScale.Factor, almetiaScale.ScaleString);
        }

        /// <summary>
        /// Scales both corners with no offset. For example, with a scale of 10, an outline from
        /// (0.5, 0.25) to (1.5, 1.0) feet becomes (5, 2.5) to (15, 10).
        /// </summary>
        private DomainOutline2? GetViewportBounds(Viewport viewport, double toAlmetiaScale)
        {
            try
            {
                Outline outline = viewport.GetBoxOutline();

                // Position within the sheet - the outline is in sheet coordinates (feet), convert to Almetia board units using toAlmetiaScale.
                return new DomainOutline2(
                    new DomainPoint2(outline.MinimumPoint.X * toAlmetiaScale, outline.MinimumPoint.Y * toAlmetiaScale),
                    new DomainPoint2(outline.MaximumPoint.X * toAlmetiaScale, outline.MaximumPoint.Y * toAlmetiaScale));
            }
            catch (Exception ex)
            {
                // Any exception from reading the outline is logged and swallowed, so the viewport
                // still converts, only without bounds.
                logger.LogWarning(ex, "Failed to get bounding box for viewport {ViewportId}. Bounds will be null.", viewport.Id);

                return null;
            }
        }
    }
}
