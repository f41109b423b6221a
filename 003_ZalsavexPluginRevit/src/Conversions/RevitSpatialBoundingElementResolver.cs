/*
 * Maps a Revit element id to the Zalsavex id already assigned to it. It looks in host-document ids
 * when the link instance id is -1, and otherwise in ids keyed by link instance and element. For
 * linked elements it also reports the link's model asset id and version when known. Each
 * dictionary given as null is replaced by an empty one, so lookups on it simply miss.
 */
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Conversions;


public sealed class RevitSpatialBoundingElementResolver
{
    private readonly IReadOnlyDictionary<long, Guid> hostElementZalsavexIds;
    private readonly IReadOnlyDictionary<(long LinkInstanceId, long HostElementId), Guid> linkedElementZalsavexIds;

    /// <summary>
    /// Keyed by link instance id; holds the model asset id and version reported for that link's
    /// elements.
    /// </summary>
    private readonly IReadOnlyDictionary<long, (Guid ModelAssetId, int Version)> linkModelRefs;

    public RevitSpatialBoundingElementResolver(
        IReadOnlyDictionary<long, Guid>? hostElementZalsavexIds = null,
        IReadOnlyDictionary<(long LinkInstanceId, long HostElementId), Guid>? linkedElementZalsavexIds = null,
        IReadOnlyDictionary<long, (Guid ModelAssetId, int Version)>? linkModelRefs = null)
    {
        this.hostElementZalsavexIds = hostElementZalsavexIds ?? new Dictionary<long, Guid>();
        this.linkedElementZalsavexIds = linkedElementZalsavexIds ?? new Dictionary<(long, long), Guid>();
        this.linkModelRefs = linkModelRefs ?? new Dictionary<long, (Guid, int)>();
    }

    public bool TryResolve(long elementId, long linkInstanceId, out Guid boundingEntityId, out Guid? boundingModelAssetId, out int? boundingModelVersion)
    {
        // Outputs are reset first, so a miss returns false with an empty id and null model values.
        boundingEntityId = Guid.Empty;
        boundingModelAssetId = null;
        boundingModelVersion = null;

        if (linkInstanceId != -1L
            && linkedElementZalsavexIds.TryGetValue((linkInstanceId, elementId), out var linkedId))
        {
            boundingEntityId = linkedId;
            // A linked hit still returns true when the link has no model entry; the model id and
            // version then stay null.
            if (linkModelRefs.TryGetValue(linkInstanceId, out var modelRef))
            {
                boundingModelAssetId = modelRef.ModelAssetId;
                boundingModelVersion = modelRef.Version;
            }

            return true;
        }

        // Only elements in the host document match here; a linked lookup that misses reports no
        // match.
        if (linkInstanceId == -1L
            && hostElementZalsavexIds.TryGetValue(elementId, out var hostId))
        {
            boundingEntityId = hostId;
            return true;
        }

        return false;
    }
}
