using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Utilities;

/// <summary>
/// The parts of a model's unit settings that follow from its length unit, the same for every host.
/// </summary>
public static partial class ModelUnitSettingsMapper
{
    /// <summary>Inches, feet, yards and miles are imperial; the metric lengths metric; no unit unspecified.</summary>
    public static DomainModelUnitSystem ResolveUnitSystem(DomainUnit lengthUnit) => lengthUnit switch
    {
        DomainUnit.Inch or DomainUnit.Foot or DomainUnit.Yard or DomainUnit.Mile => DomainModelUnitSystem.Imperial,
        DomainUnit.Millimeter or DomainUnit.Centimeter or DomainUnit.Meter or DomainUnit.Kilometer => DomainModelUnitSystem.Metric,
        _ => DomainModelUnitSystem.Unspecified
    };

    /// <summary>The square of the length unit.</summary>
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
        _ => DomainModelAreaUnit.Unspecified
    };
}
