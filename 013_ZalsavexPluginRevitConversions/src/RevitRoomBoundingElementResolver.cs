using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Conversions;

/// <summary>
/// Resolves room boundary curves to Zalsavex entity identities.
/// </summary>
public sealed class RevitRoomBoundingElementResolver
{
    private readonly IReadOnlyDictionary<long, Guid> hostElementZalsavexIds;
    private readonly IReadOnlyDictionary<(long linkInstanceId, long elementId), Guid> linkedElementZalsavexIds;
    private readonly IReadOnlyDictionary<long, (Guid assetId, int version)> linkModelRefs;

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitRoomBoundingElementResolver"/> class.
    /// </summary>
    /// <param name="hostElementZalsavexIds">Zalsavex identities for host element ids.</param>
    /// <param name="linkedElementZalsavexIds">Zalsavex identities for linked element ids keyed by link instance and element id.</param>
    /// <param name="linkModelRefs">Model references for Revit link instances.</param>
    public RevitRoomBoundingElementResolver(
        IReadOnlyDictionary<long, Guid>? hostElementZalsavexIds = null,
        IReadOnlyDictionary<(long linkInstanceId, long elementId), Guid>? linkedElementZalsavexIds = null,
        IReadOnlyDictionary<long, (Guid assetId, int version)>? linkModelRefs = null)
    {
        // Null dictionaries become empty ones, so TryResolve never needs null checks and a
        // resolver built with no arguments resolves nothing.
        this.hostElementZalsavexIds = hostElementZalsavexIds ?? new Dictionary<long, Guid>();
        this.linkedElementZalsavexIds = linkedElementZalsavexIds ?? new Dictionary<(long, long), Guid>();
        this.linkModelRefs = linkModelRefs ?? new Dictionary<long, (Guid, int)>();
    }

    /// <summary>
    /// Resolves a boundary segment to a Zalsavex entity identity.
    /// </summary>
    /// <param name="elementId">The bounding element id from the boundary segment.</param>
    /// <param name="linkInstanceId">The link instance id, or -1 for host geometry.</param>
    /// <param name="boundingEntityId">The resolved Zalsavex bounding entity id.</param>
    /// <param name="boundingModelAssetId">The resolved model asset id.</param>
    /// <param name="boundingModelVersion">The resolved model version.</param>
    /// <returns>True when the element resolves to a Zalsavex identity.</returns>
    public bool TryResolve(long elementId, long linkInstanceId, out Guid boundingEntityId, out Guid? boundingModelAssetId, out int? boundingModelVersion)
    {
        boundingEntityId = Guid.Empty;
        boundingModelAssetId = null;
        boundingModelVersion = null;

        // Linked lookup comes first; a linked element id can also be a key in the host map, and it
        // must not be taken as a host element.
        if (linkInstanceId != -1L
            && linkedElementZalsavexIds.TryGetValue((linkInstanceId, elementId), out var linkedBoundingEntityId))
        {
            boundingEntityId = linkedBoundingEntityId;

            // A linked match still succeeds when the link has no model reference; the asset id and
            // version then stay null.
            if (linkModelRefs.TryGetValue(linkInstanceId, out var linkReference))
            {
                boundingModelAssetId = linkReference.assetId;
                boundingModelVersion = linkReference.version;
            }

            return true;
        }

        // Reached only for host geometry; an unmatched linked segment does not fall back to a
        // host id equal to its element id.
        if (linkInstanceId == -1L
            && hostElementZalsavexIds.TryGetValue(elementId, out var hostBoundingEntityId))
        {
            boundingEntityId = hostBoundingEntityId;
            return true;
        }

        // On failure the id stays Guid.Empty, which callers use to skip the segment reference.
        return false;
    }
}
