/*
 * Converts a Revit curtain grid line into one domain line or polyline built from its full curve.
 * CanConvert accepts only curtain grid lines, and ConvertCallback gathers the element's
 * parameters, external properties and display name. It then either crops the curve to the
 * conversion's section box or converts the whole curve. If the line has no segments at all, or
 * cropping leaves nothing, it throws EmptyGeometryException instead of returning a result.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
    internal class RevitCurtainGridLineConverter : MainThreadConverterBase<RevitElementConversion>
    {
        private readonly ILogger logger;

        public RevitCurtainGridLineConverter(
            IMainThreadDispatcher mainThreadDispatcher,
            ILogger<RevitCurtainGridLineConverter> logger) : base(
                mainThreadDispatcher, 
                logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The base test runs first, and the element type check only narrows it, so both must pass.
        /// </summary>
        protected override bool CanConvert(RevitElementConversion pendingConversion)
        {
            return base.CanConvert(pendingConversion)
                && pendingConversion.Element is Autodesk.Revit.DB.CurtainGridLine;
        }

        protected override IConversionResult ConvertCallback(
            RevitElementConversion pendingConversion)
        {
            var curtainGridLine = (Autodesk.Revit.DB.CurtainGridLine)pendingConversion.Element;
            var options = pendingConversion.ConversionOptions;

            // The line counts as empty only when all three segment collections are empty. A line
            // that has only skipped segments still goes on, and is converted from FullCurve below.
            if ((
                curtainGridLine.AllSegmentCurves.IsEmpty
                && curtainGridLine.ExistingSegmentCurves.IsEmpty
                && curtainGridLine.SkippedSegmentCurves.IsEmpty))
            {
                throw new EmptyGeometryException(
                    pendingConversion.InternalId);
            }

            var properties = curtainGridLine
                .GetAllParameters(logger, true);

            // Unlike the other converters, this one passes null where they pass the logger.
            var externalProperties = GetExternalProperties(
                curtainGridLine, 
                pendingConversion.Version, 
                null);

            var zalsavexDisplayName = curtainGridLine.GetZalsavexDisplayName();

            // The full curve is used rather than the individual segments, so skipped segments do
            // not split or shorten the exported geometry.
            var curve = curtainGridLine.FullCurve;

            DomainObject domainObject;
            // The curve is cropped only when a section box is attached; otherwise it is converted
            // whole.
            if (pendingConversion.SectionBoxInfo != null)
            {
                var planes = RevitCroppedGeometryExporter.BuildSectionBoxPlanes(pendingConversion.SectionBoxInfo);
                // ShortCurveTolerance is Revit's minimum curve length, handed to the cropper as
                // the length tolerance.
                var croppedCurves = RevitCroppedGeometryExporter.CropCurvesToSectionBox(
                    new[] { curve },
                    planes,
                    curtainGridLine.Document.Application.ShortCurveTolerance);

                // The curve lies wholly outside the box, so it is reported as empty geometry
                // rather than exported with no shape.
                if (croppedCurves.Count == 0)
                {
                    throw new EmptyGeometryException(pendingConversion.InternalId);
                }

                // If one piece survives cropping, it converts directly. If several pieces survive,
                // they are merged into a single polyline, so the element still yields exactly one
                // domain object.
                domainObject = croppedCurves.Count == 1
                    ? croppedCurves[0].ToDomainLineOrPolyline(
                        options.Units,
                        pendingConversion.ZalsavexId,
                        pendingConversion.ZalsavexParentId,
                        properties,
                        externalProperties,
                        zalsavexDisplayName)
                    : croppedCurves.MergeCurvesToDomainPolyline(
                        options.Units,
                        false,
                        pendingConversion.ZalsavexId,
                        pendingConversion.ZalsavexParentId,
                        properties,
                        externalProperties,
                        zalsavexDisplayName);
            }
            else
            {
                domainObject = curve.ToDomainLineOrPolyline(
                    options.Units,
                    pendingConversion.ZalsavexId,
                    pendingConversion.ZalsavexParentId,
                    properties,
                    externalProperties,
                    zalsavexDisplayName);
            }

            // The parent model is assigned before the object is wrapped in the result, on both the
            // cropped and the uncropped path.
            options.AssignParentModel(domainObject);

            var result = new RevitElementConversionResult(
                pendingConversion.OrderNumber,
                curtainGridLine,
                new DomainObjects(domainObject),
                pendingConversion.ChangeType);

            return result;
        }
    }
}
