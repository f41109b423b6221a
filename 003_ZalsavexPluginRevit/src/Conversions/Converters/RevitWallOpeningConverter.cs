/*
 * Turns a wall-hosted Revit Opening into a domain wall opening. ConvertCallback requires the host
 * to be a Wall and lets RevitWallOpeningExporter build the opening against that wall. It then
 * fills in identifiers, external properties, and the host wall and level entity ids already
 * resolved on the pending conversion, and assigns the parent model.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitWallOpeningConverter : MainThreadConverterBase<RevitWallOpeningConversion>
{
    private readonly ILogger logger;

    public RevitWallOpeningConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitWallOpeningConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    protected override IConversionResult ConvertCallback(RevitWallOpeningConversion pendingConversion)
    {
        var opening = (Opening)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;
        // An opening with no host, or hosted by anything other than a Wall, fails here with a
        // ConversionException that names the opening id.
        var wall = opening.Host as Wall ?? throw new ConversionException(
            $"Opening {opening.Id.ToLong()} has no host wall.");
        var toAlmetiaScale = options.Units.ToAlmetiaScale;

        // A null result from the exporter is raised as a ConversionException stating the opening
        // cannot cut its host wall, not as empty geometry.
        var domainOpening = RevitWallOpeningExporter.Export(
            opening,
            wall,
            toAlmetiaScale,
            logger) ?? throw new ConversionException(
                $"Opening {opening.Id.ToLong()} cannot cut its host wall.");

        domainOpening.ObjectId = pendingConversion.ZalsavexId;
        domainOpening.ParentObjectId = pendingConversion.ZalsavexParentId;
        domainOpening.ExternalProperties = GetExternalProperties(opening, pendingConversion.Version, logger);
        // The host link uses the wall's entity id from the pending conversion, not its Revit
        // element id.
        domainOpening.HostWallEntityId = pendingConversion.WallEntityId;
        domainOpening.LevelEntityId = pendingConversion.LevelEntityId;

        options.AssignParentModel(domainOpening);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            opening,
            new DomainObjects(domainOpening),
            pendingConversion.ChangeType,
            null);
    }
}
