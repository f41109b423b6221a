namespace Zalsavex.Plugin.Core.Domain.Data.Spatial;

/// <summary>
/// Ties segment SegmentIndex of boundary ring RingIndex of a room to the entity that bounds it; the
/// model is given when the bounding entity lives in another (linked) model.
/// </summary>
public class DomainRoomBoundarySegmentReference
{
    public uint RingIndex { get; set; }

    public uint SegmentIndex { get; set; }

    public Guid BoundingEntityId { get; set; }

    public Guid? BoundingModelAssetId { get; set; }

    public int? BoundingModelVersion { get; set; }
}
