/*
 * Turns a Revit wall whose location curve converts to exactly one segment into a parametric wall.
 * The wall is described by centerline, width, base and top levels, and offsets. ConvertCallback
 * validates the curve first, then reads offset or height parameters from the wall and scales them
 * with the same factor as the width. Level ids and elevations are taken as already resolved on the
 * pending conversion. GetDoubleParameter supplies 0 for any parameter the wall lacks.
 */
using System;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;

internal class RevitParametricWallConverter : MainThreadConverterBase<RevitParametricWallConversion>
{
    private readonly ILogger logger;

    public RevitParametricWallConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitParametricWallConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    protected override IConversionResult ConvertCallback(RevitParametricWallConversion pendingConversion)
    {
        var wall = (Wall)pendingConversion.Element;
        var options = pendingConversion.ConversionOptions;
        var toAlmetiaScale = options.Units.ToAlmetiaScale;

        // Three cases are reported as empty geometry: a wall with no location curve, a curve that
        // TryToDomainCurve rejects, and a domain curve whose segment count is not exactly 1. The
        // null-conditionals make a null curve or segment list fail the count test as well.
        if (wall.Location is not LocationCurve { Curve: { } curve } ||
            !curve.TryToDomainCurve(options.Units, out var domainCurve) ||
            domainCurve?.Segments?.Count != 1)
        {
            throw new EmptyGeometryException(wall.Id.ToString());
        }

        // The guard above ensures exactly one segment exists, and that segment becomes the
        // centerline.
        var centerline = domainCurve.Segments[0];
        var baseLevelElevationMeters = pendingConversion.BaseLevelElevationMeters;
        // The base offset is read in Revit feet and scaled; a missing parameter yields 0, which
        // leaves the base at the level elevation.
        var baseOffsetMeters = GetDoubleParameter(wall, BuiltInParameter.WALL_BASE_OFFSET) * toAlmetiaScale;
        // With a top level, the top value is the offset from that level. Without one (Guid.Empty),
        // the wall's unconnected height is stored in TopOffsetMeters instead, so that field means
        // different things in the two cases.
        var topOffsetMeters = pendingConversion.TopLevelEntityId != Guid.Empty
            ? GetDoubleParameter(wall, BuiltInParameter.WALL_TOP_OFFSET) * toAlmetiaScale
            : GetDoubleParameter(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM) * toAlmetiaScale;

        var domainWall = new DomainParametricWall
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = options.DocumentAssetId,
            Properties = wall.GetAllParameters(logger),
            Unit = options.Units.TargetUnit,
            ExternalProperties = GetExternalProperties(wall, pendingConversion.Version, null),
            Name = wall.GetZalsavexDisplayName(),
            Centerline = centerline,
            WidthMeters = wall.Width * toAlmetiaScale,
            BaseLevelEntityId = pendingConversion.BaseLevelEntityId,
            BaseLevelElevationMeters = baseLevelElevationMeters,
            BaseElevationMeters = baseLevelElevationMeters + baseOffsetMeters,
            BaseOffsetMeters = baseOffsetMeters,
            TopLevelEntityId = pendingConversion.TopLevelEntityId,
            TopLevelElevationMeters = pendingConversion.TopLevelElevationMeters,
            TopOffsetMeters = topOffsetMeters,
            ReferenceAssetId = pendingConversion.WallTypeEntityId
        };

        options.AssignParentModel(domainWall);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            wall,
            new DomainObjects(domainWall),
            pendingConversion.ChangeType,
            null);
    }

    private static double GetDoubleParameter(Wall wall, BuiltInParameter parameter)
    {
        // A parameter the wall does not have, or whose lookup returns null, reads as 0 instead of
        // throwing.
        return wall.get_Parameter(parameter)?.AsDouble() ?? 0d;
    }
}
