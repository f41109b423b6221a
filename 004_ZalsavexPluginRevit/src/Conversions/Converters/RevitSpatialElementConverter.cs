using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converter for Revit <see cref="Room"/> and, when ZALSAVEX 2.0 is enabled, Revit
/// <see cref="Area"/> and <see cref="Space"/> instances to Zalsavex
/// <see cref="DomainSpace"/> objects.
/// </summary>
internal class RevitSpatialElementConverter : MainThreadConverterBase<RevitSpatialElementConversion>
{
    // Standard room height used when an Area has no following level to bound it.
    private const double DefaultAreaHeightMeters = 2.7;
    /// <summary>
    /// This tolerance is in Revit internal units, because it is compared against raw
    /// Level.Elevation values.
    /// </summary>
    private const double NextLevelToleranceFeet = 1e-6;

    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitSpatialElementConverter"/> class.
    /// </summary>
    /// <param name="mainThreadDispatcher">
    /// The dispatcher responsible future conversions call on the main ui thread.
    /// </param>
    /// <param name="logger">
    /// The logger, specifically typed to this class.
    /// </param>
    public RevitSpatialElementConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitSpatialElementConverter> logger)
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
    protected override bool CanConvert(RevitSpatialElementConversion pendingConversion)
    {
        // ZALSAVEX 1.0 converts only Rooms; ZALSAVEX 2.0 adds Areas and Spaces.
        return base.CanConvert(pendingConversion) &&
               pendingConversion.Element is SpatialElement spatialElement &&
               (!pendingConversion.ConversionOptions.IsZalsavex2
                   ? spatialElement is Room
                   : spatialElement is Room or Area or Space);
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
    protected override IConversionResult ConvertCallback(RevitSpatialElementConversion pendingConversion)
    {
        var spatialElement = (SpatialElement)pendingConversion.Element;
        // The IsZalsavex2 flag picks the path. The Room cast is safe only because CanConvert already
        // applied the same flag.
        DomainSpace domainSpace = pendingConversion.ConversionOptions.IsZalsavex2
            ? ConvertZalsavex2(spatialElement, pendingConversion)
            : ConvertZalsavex1((Room)spatialElement, pendingConversion);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            spatialElement,
            new DomainObjects(domainSpace),
            pendingConversion.ChangeType,
            null);
    }

    /// <summary>
    /// Converts a Revit room into a Zalsavex 1.0 domain space.
    /// </summary>
    private DomainSpace ConvertZalsavex1(Room room, RevitSpatialElementConversion pendingConversion)
    {
        var conversionOptions = pendingConversion.ConversionOptions;

        var boundary = RevitSpatialOutlineExporter.Export(
            room,
            conversionOptions.Units,
            pendingConversion.SectionBoxInfo,
            pendingConversion.InternalId);

        var externalProperties = GetExternalProperties(room, pendingConversion.Version);
        var domainSpace = new DomainSpace
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = GetSpatialElementDisplayName(room),
            Number = room.Number ?? string.Empty,
            BoundaryRings = new[] { boundary },
            Properties = room.GetAllParameters(logger),
            ExternalProperties = externalProperties,
            Unit = conversionOptions.Units.TargetUnit,
            ParentModel = conversionOptions.OwningModelReference,
        };

        return domainSpace;
    }

    /// <summary>
    /// Converts a Revit spatial element into a Zalsavex 2.0 domain space, deriving an extruded profile
    /// from the element boundaries and Revit height values.
    /// </summary>
    private DomainSpace ConvertZalsavex2(SpatialElement spatialElement, RevitSpatialElementConversion pendingConversion)
    {
        var conversionOptions = pendingConversion.ConversionOptions;

        // StoreFreeBoundaryFaces is false whenever no boundary options were configured.
        var boundaryOptions = ((Element)spatialElement).Document.CreateBoundaryOptions(
            spatialElement.SpatialElementType,
            conversionOptions.RoomBoundaryOptions?.StoreFreeBoundaryFaces == true);

        // When no resolver is configured, a default one is created for each conversion.
        var resolver = conversionOptions.RoomBoundingElementResolver ?? new RevitSpatialBoundingElementResolver();

        var scale = conversionOptions.Units.ToAlmetiaScale;
        var spatialBoundaryExport = RevitSpatialBoundaryExporter.Export(
            spatialElement,
            boundaryOptions,
            scale,
            resolver,
            pendingConversion.SectionBoxInfo);

        // A spatial element with no closed boundary, such as one that is unplaced or not enclosed,
        // is rejected rather than emitted without rings.
        if (spatialBoundaryExport.Rings.Count == 0)
        {
            throw new EmptyGeometryException(pendingConversion.InternalId);
        }

        // Throws for a Room or Space that has no positive unbounded height, so a flat space is
        // never produced.
        var (height, baseOffset) = GetHeight(spatialElement, scale, pendingConversion.InternalId);

        var externalProperties = GetExternalProperties(spatialElement, pendingConversion.Version);

        var domainSpace = new DomainSpace
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = spatialElement.Name ?? string.Empty,
            Number = spatialElement.Number ?? string.Empty,
            LevelEntityId = pendingConversion.LevelEntityId,
            HeightMeters = height,
            BaseOffsetMeters = baseOffset,
            BoundaryRings = spatialBoundaryExport.Rings,
            Profile = spatialBoundaryExport.Loops,
            SegmentReferences = spatialBoundaryExport.SegmentReferences.Count > 0
                ? spatialBoundaryExport.SegmentReferences
                : null,
            Properties = spatialElement.GetAllParameters(logger),
            ExternalProperties = externalProperties,
            Unit = conversionOptions.Units.TargetUnit,
            ParentModel = conversionOptions.OwningModelReference,
        };

        return domainSpace;
    }

    /// <summary>
    /// Gets the scaled height and base offset of the spatial element.
    /// </summary>
    private static (double Height, double BaseOffset) GetHeight(
        SpatialElement spatialElement,
        double scale,
        string internalId)
    {
        // Areas have no unbounded height or base offset of their own, so their height is derived
        // from the levels and their offset is always 0.
        if (spatialElement is Area area)
        {
            return (GetAreaHeightMeters(area, scale), 0d);
        }

        var unboundedHeight = spatialElement is Room room
            ? room.UnboundedHeight
            : spatialElement is Space space
                ? space.UnboundedHeight
                : 0d;

        // This also catches any other SpatialElement subtype, which falls through to 0 above.
        if (unboundedHeight <= 0)
        {
            throw new EmptyGeometryException(internalId);
        }

        var baseOffset = spatialElement is Room r ? r.BaseOffset :
            spatialElement is Space s ? s.BaseOffset : 0d;
        // Height and offset are read in internal units and scaled together. For example, 10 ft and
        // 1 ft at a scale of 0.3048 give 3.048 and 0.3048.
        return (unboundedHeight * scale, baseOffset * scale);
    }

    /// <summary>
    /// Computes an Area's height: from its level elevation up to the next level above it, falling
    /// back to a standard height when it is not contained by a following level.
    /// </summary>
    private static double GetAreaHeightMeters(Area area, double scale)
    {
        // An Area with no level falls back to the fixed default height.
        var areaLevel = area.Level;
        if (areaLevel is null)
        {
            return DefaultAreaHeightMeters;
        }

        var areaElevation = areaLevel.Elevation;
        double nextElevation = double.PositiveInfinity;

        // This scans every level in the document to find the lowest elevation strictly above the
        // area's level. For example, with levels at 0, 10 and 20 ft and an area on 0, the result
        // is 10 ft.
        foreach (Level candidateLevel in new FilteredElementCollector(area.Document).OfClass(typeof(Level)).Cast<Level>())
        {
            // The area's own level is skipped by id, and any level at nearly the same elevation is
            // skipped by the tolerance check below.
            if (candidateLevel.Id == areaLevel.Id)
            {
                continue;
            }

            if (candidateLevel.Elevation <= areaElevation + NextLevelToleranceFeet)
            {
                continue;
            }

            if (candidateLevel.Elevation < nextElevation)
            {
                nextElevation = candidateLevel.Elevation;
            }
        }

        // No level above the area means the area is on the top level, so the default height is
        // used.
        if (double.IsPositiveInfinity(nextElevation))
        {
            return DefaultAreaHeightMeters;
        }

        var height = (nextElevation - areaElevation) * scale;
        // A non-positive result falls back to the default, so callers always receive a positive
        // height.
        return height > 0 ? height : DefaultAreaHeightMeters;
    }

    private static string GetSpatialElementDisplayName(SpatialElement element)
    {
        // The element type is used as a prefix, so a Room named "Office" shows as "Room : Office".
        // A null name gives a trailing empty part.
        return $"{element.SpatialElementType} : {element.Name ?? string.Empty}";
    }
}
