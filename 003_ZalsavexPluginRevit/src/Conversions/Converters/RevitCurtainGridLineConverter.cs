/*
 * Turns a curtain grid line into one line or polyline domain object built from its full curve, and
 * rejects grid lines that have no segment curves at all. When the conversion carries a section
 * box, the full curve is first cropped to the box planes. The surviving pieces then become either
 * a single line or polyline, or one merged polyline. Parameters, external properties and the
 * display name are gathered once and attached to whichever object is built, which is then tied to
 * the parent model and wrapped in a conversion result.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;


namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter class for converting Revit CurtainGridLine elements into line or polyline domain objects.
/// </summary>
internal class RevitCurtainGridLineConverter(
    IMainThreadDispatcher mainThreadDispatcher,
    ILogger<RevitCurtainGridLineConverter> logger
    ) : MainThreadConverterBase<RevitElementConversion>(mainThreadDispatcher, logger)
{
    private readonly ILogger logger = logger;

    /// <inheritdoc/>
    protected override bool CanConvert(RevitElementConversion pendingConversion) =>
        base.CanConvert(pendingConversion)
        && pendingConversion.Element is CurtainGridLine;

    /// <inheritdoc/>
    protected override IConversionResult ConvertCallback(
        RevitElementConversion pendingConversion
        )
    {
        // The cast relies on CanConvert having accepted only CurtainGridLine elements; any other
        // element type would throw InvalidCastException here.
        var curtainGridLine = (CurtainGridLine)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;

        // The grid line counts as empty only when all three segment collections are empty, so a
        // line with only skipped segments still goes on to be converted from its full curve.
        if (curtainGridLine.AllSegmentCurves.IsEmpty &&
            curtainGridLine.ExistingSegmentCurves.IsEmpty &&
            curtainGridLine.SkippedSegmentCurves.IsEmpty)
        {
            throw new EmptyGeometryException(pendingConversion.InternalId);
        }

        var allParameters = curtainGridLine.GetAllParameters(this.logger, true);
        var externalProperties = GetExternalProperties(
            curtainGridLine,
            pendingConversion.Version,
            null
            );

        var displayName = curtainGridLine.GetZalsavexDisplayName();
        // Crop the full curve of the grid line to the section box, if any, and merge the
        // cropped pieces back into one polyline.
        var fullCurve = curtainGridLine.FullCurve;
        // A null or empty crop result throws EmptyGeometryException, since the pattern { Count: >
        // 0 } fails for both. For example, if cropping returns two curves they are merged into one
        // polyline, and if it returns one, that curve alone is converted. Without a section box,
        // the uncropped full curve is used.
        DomainObject domainObject = pendingConversion.SectionBoxInfo is { } sectionBoxInfoCurtainLine
            ? RevitCroppedGeometryExporter.BuildSectionBoxPlanes(sectionBoxInfoCurtainLine) is var sectionBoxPlanesCurtainLine
              && RevitCroppedGeometryExporter.CropCurvesToSectionBox(
                  new[] { fullCurve },
                  sectionBoxPlanesCurtainLine,
                  curtainGridLine.Document.Application.ShortCurveTolerance
                  ) is { Count: > 0 } survivingCurtainLineFull
                ? survivingCurtainLineFull.Count == 1
                    ? survivingCurtainLineFull[0]
                        .ToDomainLineOrPolyline(
                            options.Units,
                            pendingConversion.ZalsavexId,
                            pendingConversion.ZalsavexParentId,
                            allParameters,
                            externalProperties,
                            displayName
                            )
                    : survivingCurtainLineFull.MergeCurvesToDomainPolyline(
                        options.Units,
                        false,
                        pendingConversion.ZalsavexId,
                        pendingConversion.ZalsavexParentId,
                        allParameters,
                        externalProperties,
                        displayName
                        )
                : throw new EmptyGeometryException(pendingConversion.InternalId)
            : fullCurve.ToDomainLineOrPolyline(
                options.Units,
                pendingConversion.ZalsavexId,
                pendingConversion.ZalsavexParentId,
                allParameters,
                externalProperties,
                displayName
                );

        options.AssignParentModel(domainObject);

		// The result holds exactly one domain object and keeps the pending conversion's order
		// number and change type.
		return new RevitElementConversionResult(
			pendingConversion.OrderNumber,
			curtainGridLine,
			new DomainObjects(domainObject),
			pendingConversion.ChangeType
			);
    }
}
