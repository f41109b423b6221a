using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Utilities;

/// <summary>
/// The rules that the host-specific unit mappers share: the unit system a length unit belongs to, and the area unit
/// that goes with a length unit.
/// </summary>
public static class ModelUnitSettingsMapper
{
    public static DomainModelUnitSystem ResolveUnitSystem(DomainUnit lengthUnit) => lengthUnit switch
    {
        DomainUnit.Inch or DomainUnit.Foot or DomainUnit.Yard or DomainUnit.Mile => DomainModelUnitSystem.Imperial,
        DomainUnit.Millimeter or DomainUnit.Centimeter or DomainUnit.Meter or DomainUnit.Kilometer => DomainModelUnitSystem.Metric,
        _ => DomainModelUnitSystem.Unspecified,
    };

    public static DomainModelAreaUnit MapAreaUnit(DomainUnit lengthUnit) => lengthUnit switch
    {
        DomainUnit.Millimeter => DomainModelAreaUnit.SquareMillimeter,
        DomainUnit.Centimeter => DomainModelAreaUnit.SquareCentimeter,
        DomainUnit.Meter => DomainModelAreaUnit.SquareMeter,
        DomainUnit.Kilometer => DomainModelAreaUnit.SquareKilometer,
        DomainUnit.Inch => DomainModelAreaUnit.SquareInch,
        DomainUnit.Foot => DomainModelAreaUnit.SquareFoot,
        DomainUnit.Yard => DomainModelAreaUnit.SquareYard,
        DomainUnit.Mile => DomainModelAreaUnit.SquareMile,
        _ => DomainModelAreaUnit.Unspecified,
    };
}
