/*
 * Converts a Revit MultistoryStairs element into a set of meshes returned together in one result.
 * ConvertCallback confirms the element type and hands ConvertAsComponent to GetResultOrDelete as a
 * lambda, along with the document asset id. ConvertAsComponent uses the section-box exporter when
 * SectionBoxInfo is present and the full exporter otherwise. It throws on an empty mesh list and
 * assigns the parent model to every mesh before wrapping them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitMultistoryStairsConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitMultistoryStairsConverter> logger)
    : MainThreadConverterBase<RevitElementConversion>(mainThreadDispatcher, logger)
{
    private readonly ILogger logger = logger;

    protected override bool CanConvert(RevitElementConversion pendingConversion)
    {
        return base.CanConvert(pendingConversion) && pendingConversion.Element is MultistoryStairs;
    }

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        Element element = pendingConversion.Element;
        // This pattern match both checks and binds the element. Anything other than
        // MultistoryStairs throws ConversionException instead of an invalid cast.
        if (element is not MultistoryStairs multistoryStairs)
        {
            throw new ConversionException("The element is not MultistoryStairs.");
        }

        var options = pendingConversion.ConversionOptions;

        // The conversion is passed as a lambda, so it runs under GetResultOrDelete, which also
        // receives the document asset id.
        return GetResultOrDelete(() => ConvertAsComponent(multistoryStairs, pendingConversion, options), pendingConversion, options.DocumentAssetId);
    }
    
    private IConversionResult ConvertAsComponent(MultistoryStairs stairs,
        RevitElementConversion pendingConversion,
        Revit3DConversionOptions options)
    {
        // This uses the logger-taking overload of GetExternalProperties. Its result is passed to
        // the exporters as the parameters argument.
        var parameters = GetExternalProperties(stairs, pendingConversion.Version, logger);

        // Both exporters get identical arguments. Only whether SectionBoxInfo is set chooses
        // between them.
        var meshes = pendingConversion.SectionBoxInfo != null 
            ? stairs.ExportMultistoryStairsForSectionBox(
                options.PublishingView,
                options.GeometryCache,
                options.Units,
                pendingConversion.ZalsavexId,
                options.MeshQuality,
                parameters,
                options.DocumentAssetId,
                options.IsZalsavex2,
                logger)
            : stairs.ExportMultistoryStairs(
                options.PublishingView,
                options.GeometryCache,
                options.Units,
                pendingConversion.ZalsavexId,
                options.MeshQuality,
                parameters,
                options.DocumentAssetId,
                options.IsZalsavex2,
                logger);
            
        // An empty mesh list raises EmptyGeometryException inside the lambda, so the exception
        // reaches GetResultOrDelete rather than producing an empty result.
        if (meshes.Count == 0)
        {
            throw new EmptyGeometryException("No geometry for multistory stairs.");
        }
        
        foreach (var mesh in meshes)
        {
            // Every mesh is attached to the parent model individually, because the result holds
            // them as separate domain objects.
            options.AssignParentModel(mesh);
        }
        
        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            stairs,
            new DomainObjects(meshes),
            pendingConversion.ChangeType);
    }
}
