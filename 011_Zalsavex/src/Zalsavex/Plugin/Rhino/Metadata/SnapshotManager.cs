/*
 * Builds new snapshots from extraction results and compares snapshots to find what changed.
 * ApplyChanges and ApplyPartialChanges deep-copy the previous snapshot, merge extracted assets and
 * objects into the copy through ApplyExtractedAsset and ApplyExtractedObject, set IsModified on
 * any addition, hash change or removal, and then settle the model-unit fingerprint. Compare turns
 * a previous and a new snapshot into a SnapshotDiff. Throughout, a hash of zero on either side is
 * treated as unknown, so that record always counts as changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Rhino.Extracting;

namespace Zalsavex.Plugin.Rhino.Metadata;

internal static class SnapshotManager
{
    /// <summary>
    /// Passed to the nested ApplyChanges call so an asset's own objects are merged without adding
    /// any nested assets; it is only enumerated, never written.
    /// </summary>
    private static readonly Dictionary<Guid, IExtractedAsset> EmptyExtractedAssetDictionary = new();

    /// <summary>
    /// Apply differences between the specified snapshot and the given extraction data
    /// </summary>
    public static Snapshot ApplyChanges(
        Snapshot previous,
        IEnumerable<IExtractedObject> extractedObjects,
        Dictionary<Guid, IExtractedAsset> extractedAssets,
        bool forceUpdate,
        uint hash = 0,
        SnapshotModelUnitFingerprint? modelUnits = null,
        bool compareModelUnits = false)
    {
        // The deep copy leaves previous untouched, and the removal step below still reads
        // previous's keys.
        var snapshot = new Snapshot(previous, hash, true);
        HashSet<Guid> extractedObjectIds = [];

        // update snapshot from extracted data
        foreach (var extractedAssetPair in extractedAssets)
        {
            ApplyExtractedAsset(snapshot, extractedAssetPair.Value, forceUpdate);
        }
        foreach (var extractedObject in extractedObjects)
        {
            extractedObjectIds.Add(extractedObject.Id);
            ApplyExtractedObject(snapshot, extractedObject, forceUpdate);
        }

        // account for removed items
        var removedObjects = previous.Objects.Keys.Except(extractedObjectIds);
        if (removedObjects.Any())
        {
            snapshot.IsModified = true;

            foreach (var removedObjectId in removedObjects)
            {
                snapshot.Objects.Remove(removedObjectId);
            }
        }

        ApplyModelUnits(previous, snapshot, modelUnits, compareModelUnits);

        return snapshot;
    }

    /// <summary>
    /// Apply partial changes over the given snapshot.
    /// Compared to <see cref="ApplyChanges"/>, this method doesn't handle missing Document Assets objects that weren't loaded, therefore ignores deletions. 
    /// </summary>
    public static Snapshot ApplyPartialChanges(Snapshot previous,
        IEnumerable<IExtractedObject> extractedObjects,
        Dictionary<Guid, IExtractedAsset> extractedAssets,
        IEnumerable<Guid> deletedIds,
        SnapshotModelUnitFingerprint? modelUnits = null,
        bool compareModelUnits = false)
    {
        // The result always gets hash 0, and forceUpdate is fixed to false for the merges below.
        var snapshot = new Snapshot(previous, 0, true);

        // update snapshot from extracted data
        foreach (var extractedAssetPair in extractedAssets)
        {
            ApplyExtractedAsset(snapshot, extractedAssetPair.Value, false);
        }
        foreach (var extractedObject in extractedObjects)
        {
            ApplyExtractedObject(snapshot, extractedObject, false);
        }

        // account for removed objects
        if (deletedIds.Any())
        {
            snapshot.IsModified = true;

            foreach (var removedObjectId in deletedIds)
            {
                snapshot.Objects.Remove(removedObjectId);
            }
        }

        ApplyModelUnits(previous, snapshot, modelUnits, compareModelUnits);

        return snapshot;
    }

    /// <summary>
    /// Finds the difference between two snapshots.
    /// </summary>
    public static SnapshotDiff Compare(Snapshot previousSnapshot, Snapshot newSnapshot, bool forceUpdate)
    {
        // Assets and objects both feed Created and Modified, but Deleted is filled only from
        // objects, so a removed asset never appears there.
        var diff = new SnapshotDiff();

        // find additional and modified assets
        foreach (var newPair in newSnapshot.Assets)
        {
            var newId = newPair.Key;
            var newSnapshotObject = newPair.Value;
            if (!previousSnapshot.Assets.TryGetValue(newId, out var previousSnapshotObject))
            {
                diff.Created[newId] = newSnapshotObject;
                continue;
            }

            // Example: hashes 42 and 42 add no entry; 42 and 57, a 0 on either side, or
            // forceUpdate put the new record into Modified.
            if (forceUpdate || newSnapshotObject.Hash == 0 || previousSnapshotObject.Hash == 0 || newSnapshotObject.Hash != previousSnapshotObject.Hash)
                diff.Modified[newId] = newSnapshotObject;
        }

        // find additional and modified objects
        foreach (var newPair in newSnapshot.Objects)
        {
            var newId = newPair.Key;
            var newSnapshotObject = newPair.Value;
            if (!previousSnapshot.Objects.TryGetValue(newId, out var previousSnapshotObject))
            {
                diff.Created[newId] = newSnapshotObject;
                continue;
            }

            if (forceUpdate || newSnapshotObject.Hash == 0 || previousSnapshotObject.Hash == 0 || newSnapshotObject.Hash != previousSnapshotObject.Hash)
                diff.Modified[newId] = newSnapshotObject;
        }

        // find removed objects
        foreach (var previousPair in previousSnapshot.Objects)
        {
            if (newSnapshot.Objects.ContainsKey(previousPair.Key))
                continue;

            diff.Deleted[previousPair.Key] = previousPair.Value;
        }

        return diff;
    }

    private static void ApplyModelUnits(
        Snapshot previous,
        Snapshot current,
        SnapshotModelUnitFingerprint? liveUnits,
        bool compareModelUnits)
    {
        if (!compareModelUnits)
        {
            // Units aren't compared - carry the fingerprint forward.
            current.ModelUnits = previous.ModelUnits;
            return;
        }

        // Example: previous units Meters with precision 2 and live units Meters with precision 3
        // mark the snapshot modified. A null previous fingerprint always counts as a change, even
        // when liveUnits is null too.
        if (previous.ModelUnits?.Equals(liveUnits) != true)
            current.IsModified = true;

        current.ModelUnits = liveUnits;
    }

    private static void ApplyExtractedAsset(Snapshot newSnapshot, IExtractedAsset extractedAsset, bool forceUpdate)
    {
        var hash = extractedAsset.Hash;

        // A new asset gets a fresh record, and if it carries nested objects each one becomes a
        // child record with its own hash.
        if (!newSnapshot.Assets.TryGetValue(extractedAsset.Id, out var documentAssetSnapshot))
        {
            var documentAssetSnapshotObject = new Snapshot
            {
                Id = extractedAsset.Id,
                Hash = hash,
            };
            newSnapshot.Assets[extractedAsset.Id] = documentAssetSnapshotObject;
            newSnapshot.IsModified = true;

            if (extractedAsset is IExtractedObjects assetWithNestedObjects)
            {
                foreach (var nestedObject in assetWithNestedObjects.Objects)
                {
                    documentAssetSnapshotObject.Objects[nestedObject.Id] = new Snapshot
                    {
                        Id = nestedObject.Id,
                        Hash = nestedObject.Hash
                    };
                }
                return;
            }
        }
        else if (forceUpdate || hash == 0 || documentAssetSnapshot.Hash == 0 || hash != documentAssetSnapshot.Hash)
        {
            // A changed asset with nested objects goes through ApplyChanges recursively, so its
            // objects are added, re-hashed or removed and the asset takes the new hash; otherwise
            // only the asset record is copied with the new hash, sharing its children.
            if (extractedAsset is IExtractedObjects assetWithNestedObjects)
            {
                var updatedAssetSnapshot = ApplyChanges(documentAssetSnapshot, assetWithNestedObjects.Objects, EmptyExtractedAssetDictionary, forceUpdate, hash);
                newSnapshot.Assets[extractedAsset.Id] = updatedAssetSnapshot;
            }
            else
            {
                newSnapshot.Assets[extractedAsset.Id] = new Snapshot(documentAssetSnapshot, hash);
            }
            newSnapshot.IsModified = true;
        }
    }

    private static void ApplyExtractedObject(Snapshot newSnapshot, IExtractedObject extractedObject, bool forceUpdate)
    {
        var hash = extractedObject.Hash;

        // A new object id gets a bare record with only Id and Hash set.
        if (!newSnapshot.Objects.TryGetValue(extractedObject.Id, out var snapshotObject))
        {
            newSnapshot.Objects[extractedObject.Id] = new Snapshot
            {
                Id = extractedObject.Id,
                Hash = hash,
            };
            newSnapshot.IsModified = true;
            return;
        }

        if (forceUpdate || hash == 0 || snapshotObject.Hash == 0 || hash != snapshotObject.Hash)
        {
            // The copy keeps the record's ids, units and children but takes the new hash.
            newSnapshot.Objects[extractedObject.Id] = new Snapshot(snapshotObject, hash);
            newSnapshot.IsModified = true;
        }
    }
}
