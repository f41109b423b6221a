/*
 * Reads the length, area and angle display units of a Revit document and converts them into the
 * plugin's unit settings. Each spec's unit type id goes through its own map, which yields a domain
 * unit and a notation; anything unmatched becomes Unknown with notation None. The map's notation,
 * and for length the unit, then steer ToPrecision, which turns Revit's accuracy value into a
 * single precision number. The overall unit system is resolved from the length unit alone.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Revit.Conversions;

internal static class RevitModelUnitSettingsMapper
{
    /// <summary>
    /// Used only for fraction notation, to turn a foot-based accuracy into inches before taking its
    /// reciprocal.
    /// </summary>
    private const double InchesPerFoot = 12.0;

    /// <summary>
    /// The three format options are read once here, and each one feeds both a unit map and
    /// ToPrecision. Only the length precision passes its unit, so area and angle accuracies are
    /// never scaled from feet.
    /// </summary>
    public static DomainModelUnitSettings FromDocument(Document document)
    {
        document.ThrowIfNull();

        var units = document.GetUnits();
        var lengthFormatOptions = units.GetFormatOptions(SpecTypeId.Length);
        var areaFormatOptions = units.GetFormatOptions(SpecTypeId.Area);
        var angleFormatOptions = units.GetFormatOptions(SpecTypeId.Angle);

        var (lengthUnit, lengthNotation) = MapLengthUnit(lengthFormatOptions.GetUnitTypeId());
        var (areaUnit, areaNotation) = MapAreaUnit(areaFormatOptions.GetUnitTypeId());
        var (angleUnit, angleNotation) = MapAngleUnit(angleFormatOptions.GetUnitTypeId());

        return new DomainModelUnitSettings
        {
            UnitSystem = ModelUnitSettingsMapper.ResolveUnitSystem(lengthUnit),
            Length = new DomainModelLengthUnitGroup
            {
                Unit = lengthUnit,
                Notation = lengthNotation,
                Precision = ToPrecision(
                    lengthFormatOptions.Accuracy,
                    lengthNotation,
                    lengthUnit)
            },
            Area = new DomainModelAreaUnitGroup
            {
                Unit = areaUnit,
                Notation = areaNotation,
                Precision = ToPrecision(
                    areaFormatOptions.Accuracy,
                    areaNotation)
            },
            Angle = new DomainModelAngleUnitGroup
            {
                Unit = angleUnit,
                Notation = angleNotation,
                Precision = ToPrecision(
                    angleFormatOptions.Accuracy,
                    angleNotation)
            }
        };
    }

    /// <summary>
    /// The order of checks does not matter because every id is compared for equality. Survey feet
    /// fold into plain decimal feet, and meters-and-centimeters is reported as meters with fraction
    /// notation.
    /// </summary>
    private static (DomainUnit Unit, DomainModelUnitNotation Notation) MapLengthUnit(ForgeTypeId unitTypeId)
    {
        if (unitTypeId == UnitTypeId.FeetFractionalInches)
        {
            return (DomainUnit.Feet, DomainModelUnitNotation.Fraction);
        }

        if (unitTypeId == UnitTypeId.Feet ||
            unitTypeId == UnitTypeId.UsSurveyFeet)
        {
            return (DomainUnit.Feet, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.FractionalInches)
        {
            return (DomainUnit.Inches, DomainModelUnitNotation.Fraction);
        }

        if (unitTypeId == UnitTypeId.Inches)
        {
            return (DomainUnit.Inches, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.Millimeters)
        {
            return (DomainUnit.Millimeters, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.Centimeters)
        {
            return (DomainUnit.Centimeters, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.Meters)
        {
            return (DomainUnit.Meters, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.MetersCentimeters)
        {
            return (DomainUnit.Meters, DomainModelUnitNotation.Fraction);
        }

        // Any other length unit gets Unknown and None. ResolveUnitSystem then receives Unknown.
        return (DomainUnit.Unknown, DomainModelUnitNotation.None);
    }

    private static (DomainModelAreaUnit Unit, DomainModelUnitNotation Notation) MapAreaUnit(ForgeTypeId unitTypeId)
    {
        if (unitTypeId == UnitTypeId.SquareFeet)
        {
            return (DomainModelAreaUnit.SquareFeet, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.SquareInches)
        {
            return (DomainModelAreaUnit.SquareInches, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.SquareMillimeters)
        {
            return (DomainModelAreaUnit.SquareMillimeters, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.SquareCentimeters)
        {
            return (DomainModelAreaUnit.SquareCentimeters, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.SquareMeters)
        {
            return (DomainModelAreaUnit.SquareMeters, DomainModelUnitNotation.Decimal);
        }

        return (DomainModelAreaUnit.Unknown, DomainModelUnitNotation.None);
    }

    /// <summary>
    /// Degrees-minutes shares the DecimalDegrees unit with plain degrees and is told apart only by
    /// its Fraction notation.
    /// </summary>
    private static (DomainModelAngleUnit Unit, DomainModelUnitNotation Notation) MapAngleUnit(ForgeTypeId unitTypeId)
    {
        if (unitTypeId == UnitTypeId.Radians)
        {
            return (DomainModelAngleUnit.Radians, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.Degrees)
        {
            return (DomainModelAngleUnit.DecimalDegrees, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.DegreesMinutes)
        {
            return (DomainModelAngleUnit.DecimalDegrees, DomainModelUnitNotation.Fraction);
        }

        return (DomainModelAngleUnit.Unknown, DomainModelUnitNotation.None);
    }

    /// <summary>
    /// Returns a denominator for fraction notation and a count of decimal places otherwise. A zero,
    /// negative or non-finite accuracy yields 0.
    /// </summary>
    private static uint ToPrecision(
        double accuracy,
        DomainModelUnitNotation notation,
        DomainUnit lengthUnit = DomainUnit.Unknown)
    {
        if (accuracy <= 0 || double.IsNaN(accuracy) || double.IsInfinity(accuracy))
        {
            return 0;
        }

        if (notation == DomainModelUnitNotation.Fraction)
        {
            // Example: an accuracy of 1/192 with feet becomes 0.0625 inches, so the denominator is
            // 16. Every other unit, including the defaulted Unknown used for area and angle, takes
            // the accuracy as it is.
            var accuracyInInches = lengthUnit == DomainUnit.Feet
                ? accuracy * InchesPerFoot
                : accuracy;
            var denominator = Math.Round(1.0 / accuracyInInches);
            // Math.Round rounds halves to even, so an accuracy of 2 inches gives round(0.5) = 0.
            // That is below 1, so the result falls back to 1.
            return denominator is >= 1 and <= uint.MaxValue ? (uint)denominator : 1;
        }

        // Examples: 0.01 gives 2, and 0.005 gives 2.30, which rounds to 2. An accuracy of 10 gives
        // -1, which fails the range check and returns 0.
        var decimals = -Math.Log10(accuracy);
        return decimals is >= 0 and < double.MaxValue && !double.IsNaN(decimals) && !double.IsInfinity(decimals)
            ? (uint)Math.Round(decimals)
            : 0;
    }
}
