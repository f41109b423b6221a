/*
 * Holds a tree of snapshot records, each with ids, a hash and an optional model-unit fingerprint,
 * plus child records for assets and objects keyed by Guid. The copy constructor builds a new
 * record from another one, either sharing the child records or copying them recursively.
 */
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Rhino.Metadata;

public class Snapshot
{
    public Dictionary<Guid, Snapshot> Assets { get; private set; } = new();
    public Dictionary<Guid, Snapshot> Objects { get; private set; } = new();
    public bool IsModified { get; set; }
    public Guid Id { get; set; }
    public Guid AlmetiaId { get; set; }
    public Guid AlmetiaParentId { get; set; }
    public uint Hash { get; set; }

    public SnapshotModelUnitFingerprint? ModelUnits { get; set; }

    public Snapshot() {}

    /// <summary>
    /// IsModified is not copied, so every copy starts unmodified; the hash argument replaces the
    /// source's hash, while copied children keep their own Hash values.
    /// </summary>
    public Snapshot(Snapshot other, uint hash, bool deep = false)
    {
        Id = other.Id;
        AlmetiaId = other.AlmetiaId;
        AlmetiaParentId = other.AlmetiaParentId;

        // A new fingerprint instance, so later edits to the source's units don't reach the copy.
        ModelUnits = other.ModelUnits is not null
            ? new SnapshotModelUnitFingerprint { UnitSystem = other.ModelUnits.UnitSystem, DistanceDisplayPrecision = other.ModelUnits.DistanceDisplayPrecision }
            : null;

        if (!deep && other.Objects.Count > 0)
        {
            // Shallow copy: a new dictionary whose values are the same Snapshot instances as the
            // source's.
            Objects = new Dictionary<Guid, Snapshot>(other.Objects);
        }
        // deep will copy the new dictionary over and over
        else if (deep && other.Objects.Count > 0)
        {
            foreach (var otherPair in other.Objects)
            {
                Objects.Add(otherPair.Key, new Snapshot(otherPair.Value, otherPair.Value.Hash, deep));
            }
        }

        if (!deep && other.Assets.Count > 0)
        {
            Assets = new Dictionary<Guid, Snapshot>(other.Assets);
        }
        // deep will copy the new dictionary over and over
        else if (deep && other.Assets.Count > 0)
        {
            foreach (var otherPair in other.Assets)
            {
                Assets.Add(otherPair.Key, new Snapshot(otherPair.Value, otherPair.Value.Hash, deep));
            }
        }

        Hash = hash;
    }

    /// <summary>
    /// For example, with AlmetiaParentId empty and Id X, the result is documentAssetId, a hyphen,
    /// then X; a non-empty parent id takes the place of documentAssetId.
    /// </summary>
    public string ToExternalId(Guid documentAssetId)
    {
        if (AlmetiaParentId != Guid.Empty)
            return $"{AlmetiaParentId}-{Id}";
        return $"{documentAssetId}-{Id}";
    }
}
