/*
 * Maps model unit settings between the domain and protobuf forms in both directions. The unit
 * system, area and angle units and notations are cast by numeric value, so those enum pairs must
 * share numbers. Length units are instead matched by name through two switch tables. ToGrpc
 * rejects a null settings object or group, while FromGrpc fills a missing group with Unspecified
 * values and precision 0.
 */
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
  public static class ModelUnitSettingsConverter
  {
    public static ModelUnitSettings ToGrpc(DomainModelUnitSettings settings)
    {
      // Each group is dereferenced below, so a null group is rejected up front instead of failing
      // mid-construction.
      ValidationExtensions.ThrowIfNull(settings, nameof(settings));
      ValidationExtensions.ThrowIfNull(settings.Length, nameof(settings.Length));
      ValidationExtensions.ThrowIfNull(settings.Area, nameof(settings.Area));
      ValidationExtensions.ThrowIfNull(settings.Angle, nameof(settings.Angle));

      return new ModelUnitSettings
      {
        UnitSystem = (UnitSystem)settings.UnitSystem,
        Length = new LengthUnitGroup
        {
          Unit = ToLengthUnit(settings.Length.Unit),
          Notation = (UnitNotation)settings.Length.Notation,
          Precision = settings.Length.Precision,
        },
        Area = new AreaUnitGroup
        {
          Unit = (AreaUnit)settings.Area.Unit,
          Notation = (UnitNotation)settings.Area.Notation,
          Precision = settings.Area.Precision,
        },
        Angle = new AngleUnitGroup
        {
          Unit = (AngleUnit)settings.Angle.Unit,
          Notation = (UnitNotation)settings.Angle.Notation,
          Precision = settings.Angle.Precision,
        },
      };
    }

    /// <summary>
    /// Only the top-level message must be present. Each missing group falls back through ?. and ??
    /// to its defaults.
    /// </summary>
    public static DomainModelUnitSettings FromGrpc(ModelUnitSettings settings)
    {
      ValidationExtensions.ThrowIfNull(settings, nameof(settings));

      return new DomainModelUnitSettings
      {
        UnitSystem = (DomainModelUnitSystem)settings.UnitSystem,
        Length = new DomainModelLengthUnitGroup
        {
          Unit = FromLengthUnit(settings.Length?.Unit ?? LengthUnit.Unspecified),
          Notation = (DomainModelUnitNotation)(settings.Length?.Notation ?? UnitNotation.Unspecified),
          Precision = settings.Length?.Precision ?? 0,
        },
        Area = new DomainModelAreaUnitGroup
        {
          Unit = (DomainModelAreaUnit)(settings.Area?.Unit ?? AreaUnit.Unspecified),
          Notation = (DomainModelUnitNotation)(settings.Area?.Notation ?? UnitNotation.Unspecified),
          Precision = settings.Area?.Precision ?? 0,
        },
        Angle = new DomainModelAngleUnitGroup
        {
          Unit = (DomainModelAngleUnit)(settings.Angle?.Unit ?? AngleUnit.Unspecified),
          Notation = (DomainModelUnitNotation)(settings.Angle?.Notation ?? UnitNotation.Unspecified),
          Precision = settings.Angle?.Precision ?? 0,
        },
      };
    }

    /// <summary>
    /// Any domain unit not listed, including None, becomes LengthUnit.Unspecified.
    /// </summary>
    private static LengthUnit ToLengthUnit(DomainUnit unit)
    {
      switch (unit)
      {
        case DomainUnit.Millimeter:
          return LengthUnit.Millimeter;
        case DomainUnit.Centimeter:
          return LengthUnit.Centimeter;
        case DomainUnit.Meter:
          return LengthUnit.Meter;
        case DomainUnit.Kilometer:
          return LengthUnit.Kilometer;
        case DomainUnit.Inch:
          return LengthUnit.Inch;
        case DomainUnit.Foot:
          return LengthUnit.Foot;
        case DomainUnit.Yard:
          return LengthUnit.Yard;
        case DomainUnit.Mile:
          return LengthUnit.Mile;
        default:
          return LengthUnit.Unspecified;
      }
    }

    /// <summary>
    /// This is the reverse of ToLengthUnit, so the eight named units round-trip. Unspecified and
    /// any unknown value become DomainUnit.None.
    /// </summary>
    private static DomainUnit FromLengthUnit(LengthUnit unit)
    {
      switch (unit)
      {
        case LengthUnit.Millimeter:
          return DomainUnit.Millimeter;
        case LengthUnit.Centimeter:
          return DomainUnit.Centimeter;
        case LengthUnit.Meter:
          return DomainUnit.Meter;
        case LengthUnit.Kilometer:
          return DomainUnit.Kilometer;
        case LengthUnit.Inch:
          return DomainUnit.Inch;
        case LengthUnit.Foot:
          return DomainUnit.Foot;
        case LengthUnit.Yard:
          return DomainUnit.Yard;
        case LengthUnit.Mile:
          return DomainUnit.Mile;
        default:
          return DomainUnit.None;
      }
    }
  }
}
