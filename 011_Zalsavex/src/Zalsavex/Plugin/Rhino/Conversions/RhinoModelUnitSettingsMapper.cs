using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Rhino.Metadata;
using Rhino;
using System;

namespace Zalsavex.Plugin.Rhino.Conversions
{
    /// <summary>
    /// Maps Rhino model unit settings to the shared Zalsavex domain unit settings shape.
    /// </summary>
    internal static class RhinoModelUnitSettingsMapper
    {
        /// <summary>
        /// Default angle display used for Rhino mappings.
        /// </summary>
        private static readonly DomainModelAngleUnitGroup DefaultAngleUnitGroup = new()
        {
            Unit = DomainModelAngleUnit.Degree,
            Notation = DomainModelUnitNotation.Decimal,
            Precision = 0
        };

        /// <summary>
        /// Maps the current Rhino document unit settings.
        /// </summary>
        /// <param name="rhinoDoc">The current Rhino document.</param>
        /// <returns>The mapped model unit settings.</returns>
        public static DomainModelUnitSettings FromDocument(RhinoDoc rhinoDoc)
        {
            // Throws ArgumentNullException before the document is read.
            rhinoDoc.ThrowIfNull(nameof(rhinoDoc));

            // Unit systems outside the eight mapped ones become None.
            var lengthUnit = MapLengthUnit(rhinoDoc.ModelUnitSystem);
            var notation = DomainModelUnitNotation.Decimal;
            // Negative precision is clamped to 0 before the unsigned cast, so -1 becomes 0 and
            // does not wrap.
            var precision = (uint)Math.Max(0, rhinoDoc.ModelDistanceDisplayPrecision);

            var length = new DomainModelLengthUnitGroup
            {
                Unit = lengthUnit,
                Notation = notation,
                Precision = precision
            };

            // The area unit is derived from the length unit, so both always agree.
            var area = new DomainModelAreaUnitGroup
            {
                Unit = ModelUnitSettingsMapper.MapAreaUnit(lengthUnit),
                Notation = notation,
                Precision = precision
            };

            // Rhino has no angle display setting read here, so a fixed whole-degree decimal format
            // is used.
            return new DomainModelUnitSettings
            {
                UnitSystem = ModelUnitSettingsMapper.ResolveUnitSystem(length.Unit),
                Length = length,
                Area = area,
                Angle = DefaultAngleUnitGroup
            };
        }

        /// <summary>
        /// Maps shared model unit settings to the snapshot-recorded Rhino fingerprint format.
        /// </summary>
        /// <param name="settings">The shared model unit settings snapshot.</param>
        /// <returns>The mapped snapshot model unit fingerprint.</returns>
        public static SnapshotModelUnitFingerprint ToSnapshotFingerprint(DomainModelUnitSettings settings)
        {
            // Unmapped units become UnitSystem.None, so a document in an unmapped unit and one
            // with no unit give the same fingerprint.
            return new SnapshotModelUnitFingerprint
            {
                UnitSystem = MapUnitSystem(settings.Length.Unit),
                DistanceDisplayPrecision = (int)settings.Length.Precision
            };
        }

        /// <summary>
        /// Maps the current Rhino document to the snapshot-recorded fingerprint format.
        /// </summary>
        /// <param name="rhinoDoc">The current Rhino document.</param>
        /// <returns>The mapped snapshot model unit fingerprint.</returns>
        public static SnapshotModelUnitFingerprint ToSnapshotFingerprint(RhinoDoc rhinoDoc)
        {
            // Raw document values are used here; compared with the other overload, a negative
            // precision or an unmapped unit system can differ.
            return new SnapshotModelUnitFingerprint
            {
                UnitSystem = rhinoDoc.ModelUnitSystem,
                DistanceDisplayPrecision = rhinoDoc.ModelDistanceDisplayPrecision
            };
        }

        /// <summary>
        /// Maps Rhino's model unit system to the shared length unit enum.
        /// </summary>
        /// <param name="unitSystem">The Rhino unit system.</param>
        /// <returns>The mapped shared length unit.</returns>
        private static DomainUnit MapLengthUnit(UnitSystem unitSystem)
        {
            // This must stay the inverse of MapUnitSystem, so a unit added to one needs adding to
            // the other.
            return unitSystem switch
            {
                UnitSystem.Millimeters => DomainUnit.Millimeter,
                UnitSystem.Centimeters => DomainUnit.Centimeter,
                UnitSystem.Meters => DomainUnit.Meter,
                UnitSystem.Kilometers => DomainUnit.Kilometer,
                UnitSystem.Inches => DomainUnit.Inch,
                UnitSystem.Feet => DomainUnit.Foot,
                UnitSystem.Yards => DomainUnit.Yard,
                UnitSystem.Miles => DomainUnit.Mile,
                _ => DomainUnit.None
            };
        }

        /// <summary>
        /// Maps the shared length unit enum to Rhino's model unit system.
        /// </summary>
        /// <param name="unit">The shared length unit.</param>
        /// <returns>The mapped Rhino unit system.</returns>
        private static UnitSystem MapUnitSystem(DomainUnit unit)
        {
            return unit switch
            {
                DomainUnit.Millimeter => UnitSystem.Millimeters,
                DomainUnit.Centimeter => UnitSystem.Centimeters,
                DomainUnit.Meter => UnitSystem.Meters,
                DomainUnit.Kilometer => UnitSystem.Kilometers,
                DomainUnit.Inch => UnitSystem.Inches,
                DomainUnit.Foot => UnitSystem.Feet,
                DomainUnit.Yard => UnitSystem.Yards,
                DomainUnit.Mile => UnitSystem.Miles,
                _ => UnitSystem.None
            };
        }
    }
}
