/*
 * Converts Revit rooms, areas and spaces into domain spaces, taking one of two paths depending on
 * the Zalsavex 2 option. With the option off, only rooms are accepted and a single outline ring is
 * exported. With it on, full boundary rings, loops and segment references are exported along with
 * a level id, height and base offset. GetHeight picks the height source for each element kind, and
 * GetAreaHeightMeters finds the next Level above an area by scanning every Level in the document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converts rooms, areas and spaces; which of these is handled and how depends on the Zalsavex 2
/// option.
/// </summary>
internal class RevitSpatialElementConverter : MainThreadConverterBase<RevitSpatialElementConversion>
{
    /// <summary>
    /// Conventional height of an area when no upper Level is found above it.
    /// </summary>
    private const double DefaultAreaHeightMeters = 2.7d;

    /// <summary>
    /// Level elevation tolerance used only to treat the next Level as
    /// identical with the area's Level.
    /// </summary>
    private const double NextLevelToleranceFeet = 1e-6d;

    private readonly ILogger logger;

    public RevitSpatialElementConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitSpatialElementConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Zalsavex 2 exports Rooms, Areas and Spaces; otherwise only Rooms are
    /// handled here.
    /// </summary>
    /// <param name="pendingConversion">Pending spatial conversion.</param>
    /// <returns>True when the element belongs to this mode.</returns>
    protected override bool CanConvert(RevitSpatialElementConversion pendingConversion)
    {
        // An element that fails the base check or is not a SpatialElement is rejected in either
        // mode.
        if (base.CanConvert(pendingConversion) &&
            pendingConversion.Element is SpatialElement spatialElement)
        {
            // In Zalsavex 1 mode spaces are left to the space converter, so only rooms are accepted
            // here.
            return pendingConversion.ConversionOptions.IsZalsavex2
                ? spatialElement is Room or Area or Space
                : spatialElement is Room;
        }

        return false;
    }

    protected override IConversionResult ConvertCallback(RevitSpatialElementConversion pendingConversion)
    {
        // The Room cast below matches what CanConvert admits when Zalsavex 2 is off.
        var spatialElement = (SpatialElement)pendingConversion.Element;

        var converted = pendingConversion.ConversionOptions.IsZalsavex2
            ? ConvertZalsavex2(spatialElement, pendingConversion)
            : ConvertZalsavex1((Room)spatialElement, pendingConversion);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            spatialElement,
            new DomainObjects(converted),
            pendingConversion.ChangeType,
            null);
    }

    private DomainSpace ConvertZalsavex1(Room room, RevitSpatialElementConversion pendingConversion)
    {
        var options = pendingConversion.ConversionOptions;

        // The Zalsavex 1 path exports a single outline ring and no level, height or profile.
        var ring = RevitSpatialOutlineExporter.Export(room, options.Units, pendingConversion.SectionBoxInfo, pendingConversion.InternalId);

        var converted = new DomainSpace
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = GetSpatialElementDisplayName(room),
            Number = room.Number ?? string.Empty,
            BoundaryRings = new[] { ring },
            Properties = room.GetAllParameters(logger),
            ExternalProperties = GetExternalProperties(room, pendingConversion.Version),
            Unit = options.Units.TargetUnit,
            ParentModel = options.OwningModelReference,
        };

        return converted;
    }

    private DomainSpace ConvertZalsavex2(SpatialElement spatialElement, RevitSpatialElementConversion pendingConversion)
    {
        var options = pendingConversion.ConversionOptions;
        // Boundary options follow the element's spatial type. Free boundary faces are stored only
        // when the room boundary options ask for them, and the flag defaults to false when no
        // options are set.
        var boundaryOptions = spatialElement.Document.CreateBoundaryOptions(
            spatialElement.SpatialElementType,
            options.RoomBoundaryOptions?.StoreFreeBoundaryFaces ?? false);

        // Without a configured resolver, one built with three null arguments is used.
        var resolver = options.RoomBoundingElementResolver
            ?? new RevitSpatialBoundingElementResolver(null, null, null);
        var scale = options.Units.ToAlmetiaScale;

        var boundaryGeometry = RevitSpatialBoundaryExporter.Export(
            spatialElement,
            boundaryOptions,
            scale,
            resolver,
            pendingConversion.SectionBoxInfo);

        // An element that yields no rings fails as empty geometry before any height is read.
        if (boundaryGeometry.Rings.Count == 0)
        {
            throw new EmptyGeometryException(pendingConversion.InternalId);
        }

        // Height is computed only after the boundary succeeds. Rooms and spaces with no positive
        // height throw inside GetHeight.
        var (heightMeters, baseOffsetMeters) = GetHeight(spatialElement, scale, pendingConversion.InternalId);

        var converted = new DomainSpace
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = spatialElement.Name ?? string.Empty,
            Number = spatialElement.Number ?? string.Empty,
            LevelEntityId = pendingConversion.LevelEntityId,
            HeightMeters = heightMeters,
            BaseOffsetMeters = baseOffsetMeters,
            BoundaryRings = boundaryGeometry.Rings,
            Profile = boundaryGeometry.Loops,
            SegmentReferences = boundaryGeometry.SegmentReferences.Count > 0
                ? boundaryGeometry.SegmentReferences
                : null,
            Properties = spatialElement.GetAllParameters(logger),
            ExternalProperties = GetExternalProperties(spatialElement, pendingConversion.Version),
            Unit = options.Units.TargetUnit,
            ParentModel = options.OwningModelReference,
        };

        return converted;
    }

    private static (double HeightMeters, double BaseOffsetMeters) GetHeight(
        SpatialElement spatialElement,
        double scale,
        string internalId)
    {
        // Areas never throw here because they fall back to a default height. Rooms and spaces
        // throw when UnboundedHeight is zero or negative, and any other spatial kind throws.
        switch (spatialElement)
        {
            case Area area:
                // Areas always get a zero base offset.
                return (GetAreaHeightMeters(area, scale), 0d);
            case Room room:
                var roomHeightFeet = room.UnboundedHeight;

                if (roomHeightFeet <= 0d)
                {
                    throw new EmptyGeometryException(internalId);
                }

                // Both values are in feet and are scaled; for example a 10 ft height and a 0
                // offset at 0.3048 give (3.048, 0).
                return (roomHeightFeet * scale, room.BaseOffset * scale);
            case Space space:
                var spaceHeightFeet = space.UnboundedHeight;

                if (spaceHeightFeet <= 0d)
                {
                    throw new EmptyGeometryException(internalId);
                }

                return (spaceHeightFeet * scale, space.BaseOffset * scale);
            default:
                throw new EmptyGeometryException(internalId);
        }
    }

    /// <summary>
    /// Areas carry no height, so the extrusion height is taken as the distance
    /// up to the next Level, the ceiling surface of the area. When no upper
    /// Level exists, or it yields a non-positive height, a conventional default
    /// is used instead.
    /// </summary>
    private static double GetAreaHeightMeters(Area area, double scale)
    {
        // An area without a Level has no reference elevation to search from, so it uses the 2.7
        // default.
        if (area.Level is not { } areaLevel)
        {
            return DefaultAreaHeightMeters;
        }

        // Starting at positive infinity lets any higher Level lower this value. If none does, the
        // value stays infinite and signals that no Level was found.
        var nextLevelElevationFeet = double.PositiveInfinity;

        foreach (var element in new FilteredElementCollector(area.Document).OfClass(typeof(Level)))
        {
            // The area's own Level is skipped, as is any Level at or within the tolerance of its
            // elevation. Only Levels strictly above are kept.
            if (element.Id == areaLevel.Id ||
                element is not Level level ||
                level.Elevation <= areaLevel.Elevation + NextLevelToleranceFeet)
            {
                continue;
            }

            // Keeps the lowest of the higher Levels. Example: with the area's Level at 0 ft and
            // other Levels at 10 and 20 ft, the result is 10 ft.
            if (level.Elevation < nextLevelElevationFeet)
            {
                nextLevelElevationFeet = level.Elevation;
            }
        }

        if (double.IsPositiveInfinity(nextLevelElevationFeet))
        {
            return DefaultAreaHeightMeters;
        }

        // The gap in feet is scaled; for example 10 ft at 0.3048 gives 3.048.
        var heightMeters = (nextLevelElevationFeet - areaLevel.Elevation) * scale;

        // A gap that scales to zero or below falls back to the default rather than producing a
        // flat space.
        return heightMeters > 0d ? heightMeters : DefaultAreaHeightMeters;
    }

    private static string GetSpatialElementDisplayName(SpatialElement element)
    {
        // Pairs the spatial type's enum name with the element name, and a null name becomes empty.
        return $"{element.SpatialElementType} : {element.Name ?? string.Empty}";
    }
}
