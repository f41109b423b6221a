/*
 * Builds the gRPC ModelUnitSettings message from domain unit settings. ToGrpc checks the settings
 * and their length, area and angle groups for null, then copies each group field by field. Only
 * the length unit goes through an enum mapping; area and angle units, along with all notations and
 * precisions, are assigned as they are.
 */
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class ModelUnitSettingsConverter
{
    public static ModelUnitSettings ToGrpc(DomainModelUnitSettings settings)
    {
        // The groups are checked here, before the object initializer below reads their members.
        settings.ThrowIfNull(nameof(settings));
        settings.Length.ThrowIfNull(nameof(settings.Length));
        settings.Area.ThrowIfNull(nameof(settings.Area));
        settings.Angle.ThrowIfNull(nameof(settings.Angle));

        return new ModelUnitSettings
        {
            UnitSystem = settings.UnitSystem,
            Length = new LengthUnitGroup
            {
                Unit = ToLengthUnit(settings.Length.Unit),
                Notation = settings.Length.Notation,
                Precision = settings.Length.Precision
            },
            Area = new AreaUnitGroup
            {
                Unit = settings.Area.Unit,
                Notation = settings.Area.Notation,
                Precision = settings.Area.Precision
            },
            Angle = new AngleUnitGroup
            {
                Unit = settings.Angle.Unit,
                Notation = settings.Angle.Notation,
                Precision = settings.Angle.Precision
            }
        };
    }

    /// <summary>
    /// Each named domain length unit maps to its wire value, and any other value, including
    /// DomainUnit.Unknown, becomes LengthUnit.Unspecified.
    /// </summary>
    private static LengthUnit ToLengthUnit(DomainUnit unit) =>
        unit switch
        {
            DomainUnit.Millimeters => LengthUnit.Mm,
            DomainUnit.Centimeters => LengthUnit.Cm,
            DomainUnit.Decimeters => LengthUnit.Dm,
            DomainUnit.Meters => LengthUnit.M,
            DomainUnit.Kilometers => LengthUnit.Km,
            DomainUnit.Inches => LengthUnit.In,
            DomainUnit.InternationalFeet => LengthUnit.FtInternational,
            DomainUnit.UssFeet => LengthUnit.FtUs,
            DomainUnit.Yards => LengthUnit.Yd,
            _ => LengthUnit.Unspecified
        };

    /// <summary>
    /// Reverse of ToLengthUnit; any LengthUnit without a case here, Unspecified included, maps to
    /// DomainUnit.Unknown.
    /// </summary>
    private static DomainUnit FromLengthUnit(LengthUnit unit) =>
        unit switch
        {
            LengthUnit.Cm => DomainUnit.Centimeters,
            LengthUnit.Dm => DomainUnit.Decimeters,
            LengthUnit.M => DomainUnit.Meters,
            LengthUnit.Km => DomainUnit.Kilometers,
            LengthUnit.In => DomainUnit.Inches,
            LengthUnit.FtInternational => DomainUnit.InternationalFeet,
            LengthUnit.FtUs => DomainUnit.UssFeet,
            LengthUnit.Yd => DomainUnit.Yards,
            _ => DomainUnit.Unknown
        };
}
