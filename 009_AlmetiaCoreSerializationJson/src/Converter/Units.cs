/*
 * Copies unit settings between the core and JSON models; UnitSettingsConverter handles the
 * container and passes each of its three unit entries to LengthUnitConverter.
 */
namespace Almetia.Core.Serialization.Json.Converter
{
    public static class LengthUnitConverter
    {
        /// <summary>
        /// Copies notation, precision and unit unchanged; a null setting stays null, so an unset
        /// entry survives a round trip.
        /// </summary>
        public static Model.Units.UnitSetting? Converter(Almetia.Core.Model.Units.UnitSetting? cl)
        {
            if (cl is null)
                return null;

            return new Model.Units.UnitSetting
            {
                Notation = cl.Notation,
                Precision = cl.Precision,
                Unit = cl.Unit
            };
        }

        public static Almetia.Core.Model.Units.UnitSetting? Converter(Model.Units.UnitSetting? cl)
        {
            if (cl is null)
                return null;

            return new Almetia.Core.Model.Units.UnitSetting
            {
                Notation = cl.Notation,
                Precision = cl.Precision,
                Unit = cl.Unit
            };
        }
    }

    /// <summary>
    /// Both directions have the same shape: null in gives null out; otherwise UnitSystem is copied,
    /// and Length, Area and Angle are each converted through the same per-setting method, so each
    /// entry can be null on its own.
    /// </summary>
    public static class UnitSettingsConverter
    {
        public static Model.Units.UnitSettings? Convert(Almetia.Core.Model.Units.UnitSettings? cu)
        {
            if (cu is null)
                return null;

            return new Model.Units.UnitSettings
            {
                UnitSystem = cu.UnitSystem,
                Length = LengthUnitConverter.Converter(cu.Length),
                Area = LengthUnitConverter.Converter(cu.Area),
                Angle = LengthUnitConverter.Converter(cu.Angle)
            };
        }

        public static Almetia.Core.Model.Units.UnitSettings? Convert(Model.Units.UnitSettings? cu)
        {
            if (cu is null)
                return null;

            return new Almetia.Core.Model.Units.UnitSettings
            {
                UnitSystem = cu.UnitSystem,
                Length = LengthUnitConverter.Converter(cu.Length),
                Area = LengthUnitConverter.Converter(cu.Area),
                Angle = LengthUnitConverter.Converter(cu.Angle)
            };
        }
    }
}
