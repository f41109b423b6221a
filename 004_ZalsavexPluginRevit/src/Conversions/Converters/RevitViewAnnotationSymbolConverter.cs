/*
 * Turns a pending view annotation symbol conversion into one domain view annotation symbol,
 * wrapped in an element conversion result. CanConvert adds a null check on the symbol element to
 * the base class test. ConvertCallback then reads the element's instance and type parameters and
 * builds its external and source properties. It links the symbol to its container and its
 * referenced view by id.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitViewAnnotationSymbolConverter(
    IMainThreadDispatcher mainThreadDispatcher,
    ILogger<RevitViewAnnotationSymbolConverter> logger) :
    MainThreadConverterBase<RevitViewAnnotationSymbolConversion>(mainThreadDispatcher,
        logger.ThrowIfNull())
{
    /// <inheritdoc />
    protected override bool CanConvert(RevitViewAnnotationSymbolConversion pendingConversion) =>
        base.CanConvert(pendingConversion) && pendingConversion.AnnotationSymbolElement is not null;

    /// <inheritdoc />
    protected override IConversionResult ConvertCallback(RevitViewAnnotationSymbolConversion pendingConversion)
    {
        // The null-forgiving operator depends on CanConvert having rejected a null symbol element.
        var annotationSymbol = pendingConversion.AnnotationSymbolElement!;
        var properties = annotationSymbol.GetAllParameters(logger, includeTypeParameters: true);

        var domainSymbol = new DomainViewAnnotationSymbol
        {
            ObjectId = pendingConversion.AnnotationSymbolZalsavexId,
            Name = pendingConversion.AnnotationSymbolName!,
            Properties = properties,
            ExternalProperties = GetExternalProperties(annotationSymbol, annotationSymbol.VersionGuid, null),
            SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(
                pendingConversion.InternalId,
                "Revit",
                ["ViewAnnotationSymbol"]),
            ParentObjectId = pendingConversion.ContainerZalsavexId,
            ViewReferenceId = pendingConversion.ViewReferenceId,
        };

        // The result carries exactly one domain object; the order number, change type and
        // design-app flag pass through from the pending conversion unchanged.
        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            annotationSymbol,
            new DomainObjects(domainSymbol),
            pendingConversion.ChangeType,
            null,
            pendingConversion.IsDesignAppObject);
    }
}
