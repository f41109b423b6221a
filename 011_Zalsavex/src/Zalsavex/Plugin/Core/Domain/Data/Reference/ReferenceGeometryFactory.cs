using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Domain.Data.Reference;

/// <summary>
/// Reference geometry of common shapes, with ids that stay the same across publishes.
/// </summary>
public static partial class ReferenceGeometryFactory
{
    private const int AlignedBoxPriority = 50;

    /// <summary>
    /// The planes of an axis-aligned box: ids 1 to 6 are its faces (min x, max x, min y, max y,
    /// min z, max z, normals pointing out), ids 7 to 9 its centre planes across x, y and z. The
    /// offset is added to every id and the prefix to every name, so several boxes can share one
    /// reference set.
    /// </summary>
    public static IEnumerable<DomainReferenceGeometryEntry> CreateAlignedBox(
        DomainPoint3D min,
        DomainPoint3D max,
        uint idOffset = 0,
        string namePrefix = "")
    {
        var center = new DomainPoint3D((min.X + max.X) / 2, (min.Y + max.Y) / 2, (min.Z + max.Z) / 2);
        var planes = new (string Name, DomainPoint3D Origin, DomainPoint3D Normal)[]
        {
            ("box_min_x", new DomainPoint3D(min.X, center.Y, center.Z), new DomainPoint3D(-1, 0, 0)),
            ("box_max_x", new DomainPoint3D(max.X, center.Y, center.Z), new DomainPoint3D(1, 0, 0)),
            ("box_min_y", new DomainPoint3D(center.X, min.Y, center.Z), new DomainPoint3D(0, -1, 0)),
            ("box_max_y", new DomainPoint3D(center.X, max.Y, center.Z), new DomainPoint3D(0, 1, 0)),
            ("box_min_z", new DomainPoint3D(center.X, center.Y, min.Z), new DomainPoint3D(0, 0, -1)),
            ("box_max_z", new DomainPoint3D(center.X, center.Y, max.Z), new DomainPoint3D(0, 0, 1)),
            ("box_center_x", center, new DomainPoint3D(1, 0, 0)),
            ("box_center_y", center, new DomainPoint3D(0, 1, 0)),
            ("box_center_z", center, new DomainPoint3D(0, 0, 1)),
        };

        for (var i = 0; i < planes.Length; i++)
        {
            yield return new DomainReferenceGeometryEntry
            {
                Id = idOffset + (uint)i + 1,
                Name = namePrefix + planes[i].Name,
                Priority = AlignedBoxPriority,
                Plane = new DomainPlane { Origin = planes[i].Origin, Normal = planes[i].Normal }
            };
        }
    }
}
