/*
 * Converts a Revit ReferencePoint into one domain point at its Position, converted through the
 * unit options. The point carries the ZalsavexId as its object id and the document asset as its
 * parent, along with the element's parameters, external properties and display name. It is then
 * attached to the parent model and returned as the single object of the result.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitReferencePointConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitReferencePointConverter> logger) : MainThreadConverterBase<RevitElementConversion>(mainThreadDispatcher, logger)
{
    private readonly ILogger logger = logger;

    protected override bool CanConvert(RevitElementConversion pendingConversion)
    {
        return base.CanConvert(pendingConversion) && pendingConversion.Element is ReferencePoint;
    }

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        var referencePoint = (ReferencePoint)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;

        // Position is converted with options.Units. The parent is the document asset, and the
        // remaining arguments attach metadata only.
        var point = referencePoint.Position.ToDomainPointObject(options.Units, pendingConversion.ZalsavexId, options.DocumentAssetId,
            referencePoint.GetAllParameters(logger), GetExternalProperties(referencePoint, pendingConversion.Version),referencePoint.GetZalsavexDisplayName());

        // The parent model is assigned after the point is created and before it is wrapped into
        // the result.
        options.AssignParentModel(point);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            referencePoint,
            new DomainObjects(point),
            pendingConversion.ChangeType);
    }
}
