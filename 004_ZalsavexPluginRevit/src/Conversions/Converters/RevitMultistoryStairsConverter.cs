/*
 * Converts MultistoryStairs into mesh objects through StairsExporter. The section-box export is
 * used when the pending conversion has SectionBoxInfo, and the plain export otherwise. The mesh
 * work runs inside a callback passed to GetResultOrDelete, together with the pending conversion
 * and the document asset id. An empty mesh list throws EmptyGeometryException from inside that
 * callback.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitMultistoryStairsConverter : MainThreadConverterBase<RevitElementConversion>
{
    private readonly ILogger logger;

    public RevitMultistoryStairsConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitMultistoryStairsConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    protected override bool CanConvert(RevitElementConversion pendingConversion) =>
        base.CanConvert(pendingConversion) && pendingConversion.Element is MultistoryStairs;

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        var element = pendingConversion.Element;
        // The pattern match repeats the CanConvert check; an element of another type throws a
        // ConversionException rather than an invalid cast.
        if (element is not MultistoryStairs stairs)
        {
            throw new ConversionException("The element is not MultistoryStairs.");
        }

        var options = pendingConversion.ConversionOptions;
        return GetResultOrDelete(() =>
        {
            // This overload also takes the logger, unlike the other converters, which use the
            // two-argument form.
            var externalProperties = GetExternalProperties(stairs, pendingConversion.Version, logger);
            // Both variants take the same arguments; the section-box variant is chosen only when
            // SectionBoxInfo is not null.
            var meshes = pendingConversion.SectionBoxInfo != null
                ? StairsExporter.ExportMultistoryStairsForSectionBox(stairs, options.PublishingView,
                    options.GeometryCache, options.Units, pendingConversion.ZalsavexId, options.MeshQuality, externalProperties,
                    options.DocumentAssetId, isZalsavex2: options.IsZalsavex2, logger)
                : StairsExporter.ExportMultistoryStairs(stairs, options.PublishingView, options.GeometryCache, options.Units,
                    pendingConversion.ZalsavexId, options.MeshQuality, externalProperties, options.DocumentAssetId,
                    isZalsavex2: options.IsZalsavex2, logger);
            // Zero meshes count as missing geometry, so no empty result is ever returned.
            if (meshes.Count == 0)
            {
                throw new EmptyGeometryException("No geometry for multistory stairs.");
            }

            // Each mesh is attached to the parent model individually before all of them are
            // wrapped in one result.
            foreach (var mesh in meshes)
            {
                options.AssignParentModel(mesh);
            }

            return new RevitElementConversionResult(pendingConversion.OrderNumber, stairs,
                new DomainObjects(meshes), pendingConversion.ChangeType, isTopLevel: true);
        }, pendingConversion, options.DocumentAssetId);
    }
}
