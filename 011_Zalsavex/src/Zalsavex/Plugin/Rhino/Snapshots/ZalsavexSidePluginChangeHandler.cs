using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Rhino.Metadata;
using Zalsavex.Plugin.Rhino.Streaming;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Rhino.Snapshots
{
    /// <summary>
    /// Zeroes cached hashes so that objects and blocks changed on the server side compare as
    /// different on the next snapshot diff.
    /// </summary>
    internal static class ZalsavexSidePluginChangeHandler
    {
        /// <summary>
        /// Invalidates the cached content hash for Rhino objects affected by Plugin-side Zalsavex changes.
        /// </summary>
        /// <param name="streamingState">The plugin streaming state whose inbound snapshot will be invalidated.</param>
        /// <param name="flatSceneState">The flattened current scene state used to resolve containing block product IDs.</param>
        /// <param name="zalsavexSideChanges">The Plugin-side changes computed from the cached asset state and ZALSAVEX state.</param>
        internal static void InvalidateModifiedObjectHashes(
            RhinoStreamingState streamingState,
            IEnumerable<DomainObject> flatSceneState,
            ZalsavexSideChanges zalsavexSideChanges)
        {
            // With no changes of either kind there is nothing to invalidate, and building the
            // lookups below is skipped.
            if (zalsavexSideChanges.PluginChanges.Count == 0 && zalsavexSideChanges.MissingPluginChanges.Count == 0)
            {
                return;
            }

            // Snapshots with an empty AlmetiaId are left out, so an empty parent id can never resolve
            // to a block. For duplicate ids, the last snapshot wins.
            Dictionary<Guid, Snapshot> blocksByAlmetiaId = [];
            foreach (Snapshot blockSnapshot in streamingState.DocumentSnapshot.Assets.Values)
            {
                if (blockSnapshot.AlmetiaId != Guid.Empty)
                {
                    blocksByAlmetiaId[blockSnapshot.AlmetiaId] = blockSnapshot;
                }
            }

            // Only objects with a non-empty parent are recorded, so the ancestor walk stops at
            // top-level objects.
            Dictionary<Guid, Guid> parentByObjectId = [];
            foreach (DomainObject flatSceneObject in flatSceneState)
            {
                if (flatSceneObject.ObjectId != Guid.Empty
                    && flatSceneObject.ParentObjectId is not null
                    && flatSceneObject.ParentObjectId.Value != Guid.Empty)
                {
                    parentByObjectId[flatSceneObject.ObjectId] = flatSceneObject.ParentObjectId.Value;
                }
            }

            foreach (var change in zalsavexSideChanges.PluginChanges)
            {
                // Objects missing from the plug-in side have no Rhino counterpart, so only their
                // containing block is invalidated in the loop below.
                ZeroChangedObjectHash(streamingState, change);
                ZeroContainingBlock(blocksByAlmetiaId, parentByObjectId, change.ParentObjectId);
            }

            foreach (var change in zalsavexSideChanges.MissingPluginChanges)
            {
                ZeroContainingBlock(blocksByAlmetiaId, parentByObjectId, change.ParentObjectId);
            }
        }

        /// <summary>
        /// Zeroes cached hashes for the Rhino object or block referenced by a Zalsavex object change.
        /// </summary>
        /// <param name="streamingState">The plugin streaming state whose inbound snapshot will be invalidated.</param>
        /// <param name="change">The Zalsavex object whose Rhino counterpart changed.</param>
        private static void ZeroChangedObjectHash(RhinoStreamingState streamingState, DomainObject change)
        {
            Guid rhinoObjectId =
                change.ExternalProperties?.RhinoObjectBase?.RhinoObjectId
                ?? Guid.Empty;

            // A change with no Rhino object id has no cached entry to invalidate.
            if (rhinoObjectId == Guid.Empty)
            {
                return;
            }

            if (streamingState.DocumentSnapshot.Objects.TryGetValue(rhinoObjectId, out var objectSnapshot))
            {
                objectSnapshot.Hash = 0;
            }

            if (streamingState.DocumentSnapshot.Assets.TryGetValue(rhinoObjectId, out var assetSnapshot))
            {
                assetSnapshot.Hash = 0;
            }

            // The object may sit inside any block, so every block is scanned. A hit zeroes both
            // the child and its block, so the block is rehashed too.
            foreach (var blockSnapshot in streamingState.DocumentSnapshot.Assets.Values)
            {
                if (blockSnapshot.Objects.TryGetValue(rhinoObjectId, out var childSnapshot))
                {
                    childSnapshot.Hash = 0;
                    blockSnapshot.Hash = 0;
                }
            }
        }

        /// <summary>
        /// Zeroes the cached block hash containing a changed or missing-from-plugin object.
        /// </summary>
        /// <param name="blocksByAlmetiaId">Cached block snapshots keyed by their Zalsavex block ID.</param>
        /// <param name="parentByObjectId">Parent object IDs keyed by child object IDs for ancestor walking.</param>
        /// <param name="parentId">The ancestor object ID to resolve and mutate when it is a block.</param>
        private static void ZeroContainingBlock(
            Dictionary<Guid, Snapshot> blocksByAlmetiaId,
            Dictionary<Guid, Guid> parentByObjectId,
            Guid? parentId)
        {
            // Tracks ids already seen so that a cycle in the parent map ends the walk instead of
            // looping forever.
            HashSet<Guid> visited = [];

            // Walks upward from the given parent and zeroes only the nearest block ancestor. It
            // stops at a null or empty id, a repeated id, or an id that has no parent.
            while (parentId is not null && parentId.Value != Guid.Empty && visited.Add(parentId.Value))
            {
                if (blocksByAlmetiaId.TryGetValue(parentId.Value, out var blockSnapshot))
                {
                    blockSnapshot.Hash = 0;
                    return;
                }

                if (!parentByObjectId.TryGetValue(parentId.Value, out var nextParentId))
                {
                    return;
                }

                parentId = nextParentId;
            }
        }
    }
}
