/*
 * Turns a Revit ModelCurve into a single domain curve object. It reads the curve geometry from the
 * geometry cache, and any missing, empty or inaccessible geometry becomes an
 * EmptyGeometryException. Parameters, external properties and the display name are gathered once
 * and shared by both output paths. The Curve2 path needs both the IsZalsavex2 flag and the
 * ExportModelCurvesAsCurve2 option, and it accepts exactly one convertible curve with a workplane.
 * Every other combination takes the line or polyline path. Whichever object results is assigned to
 * the parent model and returned as a top-level result.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converts a ModelCurve into a Curve2 object in Zalsavex 2 mode, or otherwise into a line or
/// polyline.
/// </summary>
internal class RevitModelCurveConverter : MainThreadConverterBase<RevitElementConversion>
{
    private readonly ILogger logger;

    public RevitModelCurveConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitModelCurveConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        // Unlike the base call, the field copy rejects a null logger.
        this.logger = logger.ThrowIfNull();
    }

    protected override bool CanConvert(RevitElementConversion pendingConversion) =>
        base.CanConvert(pendingConversion) && pendingConversion.Element is ModelCurve;

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        var modelCurve = (ModelCurve)pendingConversion.Element;
        var conversionOptions = pendingConversion.ConversionOptions;
        var elementId = modelCurve.Id;
        
        IEnumerable<Curve> curves;
        try
        {
            // A null geometry element and a geometry element with no Curve members both end in
            // EmptyGeometryException. OfType is lazy, so Any, Count and First each enumerate the
            // geometry again.
            curves = (conversionOptions.GeometryCache.GeometryElement(modelCurve) ?? throw new EmptyGeometryException(elementId.ToString()))
                .OfType<Curve>();
            
            if (!curves.Any())
            {
                throw new EmptyGeometryException(elementId.ToString());
            }
        }
        catch (System.Runtime.InteropServices.SEHException ex)
        {
            // SEHException can occur when Revit API tries to access corrupted or invalid geometry
            logger.LogWarning(ex, "SEHException occurred when accessing geometry for ModelCurve {ElementId}. " +
                                  "This may indicate corrupted geometry data. Skipping conversion.", elementId);
            throw new EmptyGeometryException(elementId.ToString());
        }

        // These three values are computed once and reused by both branches below.
        var allParameters = modelCurve.GetAllParameters(logger);
        var externalProperties = GetExternalProperties(modelCurve, pendingConversion.Version);
        var curveName = modelCurve.GetZalsavexDisplayName();

        DomainObject domainElement;
        // Both flags must be set; with either one off, the line or polyline branch runs even in
        // IsZalsavex2 mode.
        if (conversionOptions.IsZalsavex2 && conversionOptions.CorePluginOptions.ExportModelCurvesAsCurve2)
        {
            // Zero curves were already rejected, so this branch means exactly one curve, and the
            // else branch means two or more.
            if (curves.Count() == 1)
            {
                var curve = curves.First();
                // All three must hold: a workplane is found, the curve converts, and the result is
                // not null. Otherwise the curve is logged and skipped.
                if (modelCurve.TryGetCurveWorkplane(conversionOptions.Units.ToAlmetiaScale, out var workplane) &&
                    curve.TryToDomainCurve(conversionOptions.Units, out var domainCurve, workplane) &&
                    domainCurve is not null)
                {
                    domainCurve.ObjectId = pendingConversion.ZalsavexId;
                    // The curve is parented to the document asset, and its unit is set to the
                    // target unit.
                    domainCurve.ParentObjectId = conversionOptions.DocumentAssetId;
                    domainCurve.Properties = allParameters;
                    domainCurve.Unit = conversionOptions.Units.TargetUnit;
                    domainCurve.ExternalProperties = externalProperties;
                    domainCurve.Name = curveName;
                    domainElement = domainCurve;
                }
                else
                {
                    logger.LogWarning("Model curve {ElementId} ({CurveType}) is not supported for Zalsavex 2 Curve2 export; skipping.",
                        elementId, curve.GetType().Name);
                    throw new EmptyGeometryException(elementId.ToString());
                }
            }
            else
            {
                logger.LogWarning("Model curve {ElementId} is not supported for Zalsavex 2 Curve2 export; skipping.", elementId);
                throw new EmptyGeometryException(elementId.ToString());
            }
        }
        else
        {
            // With two or more curves they are merged into one polyline; a single curve becomes a
            // line or a polyline on its own.
            domainElement = curves.Count() > 1
                ? curves.MergeCurvesToDomainPolyline(conversionOptions.Units, true, pendingConversion.ZalsavexId, conversionOptions.DocumentAssetId,
                allParameters, externalProperties, curveName)
                : curves.First().ToDomainLineOrPolyline(conversionOptions.Units, pendingConversion.ZalsavexId, conversionOptions.DocumentAssetId, allParameters,
                    externalProperties, curveName);
        }

        // Both paths reach this line with domainElement set, because every failing case throws
        // before it.
        conversionOptions.AssignParentModel(domainElement);

        return new RevitElementConversionResult(pendingConversion.OrderNumber, modelCurve,
            new DomainObjects(domainElement), pendingConversion.ChangeType, isTopLevel: true);
    }
}
