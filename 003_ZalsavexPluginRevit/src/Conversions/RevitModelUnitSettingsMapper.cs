/*
 * Builds the model's unit settings from a Revit document. It reads the length, area and angle
 * format options, maps each Revit unit to a domain unit and notation, and turns each format
 * accuracy into a precision. The unit system is chosen from the length unit alone. Units without a
 * mapping come out as None or Unspecified rather than throwing.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Revit.Conversions;

internal static class RevitModelUnitSettingsMapper
{
    /// <summary>
    /// Turns a foot-based fractional accuracy into inches, so the denominator counts parts of an
    /// inch.
    /// </summary>
    private const double InchesPerFoot = 12.0;

    public static DomainModelUnitSettings FromDocument(Document document)
    {
        document.ThrowIfNull(nameof(document));
        var units = document.GetUnits();
        var lengthFormat      = units.GetFormatOptions(SpecTypeId.Length);
        var areaFormat        = units.GetFormatOptions(SpecTypeId.Area);
        var angleFormat       = units.GetFormatOptions(SpecTypeId.Angle);
        // Only length passes its mapped unit to ToPrecision, so feet can be converted; area and
        // angle accuracies are used as given.
        var (length, lengthNotation) = MapLengthUnit(lengthFormat.GetUnitTypeId());
        var (area, areaNotation)     = MapAreaUnit(areaFormat.GetUnitTypeId());
        var (angle, angleNotation)   = MapAngleUnit(angleFormat.GetUnitTypeId());

        return new DomainModelUnitSettings
        {
            UnitSystem = ModelUnitSettingsMapper.ResolveUnitSystem(length),
            Length = new DomainModelLengthUnitGroup
            {
                Unit      = length,
                Notation  = lengthNotation,
                Precision = ToPrecision(lengthFormat.Accuracy, lengthNotation, length),
            },
            Area = new DomainModelAreaUnitGroup
            {
                Unit      = area,
                Notation  = areaNotation,
                Precision = ToPrecision(areaFormat.Accuracy, areaNotation),
            },
            Angle = new DomainModelAngleUnitGroup
            {
                Unit      = angle,
                Notation  = angleNotation,
                Precision = ToPrecision(angleFormat.Accuracy, angleNotation),
            },
        };
    }

    private static (DomainUnit Unit, DomainModelUnitNotation Notation) MapLengthUnit(ForgeTypeId unitTypeId)
    {
        if (unitTypeId == UnitTypeId.FeetFractionalInches)
        {
            return (DomainUnit.Foot, DomainModelUnitNotation.Fractional);
        }

        // US survey feet fold into Foot, so the domain settings cannot tell them from other feet.
        if (unitTypeId == UnitTypeId.Feet || unitTypeId == UnitTypeId.UsSurveyFeet)
        {
            return (DomainUnit.Foot, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.FractionalInches)
        {
            return (DomainUnit.Inch, DomainModelUnitNotation.Fractional);
        }

        if (unitTypeId == UnitTypeId.Inches)
        {
            return (DomainUnit.Inch, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.Millimeters)
        {
            return (DomainUnit.Millimeter, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.Centimeters)
        {
            return (DomainUnit.Centimeter, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.Meters)
        {
            return (DomainUnit.Meter, DomainModelUnitNotation.Decimal);
        }

        // Meters-and-centimeters is the one metric length marked fractional, so ToPrecision
        // inverts its accuracy in meters: 0.01 would give 100.
        if (unitTypeId == UnitTypeId.MetersCentimeters)
        {
            return (DomainUnit.Meter, DomainModelUnitNotation.Fractional);
        }

        // Unspecified notation later takes the decimal branch of ToPrecision.
        return (DomainUnit.None, DomainModelUnitNotation.Unspecified);
    }

    private static (DomainModelAreaUnit Unit, DomainModelUnitNotation Notation) MapAreaUnit(ForgeTypeId unitTypeId)
    {
        if (unitTypeId == UnitTypeId.SquareFeet)
        {
            return (DomainModelAreaUnit.SquareFoot, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.SquareInches)
        {
            return (DomainModelAreaUnit.SquareInch, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.SquareMillimeters)
        {
            return (DomainModelAreaUnit.SquareMillimeter, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.SquareCentimeters)
        {
            return (DomainModelAreaUnit.SquareCentimeter, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.SquareMeters)
        {
            return (DomainModelAreaUnit.SquareMeter, DomainModelUnitNotation.Decimal);
        }

        // Every mapped area unit is decimal; other units fall back to Unspecified.
        return (DomainModelAreaUnit.Unspecified, DomainModelUnitNotation.Unspecified);
    }

    private static (DomainModelAngleUnit Unit, DomainModelUnitNotation Notation) MapAngleUnit(ForgeTypeId unitTypeId)
    {
        if (unitTypeId == UnitTypeId.Radians)
        {
            return (DomainModelAngleUnit.Radian, DomainModelUnitNotation.Decimal);
        }

        if (unitTypeId == UnitTypeId.Degrees)
        {
            return (DomainModelAngleUnit.Degree, DomainModelUnitNotation.Decimal);
        }

        // Degrees-minutes is the one fractional angle; its accuracy is inverted in degrees with no
        // conversion.
        if (unitTypeId == UnitTypeId.DegreesMinutes)
        {
            return (DomainModelAngleUnit.Degree, DomainModelUnitNotation.Fractional);
        }

        return (DomainModelAngleUnit.Unspecified, DomainModelUnitNotation.Unspecified);
    }

    /// <summary>
    /// A zero, negative, NaN or infinite accuracy gives 0. Fractional notation yields a
    /// denominator. For feet-and-fractional-inches, an accuracy of 1/192 ft becomes 0.0625 in after
    /// the foot conversion, and 1/0.0625 gives 16. Decimal and unspecified notation yield a count
    /// of decimal digits.
    /// </summary>
    private static uint ToPrecision(double accuracy, DomainModelUnitNotation notation, DomainUnit lengthUnit = DomainUnit.None)
    {
        if (accuracy <= 0 || double.IsNaN(accuracy) || double.IsInfinity(accuracy))
        {
            return 0;
        }

        if (notation == DomainModelUnitNotation.Fractional)
        {
            if (lengthUnit == DomainUnit.Foot)
            {
                accuracy *= InchesPerFoot;
            }

            var denominator = Math.Round(1.0 / accuracy);
            // A denominator that rounds below 1 becomes 1, as does one beyond the uint range. An
            // accuracy of 3 inches gives 1/3, which rounds to 0, so it is reported as 1.
            if (denominator >= 1.0 && denominator <= uint.MaxValue)
            {
                return (uint)denominator;
            }

            return 1u;
        }
        else
        {
            // The digit count is -log10 of the accuracy, rounded. Accuracy 0.01 gives 2, and 0.005
            // gives 2.3, so 2. Accuracy 10 gives -1, which is reported as 0.
            var roundDigits = -Math.Log10(accuracy);

            if (roundDigits < 0.0 || double.IsNaN(roundDigits) || double.IsInfinity(roundDigits))
            {
                return 0u;
            }

            return (uint)Math.Round(roundDigits);
        }
        
    }
}
