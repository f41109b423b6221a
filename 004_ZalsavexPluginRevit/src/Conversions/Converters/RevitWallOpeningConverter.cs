using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter for Revit <see cref="Opening"/> instances to Zalsavex <see cref="DomainHostedOpening"/>.
/// </summary>
internal class RevitWallOpeningConverter : MainThreadConverterBase<RevitWallOpeningConversion>
{
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitWallOpeningConverter"/> class.
    /// </summary>
    /// <param name="mainThreadDispatcher">
    /// The dispatcher responsible future conversions call on the main ui thread.
    /// </param>
    /// <param name="logger">
    /// The logger, specifically typed to this class.
    /// </param>
    public RevitWallOpeningConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitWallOpeningConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Converts a wall-hosted Revit opening into a Zalsavex hosted opening.
    /// </summary>
    /// <param name="pendingConversion">
    /// The elements representing the pending conversion request.
    /// </param>
    /// <returns>
    /// A conversion result containing the converted <see cref="DomainHostedOpening"/>.
    /// </returns>
    protected override IConversionResult ConvertCallback(RevitWallOpeningConversion pendingConversion)
    {
        // The pending conversion type guarantees an Opening element, so the cast is not checked
        // again.
        Opening revitOpening = (Opening)pendingConversion.Element;
        Revit3DConversionOptions conversionOptions = pendingConversion.ConversionOptions;

        // Only wall-hosted openings are cut into a Zalsavex wall.
        if (revitOpening.Host is not Wall hostWall)
        {
            // Openings hosted by anything other than a wall, or with no host at all, are reported
            // as a conversion error rather than as empty geometry.
            throw new ConversionException(
                $"Opening {revitOpening.Id.ToLong()} has no host wall.");
        }

        // The exporter returns null when the opening cannot be cut into its host wall; that case
        // is turned into an exception so no partial opening is emitted.
        DomainHostedOpening opening = RevitWallOpeningExporter.Export(
            revitOpening,
            hostWall,
            conversionOptions.Units.ToAlmetiaScale,
            logger) ?? throw new ConversionException(
            $"Opening {revitOpening.Id.ToLong()} cannot cut its host wall.");

        // The identity and link fields are set after export, so the exporter only supplies
        // geometry and these values always come from the pending request.
        opening.ObjectId = pendingConversion.ZalsavexId;
        opening.ParentObjectId = pendingConversion.ZalsavexParentId;
        opening.ExternalProperties = GetExternalProperties(revitOpening, pendingConversion.Version, logger);
        // Links the opening to the converted wall's id, not to the Revit host element id.
        opening.HostWallEntityId = pendingConversion.WallEntityId;
        opening.LevelEntityId = pendingConversion.LevelEntityId;

        conversionOptions.AssignParentModel(opening);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            revitOpening,
            new DomainObjects(opening),
            pendingConversion.ChangeType,
            null);
    }
}
