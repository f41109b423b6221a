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

/// <summary>
/// Converter for Revit <see cref="Wall"/> instances to Zalsavex <see cref="DomainParametricWall"/>.
/// </summary>
internal class RevitParametricWallConverter : MainThreadConverterBase<RevitParametricWallConversion>
{
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitParametricWallConverter"/> class.
    /// </summary>
    /// <param name="mainThreadDispatcher">
    /// The dispatcher responsible future conversions call on the main ui thread.
    /// </param>
    /// <param name="logger">
    /// The logger, specifically typed to this class.
    /// </param>
    public RevitParametricWallConverter(
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitParametricWallConverter> logger)
        : base(mainThreadDispatcher, logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Converts a Revit wall with a straight centerline into a Zalsavex parametric wall.
    /// </summary>
    /// <param name="pendingConversion">
    /// The elements representing the pending conversion request.
    /// </param>
    /// <returns>
    /// A conversion result containing the converted <see cref="DomainParametricWall"/>.
    /// </returns>
    protected override IConversionResult ConvertCallback(RevitParametricWallConversion pendingConversion)
    {
        Wall revitWall = (Wall)pendingConversion.Element;
        Revit3DConversionOptions conversionOptions = pendingConversion.ConversionOptions;
        // Every Revit length read below is in internal units and is multiplied by this one factor,
        // so all wall values share the same target unit.
        double scale = conversionOptions.Units.ToAlmetiaScale;

        // Emit the centerline as a single straight segment.
        if (revitWall.Location is not LocationCurve locationCurve ||
            locationCurve.Curve?.TryToDomainCurve(conversionOptions.Units, out DomainCurve? curve) != true ||
            curve?.Segments?.Count != 1)
        {
            // Arcs, splines and walls without a location curve are rejected here, because the
            // parametric wall stores exactly one straight centerline segment.
            throw new EmptyGeometryException(revitWall.Id.ToString());
        }

        // Safe to index because the guard above proved there is exactly one segment.
        DomainCurveGeometry centerline = curve.Segments[0];

        double baseLevelElevation = pendingConversion.BaseLevelElevationMeters;
        // A missing parameter reads as 0, so an unset base offset puts the wall base on its level.
        double baseOffset = GetDoubleParameter(revitWall, BuiltInParameter.WALL_BASE_OFFSET) * scale;
        // With a top level the height is taken as an offset from that level; with Guid.Empty
        // (unconnected) the wall's own height parameter is used instead. For example, a 10 ft
        // unconnected height at a scale of 0.3048 gives TopOffsetMeters 3.048.
        double topOffset = pendingConversion.TopLevelEntityId != Guid.Empty
            ? GetDoubleParameter(revitWall, BuiltInParameter.WALL_TOP_OFFSET) * scale
            : GetDoubleParameter(revitWall, BuiltInParameter.WALL_USER_HEIGHT_PARAM) * scale;

        // BaseElevationMeters is the level elevation plus the offset, for example 3.0 + 0.5 = 3.5;
        // the two parts are also stored separately so consumers can rebuild either one.
        var wall = new DomainParametricWall
        {
            ObjectId = pendingConversion.ZalsavexId,
            ParentObjectId = conversionOptions.DocumentAssetId,
            Properties = revitWall.GetAllParameters(logger),
            Unit = conversionOptions.Units.TargetUnit,
            ExternalProperties = GetExternalProperties(revitWall, pendingConversion.Version),
            Name = revitWall.GetZalsavexDisplayName(),
            Centerline = centerline,
            WidthMeters = revitWall.Width * scale,
            BaseLevelEntityId = pendingConversion.BaseLevelEntityId,
            BaseLevelElevationMeters = baseLevelElevation,
            BaseElevationMeters = baseLevelElevation + baseOffset,
            BaseOffsetMeters = baseOffset,
            TopLevelEntityId = pendingConversion.TopLevelEntityId,
            TopLevelElevationMeters = pendingConversion.TopLevelElevationMeters,
            TopOffsetMeters = topOffset,
            ReferenceAssetId = pendingConversion.WallTypeEntityId,
        };

        conversionOptions.AssignParentModel(wall);

        return new RevitElementConversionResult(
            pendingConversion.OrderNumber,
            revitWall,
            new DomainObjects(wall),
            pendingConversion.ChangeType,
            null);
    }

    /// <summary>
    /// Returns 0 rather than throwing when the wall lacks the parameter, so optional height values
    /// never stop a conversion.
    /// </summary>
    private static double GetDoubleParameter(Wall wall, BuiltInParameter parameter)
    {
        return wall.get_Parameter(parameter)?.AsDouble() ?? 0d;
    }
}
