/*
 * Turns a Rhino document's model unit system and distance display precision into domain unit
 * settings. It also reduces either those settings or a live document to a snapshot fingerprint
 * made of unit system and precision. FromDocument maps the length unit, gets the area unit and
 * unit system from core helpers, and adds a fixed angle group. The two private switches map the
 * same eight length units in opposite directions; any other unit becomes Unknown or None. So
 * fingerprints built from settings and from the same document agree on unit system only for those
 * eight units.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Rhino.Metadata;
using Rhino;

namespace Zalsavex.Plugin.Rhino.Conversions;

/// <summary>
/// Maps Rhino document unit settings to Zalsavex domain model unit settings.
/// </summary>
internal static class RhinoModelUnitSettingsMapper
{
    /// <summary>
    /// Rhino's angle settings are not read, so every snapshot reports degrees in decimal notation
    /// with precision 0.
    /// </summary>
    private static readonly DomainModelAngleUnitGroup DefaultAngleUnitGroup = new()
    {
        Unit = DomainModelAngleUnit.Degrees,
        Notation = DomainModelUnitNotation.Decimal,
        Precision = 0u
    };

    /// <summary>
    /// Creates a domain model unit settings snapshot from the supplied Rhino document.
    /// </summary>
    public static DomainModelUnitSettings FromDocument(RhinoDoc rhinoDoc)
    {
        ValidationExtensions.ThrowIfNull(rhinoDoc, nameof(rhinoDoc));

        DomainUnit modelUnit = MapLengthUnit(rhinoDoc.ModelUnitSystem);
        DomainModelUnitNotation notation = DomainModelUnitNotation.Decimal;
        // A negative display precision is clamped to 0 before the unsigned cast, so -1 becomes 0
        // rather than wrapping. The document-based fingerprint keeps the raw value.
        uint precision = (uint)Math.Max(0, rhinoDoc.ModelDistanceDisplayPrecision);

        DomainModelLengthUnitGroup length = new()
        {
            Unit = modelUnit,
            Notation = notation,
            Precision = precision
        };

        // Area uses the same notation and precision as length; only its unit is derived from the
        // length unit.
        DomainModelAreaUnitGroup area = new()
        {
            Unit = Core.Utilities.ModelUnitSettingsMapper.MapAreaUnit(modelUnit),
            Notation = notation,
            Precision = precision
        };

        return new DomainModelUnitSettings
        {
            UnitSystem = Core.Utilities.ModelUnitSettingsMapper.ResolveUnitSystem(length.Unit),
            Length = length,
            Area = area,
            Angle = DefaultAngleUnitGroup
        };
    }

    /// <summary>
    /// Only the length unit and precision are carried over. An Unknown length unit becomes
    /// UnitSystem.None here.
    /// </summary>
    public static SnapshotModelUnitFingerprint ToSnapshotFingerprint(DomainModelUnitSettings settings)
    {
        return new SnapshotModelUnitFingerprint
        {
            UnitSystem = MapUnitSystem(settings.Length.Unit),
            DistanceDisplayPrecision = (int)settings.Length.Precision
        };
    }

    public static SnapshotModelUnitFingerprint ToSnapshotFingerprint(RhinoDoc rhinoDoc)
        => new()
        {
            UnitSystem = rhinoDoc.ModelUnitSystem,
            DistanceDisplayPrecision = rhinoDoc.ModelDistanceDisplayPrecision
        };

    private static DomainUnit MapLengthUnit(UnitSystem unitSystem) => unitSystem switch
    {
        UnitSystem.Millimeters => DomainUnit.Millimeters,
        UnitSystem.Centimeters => DomainUnit.Centimeters,
        UnitSystem.Meters => DomainUnit.Meters,
        UnitSystem.Kilometers => DomainUnit.Kilometers,
        UnitSystem.Inches => DomainUnit.Inches,
        UnitSystem.Feet => DomainUnit.Feet,
        UnitSystem.Yards => DomainUnit.Yards,
        UnitSystem.Miles => DomainUnit.Miles,
        _ => DomainUnit.Unknown
    };

    /// <summary>
    /// Inverse of MapLengthUnit for the eight shared units, so Feet maps to DomainUnit.Feet and
    /// back to UnitSystem.Feet.
    /// </summary>
    private static UnitSystem MapUnitSystem(DomainUnit unit) => unit switch
    {
        DomainUnit.Millimeters => UnitSystem.Millimeters,
        DomainUnit.Centimeters => UnitSystem.Centimeters,
        DomainUnit.Meters => UnitSystem.Meters,
        DomainUnit.Kilometers => UnitSystem.Kilometers,
        DomainUnit.Inches => UnitSystem.Inches,
        DomainUnit.Feet => UnitSystem.Feet,
        DomainUnit.Yards => UnitSystem.Yards,
        DomainUnit.Miles => UnitSystem.Miles,
        _ => UnitSystem.None
    };
}
