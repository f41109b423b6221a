/*
 * Builds a new Snapshot tree from a previous snapshot and freshly extracted objects and assets,
 * and diffs two snapshots. A snapshot holds top-level objects plus asset snapshots, and an asset
 * can hold its own child objects. ApplyChanges treats the extracted objects as the complete set,
 * so previous objects that are not extracted are removed, while ApplyPartialChanges applies only
 * what it receives plus explicit deletions. A hash of 0 counts as unknown and, like forceUpdate,
 * always counts as a change. IsModified records whether anything changed, and Compare then sorts
 * ids into created, modified and deleted maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Rhino.Extracting;

namespace Zalsavex.Plugin.Rhino.Metadata
{
    internal static class SnapshotManager
    {
        /// <summary>
        /// Full sync. Example: previous objects {A:5, B:7} with extracted {A:5, C:3} gives A
        /// unchanged, C added and B removed, with IsModified true. The hash argument becomes the
        /// result's own hash, which is used when an asset is rebuilt recursively.
        /// </summary>
        public static Snapshot ApplyChanges(Snapshot previous, IEnumerable<IExtractedObject> extractedObjects,
            Dictionary<Guid, IExtractedAsset> extractedAssets, bool forceUpdate, uint hash = 0,
            SnapshotModelUnitFingerprint modelUnits = null, bool compareModelUnits = false)
        {
            var result = new Snapshot(previous, hash);
            // Only top-level object ids are tracked here, so assets missing from extractedAssets
            // stay in the result.
            var remainingIds = new HashSet<Guid>();
            foreach (var extractedAsset in extractedAssets)
            {
                ApplyExtractedAsset(result, extractedAsset.Value, forceUpdate);
            }

            foreach (var extractedObject in extractedObjects)
            {
                remainingIds.Add(extractedObject.Id);
                ApplyExtractedObject(result, extractedObject, forceUpdate);
            }

            // Lazily evaluated against the previous snapshot's keys; any id no extracted object
            // reported is dropped from the result and marks it modified.
            var removedObjectIds = previous.Objects.Keys.Except(remainingIds);
            if (removedObjectIds.Any())
            {
                result.IsModified = true;
                foreach (var removedObjectId in removedObjectIds)
                {
                    result.Objects.Remove(removedObjectId);
                }
            }

            ApplyModelUnits(previous, result, modelUnits, compareModelUnits);
            return result;
        }

        /// <summary>
        /// forceUpdate is always false here. Objects not mentioned are kept unchanged, and only the
        /// ids in deletedIds are removed.
        /// </summary>
        public static Snapshot ApplyPartialChanges(Snapshot previous, IEnumerable<IExtractedObject> extractedObjects,
            Dictionary<Guid, IExtractedAsset> extractedAssets, IEnumerable<Guid> deletedIds,
            SnapshotModelUnitFingerprint modelUnits = null, bool compareModelUnits = false)
        {
            var result = new Snapshot(previous);
            foreach (var extractedAsset in extractedAssets)
            {
                ApplyExtractedAsset(result, extractedAsset.Value, false);
            }

            foreach (var extractedObject in extractedObjects)
            {
                ApplyExtractedObject(result, extractedObject, false);
            }

            // IsModified is set whenever deletedIds is non-empty, even if none of those ids were
            // present in the snapshot.
            if (deletedIds.Any())
            {
                result.IsModified = true;
                foreach (var deletedId in deletedIds)
                {
                    result.Objects.Remove(deletedId);
                }
            }

            ApplyModelUnits(previous, result, modelUnits, compareModelUnits);
            return result;
        }

        /// <summary>
        /// Assets are checked only for creation and modification, while objects are also checked
        /// for deletion. Assets and objects write to the same id-keyed Created and Modified maps.
        /// </summary>
        public static SnapshotDiff Compare(Snapshot previousSnapshot, Snapshot newSnapshot, bool forceUpdate)
        {
            var diff = new SnapshotDiff();
            foreach (var newSnapshotAssetItem in newSnapshot.Assets)
            {
                var assetId = newSnapshotAssetItem.Key;
                var newSnapshotAsset = newSnapshotAssetItem.Value;
                if (!previousSnapshot.Assets.TryGetValue(assetId, out var previousSnapshotAsset))
                {
                    diff.Created[assetId] = newSnapshotAsset;
                    continue;
                }

                // A zero on either side forces Modified. For example, previous 0 and new 0 still
                // report the asset as modified.
                if (forceUpdate || newSnapshotAsset.Hash == 0U || previousSnapshotAsset.Hash == 0U ||
                    newSnapshotAsset.Hash != previousSnapshotAsset.Hash)
                {
                    diff.Modified[assetId] = newSnapshotAsset;
                }
            }

            foreach (var newSnapshotObjectItem in newSnapshot.Objects)
            {
                var objectId = newSnapshotObjectItem.Key;
                var newSnapshotObject = newSnapshotObjectItem.Value;
                if (!previousSnapshot.Objects.TryGetValue(objectId, out var previousSnapshotObject))
                {
                    diff.Created[objectId] = newSnapshotObject;
                    continue;
                }

                if (forceUpdate || newSnapshotObject.Hash == 0U || previousSnapshotObject.Hash == 0U ||
                    newSnapshotObject.Hash != previousSnapshotObject.Hash)
                {
                    diff.Modified[objectId] = newSnapshotObject;
                }
            }

            // Deletions are detected only for top-level objects; assets missing from the new
            // snapshot never appear in Deleted.
            foreach (var previousSnapshotObjectItem in previousSnapshot.Objects)
            {
                var objectId = previousSnapshotObjectItem.Key;
                if (!newSnapshot.Objects.ContainsKey(objectId))
                {
                    diff.Deleted[objectId] = previousSnapshotObjectItem.Value;
                }
            }

            return diff;
        }

        /// <summary>
        /// Without comparison, the previous units are carried over unchanged. With comparison, any
        /// mismatch marks the snapshot modified, and so does a null previous value: previous null
        /// with live null makes ?.Equals yield null, which is not true.
        /// </summary>
        private static void ApplyModelUnits(Snapshot previous, Snapshot current,
            SnapshotModelUnitFingerprint liveUnits, bool compareModelUnits)
        {
            if (!compareModelUnits)
            {
                current.ModelUnits = previous.ModelUnits;
                return;
            }

            if (previous.ModelUnits?.Equals(liveUnits) != true)
            {
                current.IsModified = true;
            }

            current.ModelUnits = liveUnits;
        }

        /// <summary>
        /// Passed when rebuilding an asset's children, so the nested ApplyChanges sees no
        /// sub-assets.
        /// </summary>
        private static readonly Dictionary<Guid, IExtractedAsset> EmptyExtractedAssetDictionary = new();

        private static void ApplyExtractedAsset(Snapshot newSnapshot, IExtractedAsset extractedAsset, bool forceUpdate)
        {
            var hash = extractedAsset.Hash;
            // A new asset id gets a fresh asset snapshot, filled with one child snapshot per
            // extracted object when the asset exposes objects.
            if (!newSnapshot.Assets.TryGetValue(extractedAsset.Id, out var previousSnapshotAsset))
            {
                var newSnapshotAsset = new Snapshot { Id = extractedAsset.Id, Hash = hash };
                newSnapshot.Assets[extractedAsset.Id] = newSnapshotAsset;
                newSnapshot.IsModified = true;

                if (extractedAsset is IExtractedObjects { Objects: var extractedObjects })
                {
                    foreach (var extractedObject in extractedObjects)
                    {
                        newSnapshotAsset.Objects[extractedObject.Id] = new Snapshot
                        {
                            Id = extractedObject.Id,
                            Hash = extractedObject.Hash
                        };
                    }
                }

                return;
            }

            // For a changed asset that exposes objects, its children are resynced through
            // ApplyChanges with the asset's hash, so children no longer extracted are dropped. Any
            // other asset is rebuilt from its previous snapshot with the new hash.
            if (forceUpdate || hash == 0U || previousSnapshotAsset.Hash == 0U || hash != previousSnapshotAsset.Hash)
            {
                if (extractedAsset is IExtractedObjects { Objects: var extractedObjects })
                {
                    // compareModelUnits is false, so the rebuilt asset carries the previous
                    // asset's units.
                    var newSnapshotAsset = ApplyChanges(previousSnapshotAsset, extractedObjects,
                        EmptyExtractedAssetDictionary, forceUpdate, hash, null, false);
                    newSnapshot.Assets[extractedAsset.Id] = newSnapshotAsset;
                }
                else
                {
                    newSnapshot.Assets[extractedAsset.Id] = new Snapshot(previousSnapshotAsset, hash, false);
                }

                newSnapshot.IsModified = true;
            }
        }

        private static void ApplyExtractedObject(Snapshot newSnapshot, IExtractedObject extractedObject,
            bool forceUpdate)
        {
            var hash = extractedObject.Hash;
            // A new id is added as a bare snapshot and marks the result modified.
            if (!newSnapshot.Objects.TryGetValue(extractedObject.Id, out var previousSnapshotObject))
            {
                newSnapshot.Objects[extractedObject.Id] = new Snapshot { Id = extractedObject.Id, Hash = hash };
                newSnapshot.IsModified = true;
                return;
            }

            // Example: previous 42 and new 42 without forceUpdate leaves the entry and IsModified
            // untouched, while a new hash of 43 replaces the entry.
            if (forceUpdate || hash == 0U || previousSnapshotObject.Hash == 0U || hash != previousSnapshotObject.Hash)
            {
                newSnapshot.Objects[extractedObject.Id] = new Snapshot(previousSnapshotObject, hash, false);
                newSnapshot.IsModified = true;
            }
        }
    }
}
