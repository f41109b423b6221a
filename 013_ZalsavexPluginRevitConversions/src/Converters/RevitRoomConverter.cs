using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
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
using Zalsavex.Plugin.Revit.Options;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

/// <summary>
/// Converts Revit rooms into Zalsavex domain objects.
/// </summary>
/// <param name="mainThreadDispatcher">The dispatcher used for main-thread access.</param>
/// <param name="logger">The logger used for diagnostics.</param>
internal class RevitRoomConverter(
    IMainThreadDispatcher mainThreadDispatcher,
    ILogger<RevitRoomConverter> logger) : MainThreadConverterBase<RevitRoomConversion>(mainThreadDispatcher, logger)
{
    /// <summary>
    /// Kept as a field because the base class needs the logger too, and the converter passes it to
    /// GetAllParameters.
    /// </summary>
    private readonly ILogger logger = logger;

    /// <inheritdoc />
    protected override bool CanConvert(RevitRoomConversion pendingConversion)
    {
        return base.CanConvert(pendingConversion) && pendingConversion.Element is Room;
    }

    /// <inheritdoc />
    protected override IConversionResult ConvertCallback(RevitRoomConversion pendingConversion)
    {
        var room = (Room)pendingConversion.Element;
        // IsZalsavex2 picks the boundary model: ZALSAVEX 2 gets rings, loops and references, ZALSAVEX 1 a
        // single outline ring.
        var domainRoom = pendingConversion.ConversionOptions.IsZalsavex2
            ? ConvertZalsavex2(room, pendingConversion)
            : ConvertZalsavex1(room, pendingConversion);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            room,
            new DomainObjects(domainRoom),
            pendingConversion.ChangeType,
            parametrizedElementIds: null,
            isValid: true);
    }

    /// <summary>
    /// Converts a room to the ZALSAVEX 1 lightweight polyline domain object.
    /// </summary>
    /// <param name="room">The source room.</param>
    /// <param name="pendingConversion">The staged conversion metadata.</param>
    /// <returns>The converted room.</returns>
    private DomainRoom ConvertZalsavex1(Room room, RevitRoomConversion pendingConversion)
    {
        var conversionOptions = pendingConversion.ConversionOptions;
        // ZALSAVEX 1 takes one outline with no emptiness check, so a room with no boundary still
        // converts.
        var points = RevitSpatialOutlineExporter.Export(
            room,
            conversionOptions.Units,
            pendingConversion.SectionBoxInfo,
            pendingConversion.InternalId);

        var domainRoom = new DomainRoom
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = GetSpatialElementDisplayName(room),
            Number = room.Number ?? string.Empty,
            BoundaryRings = [points]
        };

        domainRoom.Properties = room.GetAllParameters(logger);
        domainRoom.ExternalProperties = GetExternalProperties(room, pendingConversion.Version);
        domainRoom.Unit = conversionOptions.Units.TargetUnit;
        domainRoom.ParentModel = conversionOptions.OwningModelReference;

        return domainRoom;
    }

    /// <summary>
    /// Converts a room to the ZALSAVEX 2 BREP boundary domain object.
    /// </summary>
    /// <param name="room">The source room.</param>
    /// <param name="pendingConversion">The staged conversion metadata.</param>
    /// <returns>The converted room.</returns>
    private DomainRoom ConvertZalsavex2(Room room, RevitRoomConversion pendingConversion)
    {
        var conversionOptions = pendingConversion.ConversionOptions;
        var boundaryOptions = CreateBoundaryOptions(conversionOptions.RoomBoundaryOptions);
        var resolver = conversionOptions.RoomBoundingElementResolver
            ?? new RevitRoomBoundingElementResolver();

        var scale = conversionOptions.Units.ToAlmetiaScale;
        var boundary = RevitRoomBoundaryExporter.Export(
            room,
            boundaryOptions,
            scale,
            resolver,
            pendingConversion.SectionBoxInfo);

        // ZALSAVEX 2 rejects a room with no usable ring instead of emitting an empty boundary.
        if (boundary.Rings.Count == 0)
        {
            throw new EmptyGeometryException(pendingConversion.InternalId);
        }

        var domainRoom = new DomainRoom
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = pendingConversion.ZalsavexParentId,
            Name = room.Name ?? string.Empty,
            Number = room.Number ?? string.Empty,
            LevelEntityId = pendingConversion.LevelEntityId,
            BoundaryRings = boundary.Rings,
            BoundaryLoops = boundary.Loops,
            SegmentReferences = boundary.SegmentReferences.Count == 0
                ? null
                : boundary.SegmentReferences,
            Properties = FilterRoomProperties(room.GetAllParameters(logger)),
            ExternalProperties = GetExternalProperties(room, pendingConversion.Version),
            Unit = conversionOptions.Units.TargetUnit,
            ParentModel = conversionOptions.OwningModelReference
        };

        return domainRoom;
    }

    /// <summary>
    /// Creates Revit spatial boundary options from the exporter options model.
    /// </summary>
    /// <param name="roomBoundaryOptions">The room boundary options.</param>
    /// <returns>The configured Revit options.</returns>
    private static SpatialElementBoundaryOptions CreateBoundaryOptions(RoomBoundaryOptions? roomBoundaryOptions)
    {
        var options = new SpatialElementBoundaryOptions
        {
            StoreFreeBoundaryFaces = roomBoundaryOptions?.StoreFreeBoundaryFaces ?? false
        };

        // An unknown or empty location string is ignored and Revit's default stays, with no error;
        // matching is case-insensitive.
        if (roomBoundaryOptions is not null
            && Enum.TryParse(roomBoundaryOptions.SpatialElementBoundaryLocation, ignoreCase: true, out SpatialElementBoundaryLocation location))
        {
            options.SpatialElementBoundaryLocation = location;
        }

        return options;
    }

    /// <summary>
    /// Removes semantic room properties that are redundant with first-class room fields.
    /// </summary>
    /// <param name="properties">The exported room properties.</param>
    /// <returns>The filtered properties.</returns>
    private static Dictionary<string, string> FilterRoomProperties(Dictionary<string, string> properties)
    {
        // A copy is filtered so the dictionary returned by GetAllParameters is left unchanged.
        var filteredProperties = new Dictionary<string, string>(properties);
        filteredProperties.Remove("Name");
        filteredProperties.Remove("Number");
        return filteredProperties;
    }

    /// <summary>
    /// Gets the display name used for a room.
    /// </summary>
    /// <param name="element">The spatial element.</param>
    /// <returns>The composite display name.</returns>
    private static string GetSpatialElementDisplayName(SpatialElement element)
    {
        return $"{element.SpatialElementType} : {element.Name ?? string.Empty}";
    }
}
