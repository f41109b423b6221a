/*
 * Converts a Revit ModelCurve into one curve-like domain object. Curves are read from the geometry
 * cache, and missing geometry, no curves or a native SEHException all become
 * EmptyGeometryException. In Zalsavex2 mode with ExportModelCurvesAsCurve2 set, only a single
 * curve that has a workplane and converts to a domain curve is accepted. Otherwise the curves are
 * merged into a polyline or a single curve becomes a line or polyline. Either way the object
 * carries the same ids, parameters, external properties and name and is attached to the parent
 * model before return.
 */
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitModelCurveConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitModelCurveConverter> logger) : MainThreadConverterBase<RevitElementConversion>(mainThreadDispatcher, logger)
{
    private readonly ILogger logger = logger.ThrowIfNull();

    protected override bool CanConvert(RevitElementConversion pendingConversion)
    {
        return base.CanConvert(pendingConversion) && pendingConversion.Element is ModelCurve;
    }

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        var modelCurve = (ModelCurve)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;
        var elementId = modelCurve.Id;
        
        IEnumerable<Curve> curves;
        try
        {
            // A null geometry element throws at once. OfType<Curve> drops non-curve geometry
            // lazily, so the Any check below runs that filtering inside the try block.
            curves = (options.GeometryCache.GeometryElement(modelCurve) ?? throw new EmptyGeometryException(elementId.ToString())).OfType<Curve>();
            if (!curves.Any())
            {
                throw new EmptyGeometryException(elementId.ToString());
            }
        }
        catch (SEHException seEx)
        {
            logger.LogWarning(seEx, "SEHException occurred when accessing geometry for ModelCurve {ElementId}. This may indicate corrupted geometry data. Skipping conversion.", elementId);
            throw new EmptyGeometryException(elementId.ToString());
        }

        var parameters = modelCurve.GetAllParameters(logger);
        var externalProperties = GetExternalProperties(modelCurve, pendingConversion.Version);
        var name = modelCurve.GetZalsavexDisplayName();

        DomainObject domainObject;
        // The curves are enumerated into an array once, so the branches below can count and index
        // them.
        var curveArray = curves.ToArray();

        if (options.IsZalsavex2 && options.CorePluginOptions.ExportModelCurvesAsCurve2)
        {
            // Only exactly one curve is exported in this mode. For example, a two-segment model
            // curve is skipped here, although the other branch would merge it.
            if (curveArray.Length == 1)
            {
                var curve = curveArray.First();
                // All three conditions must hold. The workplane is scaled by ToAlmetiaScale and
                // passed into the curve conversion, and a true result with a null curve also ends
                // in a skip.
                if (modelCurve.TryGetCurveWorkplane(options.Units.ToAlmetiaScale, out var workplaneDomain)
                    && curve.TryToDomainCurve(options.Units, out var domainCurve, workplaneDomain)
                    && domainCurve is not null)
                {
                    domainCurve.ObjectId = pendingConversion.ZalsavexId;
                    domainCurve.ParentObjectId = options.DocumentAssetId;
                    domainCurve.Properties = parameters;
                    // The target unit is stamped on the curve here, alongside the ids and metadata
                    // copied onto the converted object.
                    domainCurve.Unit = options.Units.TargetUnit;
                    domainCurve.ExternalProperties = externalProperties;
                    domainCurve.Name = name;
                    domainObject = domainCurve;
                }
                else
                {
                    logger.LogWarning("Model curve {ElementId} ({CurveType}) is not supported for Zalsavex 2 Curve2 export; skipping.", elementId, curve.GetType().Name);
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
            // More than one curve is merged into a polyline in a shared parameter space. Exactly
            // one curve is converted directly, and the earlier Any check guarantees the array is
            // not empty.
            domainObject = curveArray.Length > 1
                ? curveArray.MergeCurvesToDomainPolyline(
                    options.Units,
                    sameParameterSpace: true,
                    pendingConversion.ZalsavexId,
                    parentObjectId: options.DocumentAssetId,
                    parameters,
                    externalProperties,
                    name)
                : curveArray.First().ToDomainLineOrPolyline(
                    options.Units,
                    pendingConversion.ZalsavexId,
                    parentObjectId: options.DocumentAssetId,
                    parameters,
                    externalProperties,
                    name);
        }

        options.AssignParentModel(domainObject);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            modelCurve,
            new DomainObjects(domainObject),
            pendingConversion.ChangeType);
    }
}
