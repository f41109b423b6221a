/*
 * Converts a single unit setting (notation, precision, unit) between the core and JSON models.
 * Both overloads return null for null. UnitSettingsConverter uses them for the length, area and
 * angle settings.
 */
using System;
using Almetia.Core.Serialization.Json.Model.Units;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model.Units;

    public static class LengthUnitConverter
    {
        public static UnitSetting Converter(Core.UnitSetting cl)
        {
            if (cl == null)
            {
                return null;
            }
            return new UnitSetting
            {
                Notation = cl.Notation,
                Precision = cl.Precision,
                Unit = cl.Unit,
            };
        }
        public static Core.UnitSetting Converter(UnitSetting cl)
        {
            if (cl == null)
            {
                return null;
            }
            return new Core.UnitSetting
            {
                Notation = cl.Notation,
                Precision = cl.Precision,
                Unit = cl.Unit,
            };
        }
    }
}
