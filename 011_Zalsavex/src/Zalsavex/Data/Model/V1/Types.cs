/*
 * Defines protobuf enums for measurement units and how they are shown: angle, area and length
 * units, fractional or decimal notation, and imperial or metric system. The numbers are wire
 * values and the OriginalName strings are JSON names. Zero is the unset value in every enum here.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Model.V1 {

  public enum AngleUnit {
    [pbr::OriginalName("ANGLE_UNIT_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("ANGLE_UNIT_RADIAN")] Radian = 1,
    [pbr::OriginalName("ANGLE_UNIT_DEGREE")] Degree = 2,
  }

  /// <summary>
  /// The area numbers mirror LengthUnit, from SquareMillimeter and Millimeter both at 1 up to
  /// SquareMile and Mile both at 8. A cast between the two enums therefore pairs each unit with its
  /// square only while both lists keep the same numbering.
  /// </summary>
  public enum AreaUnit {
    [pbr::OriginalName("AREA_UNIT_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("AREA_UNIT_SQUARE_MILLIMETER")] SquareMillimeter = 1,
    [pbr::OriginalName("AREA_UNIT_SQUARE_CENTIMETER")] SquareCentimeter = 2,
    [pbr::OriginalName("AREA_UNIT_SQUARE_METER")] SquareMeter = 3,
    [pbr::OriginalName("AREA_UNIT_SQUARE_KILOMETER")] SquareKilometer = 4,
    [pbr::OriginalName("AREA_UNIT_SQUARE_INCH")] SquareInch = 5,
    [pbr::OriginalName("AREA_UNIT_SQUARE_FOOT")] SquareFoot = 6,
    [pbr::OriginalName("AREA_UNIT_SQUARE_YARD")] SquareYard = 7,
    [pbr::OriginalName("AREA_UNIT_SQUARE_MILE")] SquareMile = 8,
  }

  public enum LengthUnit {
    [pbr::OriginalName("LENGTH_UNIT_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("LENGTH_UNIT_MILLIMETER")] Millimeter = 1,
    [pbr::OriginalName("LENGTH_UNIT_CENTIMETER")] Centimeter = 2,
    [pbr::OriginalName("LENGTH_UNIT_METER")] Meter = 3,
    [pbr::OriginalName("LENGTH_UNIT_KILOMETER")] Kilometer = 4,
    [pbr::OriginalName("LENGTH_UNIT_INCH")] Inch = 5,
    [pbr::OriginalName("LENGTH_UNIT_FOOT")] Foot = 6,
    [pbr::OriginalName("LENGTH_UNIT_YARD")] Yard = 7,
    [pbr::OriginalName("LENGTH_UNIT_MILE")] Mile = 8,
  }

  /// <summary>
  /// UnitNotation and UnitSystem are separate enums, and nothing here links Fractional to Imperial
  /// or Decimal to Metric.
  /// </summary>
  public enum UnitNotation {
    [pbr::OriginalName("UNIT_NOTATION_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("UNIT_NOTATION_FRACTIONAL")] Fractional = 1,
    [pbr::OriginalName("UNIT_NOTATION_DECIMAL")] Decimal = 2,
  }

  public enum UnitSystem {
    [pbr::OriginalName("UNIT_SYSTEM_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("UNIT_SYSTEM_IMPERIAL")] Imperial = 1,
    [pbr::OriginalName("UNIT_SYSTEM_METRIC")] Metric = 2,
  }

}

#endregion Designer generated code
