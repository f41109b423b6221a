using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter for Revit ReferencePoints to Zalsavex DomainObjects.
/// </summary>
internal class RevitReferencePointConverter : MainThreadConverterBase<RevitElementConversion>
{
    /// <summary>
    /// Kept separately from the base class copy so the parameter reader below can log through this
    /// converter's own category.
    /// </summary>
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitReferencePointConverter"/> class.
    /// </summary>
    /// <param name="mainThreadDispatcher">
    /// The dispatcher responsible future conversions call on the main ui thread.
    /// </param>
    /// <param name="logger">
    /// The logger, specifically typed to this class.
    /// </param>
    public RevitReferencePointConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitReferencePointConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Returns true if this converter is capable of converting the specified conversion.
    /// </summary>
    /// <param name="pendingConversion">
    /// The conversion reference to examine.
    /// </param>
    /// <returns>
    /// True if conversion is possible; otherwise, false.
    /// </returns>
    protected override bool CanConvert(RevitElementConversion pendingConversion)
    {
        // The cast in ConvertCallback relies on this check, so only ReferencePoint elements ever
        // reach it.
        return base.CanConvert(pendingConversion) && pendingConversion.Element is ReferencePoint;
    }

    /// <summary>
    /// Performs the conversion.
    /// </summary>
    /// <param name="pendingConversion">
    /// The elements representing the pending conversion request.
    /// </param>
    /// <returns>
    /// A result containing the converted DomainObject.
    /// </returns>
    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        // CanConvert has already ensured the element is a ReferencePoint, so this cast cannot fail
        // here.
        var revitPoint = (ReferencePoint)pendingConversion.Element;

        var conversionOptions = pendingConversion.ConversionOptions;

        // Convert the ReferencePoint to DomainPoint
        var domainPoint = revitPoint.Position.ToDomainPointObject(
            conversionOptions.Units,
            pendingConversion.ZalsavexId,
            conversionOptions.DocumentAssetId,
            revitPoint.GetAllParameters(logger),
            GetExternalProperties(revitPoint, pendingConversion.Version),
            revitPoint.GetZalsavexDisplayName());

        // The parent model must be set before the result is built, so the returned object already
        // points at its owning model.
        conversionOptions.AssignParentModel(domainPoint);
        // The failure slot is null because a point with a position always converts; there is no
        // empty-geometry case here.
        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            revitPoint,
            new DomainObjects(domainPoint),
            pendingConversion.ChangeType,
            null);
    }
}
