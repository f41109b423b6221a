using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Domain.Data.Spatial;

/// <summary>
/// A room placed on a level, with its polygon boundary rings, its 2D curve loops and the references
/// from its boundary segments to the bounding entities.
/// </summary>
public class DomainRoom : DomainObject
{
    /// <summary>
    /// Guid.Empty here makes the converter return no entity for this room.
    /// </summary>
    public Guid LevelEntityId { get; set; }

    /// <summary>
    /// Ring 0 is the exterior; later rings are holes. Null or empty means the room is not
    /// published.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<DomainPoint3D>>? BoundaryRings { get; set; }

    public IReadOnlyList<IReadOnlyList<DomainCurveGeometry>>? BoundaryLoops { get; set; }

    public IReadOnlyList<DomainRoomBoundarySegmentReference>? SegmentReferences { get; set; }

    public string Number { get; set; } = string.Empty;
}
