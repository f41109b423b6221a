/*
 * Converts lengths and points between Unit values by way of meters. Each table entry is that
 * unit's length in meters, and a conversion multiplies by the source factor divided by the target
 * factor.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model.Geometry;

namespace Zalsavex.Plugin.Core.Extensions
{
    public static class UnitConversionExtensions
    {
        /// <summary>
        /// NTS is given the same factor as Meters.
        /// </summary>
        static readonly Dictionary<Unit, double> conversionScale;

        static UnitConversionExtensions()
        {
            conversionScale = new Dictionary<Unit, double>
            {
                { Unit.Millimeters, 1.0 / 1000.0 },
                { Unit.Centimeters, 1.0 / 100.0 },
                { Unit.Meters, 1.0 },
                { Unit.Kilometers, 1000.0 },
                { Unit.Inches, 1 * 0.0254 },
                { Unit.Feet, 0.3048 },
                { Unit.Yards, 0.9144 },
                { Unit.Miles, 1609.344 },
                { Unit.NTS, 1.0 },
            };
        }

        public static double GetScaleFactor(this Unit sourceUnit, Unit targetUnit)
        {
            // Integers cast to Unit that aren't defined members are rejected here. A defined unit
            // missing from the table still throws KeyNotFoundException whenever the two units
            // differ.
            if (!Enum.IsDefined(typeof(Unit), sourceUnit) || !Enum.IsDefined(typeof(Unit), targetUnit))
                throw new ArgumentException("sourceUnit or targetUnit is not defined in a Unit enum.");

            if (sourceUnit != targetUnit)
            {
                // For example, Feet to Inches is 0.3048 / 0.0254 = 12, and Millimeters to Meters
                // is 0.001 / 1.0 = 0.001.
                return conversionScale[sourceUnit] / conversionScale[targetUnit];
            }

            // Equal units skip the table lookup entirely.
            return 1;
        }

        public static double Convert(this double value, Unit sourceUnit, Unit targetUnit)
        {
            var scaleFactor = sourceUnit.GetScaleFactor(targetUnit);
            return value * scaleFactor;
        }
        
        public static Point Convert(this Point point, Unit sourceUnit, Unit targetUnit)
        {
            point.ThrowIfNull(nameof(point));

            var scaleFactor = sourceUnit.GetScaleFactor(targetUnit);
            // Returns a new Point and leaves the input as it was. The result's Unit is targetUnit,
            // and the input's own Unit property is never consulted.
            return new Point
            {
                X = point.X * scaleFactor,
                Y = point.Y * scaleFactor,
                Z = point.Z * scaleFactor,
                Unit = targetUnit,
            };
        }
    }
}
