using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Domain.Data.Reference;

/// <summary>
/// Reference planes built from an object's own frame and extents (the Revit exporters): a line-based object
/// (<see cref="LineBasedReferenceIds"/>), an oriented box and a stairs run. Face normals point out of the object; ids
/// count from <c>idOffset</c> and names follow <c>namePrefix</c>.
/// </summary>
public static partial class ReferenceGeometryFactory
{
    private static readonly string[] StairsRunNames = ["start", "end", "left", "right", "bottom", "top", "center"];

    /// <summary>
    /// The planes of a line-based object (wall, pipe, duct...) around its mid point: the start and end cross sections
    /// along <paramref name="direction"/>, the left and right faces along <paramref name="side"/>, the bottom and top
    /// along <paramref name="up"/>, and the vertical and horizontal centre planes. Extents are measured from the mid
    /// point. Null when the extents are empty.
    /// </summary>
    public static DomainReferenceGeometry? CreateLineBased(
        DomainPoint3D midPoint,
        DomainPoint3D direction,
        DomainPoint3D normal,
        DomainPoint3D side,
        DomainPoint3D up,
        double minLineLengthUnits,
        double maxLineLengthUnits,
        double minNormalLength,
        double maxNormalLength,
        double minVerticalLength,
        double maxVerticalLength,
        bool includeCrossSectionPlanes = true,
        bool includeCenterPlanes = true,
        uint idOffset = 0,
        string? namePrefix = null)
    {
        if (maxLineLengthUnits < minLineLengthUnits || maxNormalLength < minNormalLength || maxVerticalLength < minVerticalLength)
        {
            return null;
        }

        var entries = new List<DomainReferenceGeometryEntry>();
        void Add(uint id, string name, DomainPoint3D origin, DomainPoint3D planeNormal) =>
            entries.Add(Entry(idOffset + id, namePrefix + name, origin, planeNormal));

        if (includeCrossSectionPlanes)
        {
            Add(LineBasedReferenceIds.Start, LineBasedReferenceIds.StartName, Offset(midPoint, direction, minLineLengthUnits), Scale(direction, -1));
            Add(LineBasedReferenceIds.End, LineBasedReferenceIds.EndName, Offset(midPoint, direction, maxLineLengthUnits), direction);
        }

        if (includeCenterPlanes)
        {
            Add(LineBasedReferenceIds.CenterVertical, LineBasedReferenceIds.CenterVerticalName,
                Offset(midPoint, side, (minNormalLength + maxNormalLength) / 2), side);
            Add(LineBasedReferenceIds.CenterHorizontal, LineBasedReferenceIds.CenterHorizontalName,
                Offset(midPoint, up, (minVerticalLength + maxVerticalLength) / 2), up);
        }

        Add(LineBasedReferenceIds.LeftFace, LineBasedReferenceIds.LeftFaceName, Offset(midPoint, side, minNormalLength), Scale(side, -1));
        Add(LineBasedReferenceIds.RightFace, LineBasedReferenceIds.RightFaceName, Offset(midPoint, side, maxNormalLength), side);
        Add(LineBasedReferenceIds.Top, LineBasedReferenceIds.TopName, Offset(midPoint, up, maxVerticalLength), up);
        Add(LineBasedReferenceIds.Bottom, LineBasedReferenceIds.BottomName, Offset(midPoint, up, minVerticalLength), Scale(up, -1));

        return new DomainReferenceGeometry { Entries = entries.OrderBy(entry => entry.Id).ToList() };
    }

    /// <summary>
    /// The planes of a box in the frame <paramref name="center"/>, <paramref name="axisX"/>, <paramref name="axisY"/>,
    /// <paramref name="axisZ"/> with extents along each axis from the centre, numbered as the aligned box's.
    /// </summary>
    public static IEnumerable<DomainReferenceGeometryEntry> CreateOrientedBox(
        DomainPoint3D center,
        DomainPoint3D axisX,
        DomainPoint3D axisY,
        DomainPoint3D axisZ,
        double minX,
        double maxX,
        double minY,
        double maxY,
        double minZ,
        double maxZ,
        uint idOffset = 0,
        string? namePrefix = null)
    {
        if (maxX < minX || maxY < minY || maxZ < minZ)
        {
            yield break;
        }

        DomainPoint3D At(double x, double y, double z) => Offset(Offset(Offset(center, axisX, x), axisY, y), axisZ, z);
        double midX = (minX + maxX) / 2, midY = (minY + maxY) / 2, midZ = (minZ + maxZ) / 2;
        var planes = new (string Name, DomainPoint3D Origin, DomainPoint3D Normal)[]
        {
            ("box_min_x", At(minX, midY, midZ), Scale(axisX, -1)),
            ("box_max_x", At(maxX, midY, midZ), axisX),
            ("box_min_y", At(midX, minY, midZ), Scale(axisY, -1)),
            ("box_max_y", At(midX, maxY, midZ), axisY),
            ("box_min_z", At(midX, midY, minZ), Scale(axisZ, -1)),
            ("box_max_z", At(midX, midY, maxZ), axisZ),
            ("box_center_x", At(midX, midY, midZ), axisX),
            ("box_center_y", At(midX, midY, midZ), axisY),
            ("box_center_z", At(midX, midY, midZ), axisZ),
        };

        for (var i = 0; i < planes.Length; i++)
        {
            yield return Entry(idOffset + (uint)i + 1, namePrefix + planes[i].Name, planes[i].Origin, planes[i].Normal);
        }
    }

    /// <summary>The planes of a straight stairs run, as the exporter measured them (ids 1 to 7 from <paramref name="idOffset"/>).</summary>
    public static IEnumerable<DomainReferenceGeometryEntry> CreateStairsRun(
        DomainPlane start,
        DomainPlane end,
        DomainPlane left,
        DomainPlane right,
        DomainPlane bottom,
        DomainPlane top,
        DomainPlane center,
        uint idOffset = 0,
        string? namePrefix = null)
    {
        var planes = new[] { start, end, left, right, bottom, top, center };
        for (var i = 0; i < planes.Length; i++)
        {
            yield return Entry(idOffset + (uint)i + 1, namePrefix + StairsRunNames[i], planes[i].Origin, planes[i].Normal);
        }
    }

    /// <summary>Only the start and end planes of a run that is not straight (winder, free-form): ids 1 and 2.</summary>
    public static IEnumerable<DomainReferenceGeometryEntry> CreateStairsRunAttachOnly(DomainPlane start, DomainPlane end, uint idOffset = 0, string? namePrefix = null)
    {
        yield return Entry(idOffset + 1, namePrefix + StairsRunNames[0], start.Origin, start.Normal);
        yield return Entry(idOffset + 2, namePrefix + StairsRunNames[1], end.Origin, end.Normal);
    }

    private static DomainReferenceGeometryEntry Entry(uint id, string name, DomainPoint3D origin, DomainPoint3D normal) => new()
    {
        Id = id,
        Name = name,
        Plane = new DomainPlane { Origin = origin, Normal = normal },
    };

    private static DomainPoint3D Offset(DomainPoint3D point, DomainPoint3D axis, double length) =>
        new(point.X + axis.X * length, point.Y + axis.Y * length, point.Z + axis.Z * length);

    private static DomainPoint3D Scale(DomainPoint3D vector, double factor) => new(vector.X * factor, vector.Y * factor, vector.Z * factor);
}
