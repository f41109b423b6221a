/*
 * Converts lengths and points between units by scaling through meters. Each unit maps to its size
 * in meters, and the factor is source size divided by target size. Both Convert overloads get
 * their factor from GetScaleFactor, so an undefined unit throws ArgumentException from either one.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Extensions;

public static class UnitConversionExtensions
{
    /// <summary>
    /// DomainUnit.None is given the same scale as meters.
    /// </summary>
    private static readonly Dictionary<DomainUnit, double> conversionScale = new()
    {
        { DomainUnit.Millimeter, 0.001 }, // 1 mm = 0.001 m
        { DomainUnit.Centimeter, 0.01 },  // 1 cm = 0.01 m
        { DomainUnit.Meter, 1.0 },        // 1 m = 1 m
        { DomainUnit.Kilometer, 1000.0 }, // 1 km = 1000 m
        { DomainUnit.Inch, 0.0254 },      // 1 inch = 0.0254 m
        { DomainUnit.Foot, 0.3048 },      // 1 foot = 0.3048 m
        { DomainUnit.Yard, 0.9144 },      // 1 yard = 0.9144 m
        { DomainUnit.Mile, 1609.344 },    // 1 mile = 1609.344 m
        { DomainUnit.None, 1.0 }
    };

    public static double GetScaleFactor(this DomainUnit sourceUnit, DomainUnit targetUnit)
    {
        // This check runs before the table lookup, so an out-of-range enum value raises
        // ArgumentException rather than failing in the dictionary.
        if (!Enum.IsDefined(typeof(DomainUnit), sourceUnit) || !Enum.IsDefined(typeof(DomainUnit), targetUnit))
        {
            throw new ArgumentException("sourceUnit or targetUnit is not defined in DomainUnit.");
        }

        if (sourceUnit == targetUnit)
        {
            return 1.0;
        }

        double sourceScale = conversionScale[sourceUnit];
        double targetScale = conversionScale[targetUnit];
        // For example, Foot to Inch gives 0.3048 / 0.0254 = 12, and Millimeter to Meter gives
        // 0.001.
        return sourceScale / targetScale;
    }
    
    public static double Convert(this double value, DomainUnit sourceUnit, DomainUnit targetUnit)
    {
        var scale = sourceUnit.GetScaleFactor(targetUnit);

        return value * scale;
    }

    public static DomainPoint3D Convert(this DomainPoint3D point, DomainUnit sourceUnit, DomainUnit targetUnit)
    {
        var scale = sourceUnit.GetScaleFactor(targetUnit);

        // Every coordinate is scaled by the same factor, and a new point is returned.
        double x = point.X * scale;
        double y = point.Y * scale;
        double z = point.Z * scale;

        return new DomainPoint3D(x, y, z);
    }
}
