/*
 * Converts a unit settings bundle between the core and JSON models. UnitSystem is copied, and the
 * length, area and angle settings each go through LengthUnitConverter.
 */
using Almetia.Core.Serialization.Json.Model.Units;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model.Units;

    public static class UnitSettingsConverter
    {
        /// <summary>
        /// Null returns null. A sub-setting that is null stays null, because LengthUnitConverter
        /// also maps null to null.
        /// </summary>
        public static UnitSettings Convert(Core.UnitSettings cu)
        {
            if (cu == null)
            {
                return null;
            }
            return new UnitSettings
            {
                UnitSystem = cu.UnitSystem,
                Length = LengthUnitConverter.Converter(cu.Length),
                Area = LengthUnitConverter.Converter(cu.Area),
                Angle = LengthUnitConverter.Converter(cu.Angle),
            };
        }

        /// <summary>
        /// This is the inverse of the overload above and follows the same null rules.
        /// </summary>
        public static Core.UnitSettings Convert(UnitSettings cu)
        {
            if (cu == null)
            {
                return null;
            }
            return new Core.UnitSettings
            {
                UnitSystem = cu.UnitSystem,
                Length = LengthUnitConverter.Converter(cu.Length),
                Area = LengthUnitConverter.Converter(cu.Area),
                Angle = LengthUnitConverter.Converter(cu.Angle),
            };
        }
    }
}
