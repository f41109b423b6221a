/*
 * Zeroes the stored hashes of snapshot entries affected by Zalsavex-side plugin changes.
 * InvalidateModifiedObjectHashes first builds two lookups: blocks keyed by their AlmetiaId, and
 * child-to-parent links from the flat scene. For each changed object it zeroes that object's own
 * snapshot hash, then walks up the parent chain and zeroes the nearest enclosing block. Missing
 * changes only zero their enclosing block. The DocumentSnapshot must already be populated for any
 * entry to be found.
 */
namespace Zalsavex.Plugin.Rhino.Snapshots;

using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.ExportTypes;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Rhino.Metadata;
using Zalsavex.Plugin.Rhino.Streaming;

/// <summary>
/// Shared Rhino import/export handling for Zalsavex-side rhinoobject changes from the almetia plugin.
/// </summary>
internal static class ZalsavexSidePluginChangeHandler
{
    internal static void InvalidateModifiedObjectHashes(
        RhinoStreamingState streamingState,
        IEnumerable<DomainObject> flatSceneState,
        ZalsavexSideChanges zalsavexSideChanges)
    {
        // Returning here when both lists are empty avoids building the lookups for nothing.
        if (zalsavexSideChanges.PluginChanges.Count == 0 && zalsavexSideChanges.MissingPluginChanges.Count == 0)
        {
            return;
        }

        // Blocks with an empty AlmetiaId are left out; if two blocks share an AlmetiaId, the later
        // one wins.
        var blocksByAlmetiaId = new Dictionary<Guid, Snapshot>();

        foreach (Snapshot block in streamingState.DocumentSnapshot.Assets.Values)
        {
            if (block.AlmetiaId != Guid.Empty)
            {
                blocksByAlmetiaId[block.AlmetiaId] = block;
            }
        }

        // Empty object ids and empty parents are skipped, so the upward walk ends at those
        // objects.
        var parentByObjectId = new Dictionary<Guid, Guid>();

        foreach (DomainObject sceneObject in flatSceneState)
        {
            if (sceneObject.ObjectId != Guid.Empty && sceneObject.ParentObjectId is Guid parentId && parentId != Guid.Empty)
            {
                parentByObjectId[sceneObject.ObjectId] = parentId;
            }
        }

        foreach (DomainObject change in zalsavexSideChanges.PluginChanges)
        {
            ZeroChangedObjectHash(streamingState, change);
            ZeroContainingBlock(blocksByAlmetiaId, parentByObjectId, change.ParentObjectId);
        }

        // These changes carry no Rhino object to zero, so only their enclosing block is touched.
        foreach (DomainObject change in zalsavexSideChanges.MissingPluginChanges)
        {
            ZeroContainingBlock(blocksByAlmetiaId, parentByObjectId, change.ParentObjectId);
        }
    }

    private static void ZeroChangedObjectHash(RhinoStreamingState streamingState, DomainObject change)
    {
        // A change with no Rhino object id matches nothing in the snapshot and is ignored.
        Guid rhinoObjectId = change.ExternalProperties?.RhinoObjectBase?.RhinoObjectId ?? Guid.Empty;

        if (rhinoObjectId == Guid.Empty)
        {
            return;
        }

        if (streamingState.DocumentSnapshot.Objects.TryGetValue(rhinoObjectId, out Snapshot asset))
        {
            asset.Hash = 0;
        }

        if (streamingState.DocumentSnapshot.Assets.TryGetValue(rhinoObjectId, out Snapshot block))
        {
            block.Hash = 0;
        }

        // Every block is scanned because a nested object is keyed only inside its block's Objects.
        // A match zeroes both the object and that block.
        foreach (Snapshot parentBlock in streamingState.DocumentSnapshot.Assets.Values)
        {
            if (parentBlock.Objects.TryGetValue(rhinoObjectId, out Snapshot blockObject))
            {
                blockObject.Hash = 0;
                parentBlock.Hash = 0;
            }
        }
    }

    private static void ZeroContainingBlock(
        Dictionary<Guid, Snapshot> blocksByAlmetiaId,
        Dictionary<Guid, Guid> parentByObjectId,
        Guid? parentId)
    {
        // The visited set stops the walk if parent links form a cycle.
        var visited = new HashSet<Guid>();

        while (parentId.HasValue)
        {
            Guid current = parentId.Value;

            if (current == Guid.Empty || !visited.Add(current))
            {
                break;
            }

            // Example: parent P is not a block, but P's recorded parent B is. The first pass
            // misses, moves to B, zeroes B.Hash and stops.
            if (blocksByAlmetiaId.TryGetValue(current, out Snapshot block))
            {
                block.Hash = 0;
                return;
            }

            if (!parentByObjectId.TryGetValue(current, out Guid nextParentId))
            {
                break;
            }

            parentId = nextParentId;
        }
    }
}
