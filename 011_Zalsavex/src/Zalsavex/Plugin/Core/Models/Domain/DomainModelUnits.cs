/*
 * Model unit settings for system, angle, area unit and notation. Each enum starts with Unspecified
 * at zero, so an uninitialized value reads as Unspecified.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public enum DomainModelUnitSystem
{
    Unspecified,

    Imperial,

    Metric,
}

public enum DomainModelAngleUnit
{
    Unspecified,

    Radian,

    Degree,
}

public enum DomainModelAreaUnit
{
    Unspecified,

    SquareMillimeter,

    SquareCentimeter,

    SquareMeter,

    SquareKilometer,

    SquareInch,

    SquareFoot,

    SquareYard,

    SquareMile,
}

public enum DomainModelUnitNotation
{
    Unspecified,

    Fractional,

    Decimal,
}
