using System;

namespace Zalsavex.Plugin.Rhino.Metadata;

/// <summary>
/// Captures the Model and Unit settings that are relevant when syncing assets with Zalsavex desktop.
/// A change to any of these fields marks the scene as modified, allowing the asset to be
/// re-imported with the correct scale / precision. Non-overridden settings should be excluded.
/// </summary>
public sealed class SnapshotModelUnitFingerprint
{
    /// <summary>
    /// Absolute length unit the model geometry is expressed in.
    /// Stored as <see cref="global::Rhino.UnitSystem"/> so that the scale factor for the exporter can
    /// be computed via <c>FindUnitSystemScaleFactor(source, target)</c> without additional lookup.
    /// </summary>
    public global::Rhino.UnitSystem UnitSystem { get; set; }

    /// <summary>
    /// Number of decimal places used when displaying distances in the model unit.
    /// Changing this alters vertex precision in the exported asset, triggering a re-import.
    /// </summary>
    public int DistanceDisplayPrecision { get; set; }

    /// <summary>
    /// Value equality on both fields, so fingerprints from different snapshots compare equal when
    /// the settings match.
    /// </summary>
    public override bool Equals(object? obj)
        => obj is SnapshotModelUnitFingerprint other
            && (ReferenceEquals(this, other)
                || (UnitSystem == other.UnitSystem

                    && DistanceDisplayPrecision == other.DistanceDisplayPrecision));

    /// <summary>
    /// Uses the same two fields as Equals, so equal fingerprints hash the same.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(UnitSystem, DistanceDisplayPrecision);
}
