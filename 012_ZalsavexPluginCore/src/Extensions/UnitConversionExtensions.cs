/*
 * Scales lengths and 3D points between units through a table of metres per unit. GetScaleFactor
 * checks that both units are defined enum values and divides the source factor by the target
 * factor; both Convert overloads multiply by that factor.
 */
using System.Collections.Generic;
using Almetia.Core;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Extensions;

public static class UnitConversionExtensions
{
    /// <summary>
    /// Factors are metres per unit. None is treated as metres, so converting to or from it uses
    /// a factor of 1.
    /// </summary>
    private static readonly Dictionary<DomainUnit, double> conversionScale = new Dictionary<DomainUnit, double>
    {
        { DomainUnit.Millimeter, 0.001 },
        { DomainUnit.Centimeter, 0.01 },
        { DomainUnit.Meter, 1.0 },
        { DomainUnit.Kilometer, 1000.0 },
        { DomainUnit.Inch, 0.0254 },
        { DomainUnit.Foot, 0.3048 },
        { DomainUnit.Yard, 0.9144 },
        { DomainUnit.Mile, 1609.344 },
        { DomainUnit.None, 1.0 }
    };

    public static double GetScaleFactor(this DomainUnit sourceUnit, DomainUnit targetUnit)
    {
        if (Enum.IsDefined(typeof(DomainUnit), sourceUnit) && Enum.IsDefined(typeof(DomainUnit), targetUnit))
        {
            // Dividing metres-per-unit values gives target units per source unit: Inch to
            // Centimeter is 0.0254 / 0.01 = 2.54, so 10 inches become 25.4 cm.
            return sourceUnit == targetUnit ? 1.0 : conversionScale[sourceUnit] / conversionScale[targetUnit];
        }
        else
        {
            // Reached for values cast from integers outside the enum, such as (DomainUnit)99.
            throw new ArgumentException("sourceUnit or targetUnit is not defined in DomainUnit.");
        }
    }

    public static double Convert(this double value, DomainUnit sourceUnit, DomainUnit targetUnit)
        => value * GetScaleFactor(sourceUnit, targetUnit);

    public static DomainPoint3D Convert(this DomainPoint3D point, DomainUnit sourceUnit, DomainUnit targetUnit)
    {
        double scaleFactor = GetScaleFactor(sourceUnit, targetUnit);

        return new DomainPoint3D(
            point.X * scaleFactor,
            point.Y * scaleFactor,
            point.Z * scaleFactor
        );
    }
}
