/*
 * Describes a rectangular opening in a straight wall as a DomainHostedOpening. The description
 * covers width, height, wall thickness, offset from the wall midpoint, height above the wall base,
 * plan face normal and sill height. Every length is multiplied by scale, while the normal stays
 * unitless. CanExport is the gate. Export returns null when the gate fails, when the wall has no
 * horizontal length, or when the cut has zero size, and only the zero-size case logs a warning.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extensions;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

internal static class RevitWallOpeningExporter
{
    private const double Tolerance = 1E-09;

    /// <summary>
    /// The opening must be hosted by this wall and have a rectangular boundary given as exactly two
    /// corners. The wall's location must be a straight line.
    /// </summary>
    public static bool CanExport(Opening opening, Wall wall)
        => opening.Host?.Id == wall.Id
        && opening.IsRectBoundary
        && opening.BoundaryRect is { Count: 2 }
        && wall.Location is LocationCurve { Curve: Line };

    public static DomainHostedOpening? Export(Opening opening, Wall wall, double scale, ILogger logger)
    {
        if (!CanExport(opening, wall))
        {
            return null;
        }

        var centerline = (Line)((LocationCurve)wall.Location).Curve;
        var start = centerline.GetEndPoint(0);
        var end = centerline.GetEndPoint(1);
        // Z is dropped so that only the plan direction of the wall counts.
        var alongWall = new XYZ(end.X - start.X, end.Y - start.Y, 0);
        if (alongWall.GetLength() <= Tolerance)
        {
            return null;
        }

        var alongWallNormal = alongWall.Normalize();
        // This is the wall direction rotated 90° counterclockwise in plan. For a wall running
        // along +X the normal is (0, 1, 0).
        var faceNormal = new XYZ(-alongWallNormal.Y, alongWallNormal.X, 0);
        var wallCenter = new XYZ((start.X + end.X) / 2, (start.Y + end.Y) / 2, 0);
        var cut = opening.BoundaryRect;
        var first = cut[0];
        var second = cut[1];
        // Width is the diagonal projected onto the wall direction, and height is the Z difference.
        // For corners (0, 0, 1) and (3, 0.5, 8) on a wall along X, this gives width 3 and height
        // 7.
        var width = Math.Abs((second - first).DotProduct(alongWallNormal));
        var height = Math.Abs(second.Z - first.Z);
        if (width <= Tolerance || height <= Tolerance || wall.Width <= Tolerance)
        {
            logger.LogWarning(
                "Opening {ElementId} has no cut size. Width {Width}, height {Height}, wall width {WallWidth}. No opening is published.",
                opening.Id.ToLong(), width, height, wall.Width);
            return null;
        }

        var openingCenter = (first + second) / 2;
        var openingHorizontalVector = openingCenter - wallCenter;
        var openingToWallVector = alongWallNormal.Negate();
        // HostU is the signed plan offset of the opening center from the wall midpoint, measured
        // along the reversed wall direction. For a wall from (0, 0) to (10, 0), an opening
        // centered at x = 7 gives 2 · (−1) = −2.
        var hostU = new XYZ(openingHorizontalVector.X, openingHorizontalVector.Y, 0).DotProduct(openingToWallVector);
        var baseElevation = GetBaseLevelElevation(wall);
        // HostV subtracts the base level elevation plus the base offset. Sill height on the next
        // line subtracts the level elevation only.
        var hostV = openingCenter.Z - (baseElevation + GetBaseOffset(wall));
        var sillHeight = Math.Min(first.Z, second.Z) - baseElevation;

        return new DomainHostedOpening
        {
            Name = opening.GetZalsavexDisplayName(),
            WidthMeters = width * scale,
            HeightMeters = height * scale,
            WallThicknessMeters = wall.Width * scale,
            HostU = hostU * scale,
            HostV = hostV * scale,
            FaceNormalX = faceNormal.X,
            FaceNormalY = faceNormal.Y,
            SillHeightMeters = sillHeight * scale
        };
    }

    private static double GetBaseLevelElevation(Wall wall)
    {
        var levelId = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId() ?? ElementId.InvalidElementId;
        // When the base constraint is missing or does not resolve to a Level, the elevation is 0.
        return wall.Document.GetElement(levelId) is Level level ? level.ProjectElevation : 0;
    }

    private static double GetBaseOffset(Wall wall)
    {
        var parameter = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
        // A missing parameter, or one that is not stored as a double, counts as zero offset.
        return parameter is null || parameter.StorageType != StorageType.Double ? 0 : parameter.AsDouble();
    }
}
