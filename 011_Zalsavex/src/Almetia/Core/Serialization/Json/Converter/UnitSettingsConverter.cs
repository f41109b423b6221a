/*
 * Converts a project's unit settings between core and JSON. The unit system passes through, and
 * length, area and angle are converted by the same single-setting converter.
 */
using Almetia.Core.Serialization.Json.Model.Units;

namespace Almetia.Core.Serialization.Json.Converter;

public static class UnitSettingsConverter
{
    /// <summary>
    /// Null gives null in both overloads, and a null length, area or angle setting likewise stays
    /// null.
    /// </summary>
    public static UnitSettings Convert(Core.Model.Units.UnitSettings? cu)
    {
        if (cu == null)
            return null;
        return new UnitSettings
        {
            UnitSystem = cu.UnitSystem,
            Length = LengthUnitConverter.Converter(cu.Length),
            Area = LengthUnitConverter.Converter(cu.Area),
            Angle = LengthUnitConverter.Converter(cu.Angle),
        };
    }

    public static Core.Model.Units.UnitSettings Convert(UnitSettings cu)
    {
        if (cu == null)
            return null;
        return new Core.Model.Units.UnitSettings()
        {
            UnitSystem = cu.UnitSystem,
            Length = LengthUnitConverter.Converter(cu.Length),
            Area = LengthUnitConverter.Converter(cu.Area),
            Angle = LengthUnitConverter.Converter(cu.Angle),
        };
    }
}
