using System;
using Rhino;

namespace Zalsavex.Plugin.Rhino.Metadata;

/// <summary>
///     Document unit settings used when snapshotting geometry model-space values (for example BREP area and volume).
/// </summary>
public sealed class SnapshotModelUnitFingerprint
{
    /// <summary>
    /// Both properties take part in equality, so a change of display precision alone marks the
    /// snapshot modified when units are compared.
    /// </summary>
    public UnitSystem UnitSystem { get; set; }
    public int DistanceDisplayPrecision { get; set; }

    /// <summary>
    /// Value equality by unit system and precision. ApplyModelUnits relies on this, so two
    /// separately built fingerprints with the same settings compare equal.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is SnapshotModelUnitFingerprint other &&
               (ReferenceEquals(this, other) ||
                (UnitSystem == other.UnitSystem &&
                 DistanceDisplayPrecision == other.DistanceDisplayPrecision));
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(UnitSystem, DistanceDisplayPrecision);
    }
}
