using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

public static class UnitConverter
{
    /// <summary>
    /// Units are matched by name, not numeric value, so the two enums may be ordered differently;
    /// any unit without a case becomes None.
    /// </summary>
    public static DomainUnit ToDomain(Unit unit) => unit switch
    {
        Unit.Millimeter => DomainUnit.Millimeter,
        Unit.Centimeter => DomainUnit.Centimeter,
        Unit.Meter => DomainUnit.Meter,
        Unit.Kilometer => DomainUnit.Kilometer,
        Unit.Inch => DomainUnit.Inch,
        Unit.Foot => DomainUnit.Foot,
        Unit.Yard => DomainUnit.Yard,
        Unit.Mile => DomainUnit.Mile,
        _ => DomainUnit.None
    };

    /// <summary>
    /// A unit added to one enum needs a case in both switches, or it maps to None without any
    /// error.
    /// </summary>
    public static Unit ToAlmetia(this DomainUnit unit) => unit switch
    {
        DomainUnit.Millimeter => Unit.Millimeter,
        DomainUnit.Centimeter => Unit.Centimeter,
        DomainUnit.Meter => Unit.Meter,
        DomainUnit.Kilometer => Unit.Kilometer,
        DomainUnit.Inch => Unit.Inch,
        DomainUnit.Foot => Unit.Foot,
        DomainUnit.Yard => Unit.Yard,
        DomainUnit.Mile => Unit.Mile,
        _ => Unit.None
    };
}
