/*
 * Copies a single unit setting (its notation, precision and unit) between the core and JSON
 * models. UnitSettingsConverter uses it for length, area and angle alike.
 */
using Almetia.Core.Serialization.Json.Model.Units;

namespace Almetia.Core.Serialization.Json.Converter;

public static class LengthUnitConverter
{
    public static Model.Units.UnitSetting Converter(Core.Model.Units.UnitSetting cl)
    {
        // Null in gives null out, so an absent setting stays absent in either direction.
        if (cl == null)
            return null;
        return new UnitSetting
        {
            Notation = cl.Notation,
            Precision = cl.Precision,
            Unit = cl.Unit
        };
    }

    public static Core.Model.Units.UnitSetting Converter(Model.Units.UnitSetting cl)
    {
        if (cl == null)
            return null;
        return new Core.Model.Units.UnitSetting
        {
            Notation = cl.Notation,
            Precision = cl.Precision,
            Unit = cl.Unit
        };
    }
}
