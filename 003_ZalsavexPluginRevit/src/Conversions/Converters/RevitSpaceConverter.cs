/*
 * Turns a Revit MEP space into a domain space with one outline ring. CanConvert admits it only
 * when the Zalsavex 2 option is off. The ring comes from the spatial outline exporter, clipped by
 * the pending conversion's section box. The result carries name, number, parameters and external
 * properties but no level, height or profile.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converts spaces in Zalsavex 1 mode only; in Zalsavex 2 mode the spatial element converter handles
/// spaces.
/// </summary>
internal class RevitSpaceConverter : MainThreadConverterBase<RevitElementConversion>
{
    private readonly ILogger logger;

    public RevitSpaceConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitSpaceConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Zalsavex 1 exports Spaces through this converter.
    /// </summary>
    protected override bool CanConvert(RevitElementConversion pendingConversion)
    {
        // Both this converter and the spatial one accept spaces, so the Zalsavex 2 check keeps
        // exactly one of them in play for each mode.
        return base.CanConvert(pendingConversion) &&
            !pendingConversion.ConversionOptions.IsZalsavex2 &&
            pendingConversion.Element is Space;
    }

    protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
    {
        var space = (Space)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;

        // The exporter receives the internal id along with the units and section box. The domain
        // space then holds only this single ring.
        var ring = RevitSpatialOutlineExporter.Export(space, options.Units, pendingConversion.SectionBoxInfo, pendingConversion.InternalId);

        // The name joins the spatial element type's enum name with the space name, and a null name
        // becomes empty.
        DomainSpace converted = new DomainSpace
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = $"{space.SpatialElementType} : {space.Name ?? string.Empty}",
            Number = space.Number ?? string.Empty,
            BoundaryRings = new[] { ring },
            Properties = space.GetAllParameters(logger),
            ExternalProperties = GetExternalProperties(space, pendingConversion.Version),
            Unit = options.Units.TargetUnit,
            ParentModel = options.OwningModelReference,
        };

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            space,
            new DomainObjects(converted),
            pendingConversion.ChangeType,
            null);
    }
}
