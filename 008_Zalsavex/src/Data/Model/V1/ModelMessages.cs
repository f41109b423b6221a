#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Model.V1 {

#region Enums
/// <summary>
/// Zero means no unit was sent, and nothing here makes radians or degrees the fallback.
/// </summary>
public enum AngleUnit {
  [pbr::OriginalName("ANGLE_UNIT_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("ANGLE_UNIT_RADIAN")] Radian = 1,
  [pbr::OriginalName("ANGLE_UNIT_DEGREE")] Degree = 2,
}

/// <summary>
/// SquareMillimeter through SquareMile currently use 1 to 8 in the same order as Millimeter through
/// Mile in LengthUnit. Renumbering one enum breaks that pairing.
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

/// <summary>
/// Each entry carries its own outcome. Unspecified, the unset default, counts as neither success
/// nor failure.
/// </summary>
public enum Geometry2dEntryStatus {
  [pbr::OriginalName("GEOMETRY2D_ENTRY_STATUS_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("GEOMETRY2D_ENTRY_STATUS_SUCCEEDED")] Succeeded = 1,
  [pbr::OriginalName("GEOMETRY2D_ENTRY_STATUS_FAILED")] Failed = 2,
}

public enum Geometry2dEntryType {
  [pbr::OriginalName("GEOMETRY2D_ENTRY_TYPE_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("GEOMETRY2D_ENTRY_TYPE_DETAIL")] Detail = 1,
  [pbr::OriginalName("GEOMETRY2D_ENTRY_TYPE_MODEL")] Model = 2,
}

public enum JoinEndpointKind {
  [pbr::OriginalName("JOIN_ENDPOINT_KIND_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("JOIN_ENDPOINT_KIND_START")] Start = 1,
  [pbr::OriginalName("JOIN_ENDPOINT_KIND_END")] End = 2,
  /// <summary>
  /// corresponds to domain joins
  /// </summary>
  [pbr::OriginalName("JOIN_ENDPOINT_KIND_CURVE")] Curve = 3,
}

/// <summary>
/// Butt is the only join kind. Any other number received still casts to JoinKind but matches no
/// member.
/// </summary>
public enum JoinKind {
  [pbr::OriginalName("JOIN_KIND_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("JOIN_KIND_BUTT")] Butt = 1,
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

public enum ParameterMode {
  [pbr::OriginalName("PARAMETER_MODE_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("PARAMETER_MODE_DRIVING")] Driving = 1,
  [pbr::OriginalName("PARAMETER_MODE_PASSTHROUGH")] Passthrough = 2,
}

/// <summary>
/// Operand order matters for Sub and Div. With a = 6 and b = 2, Sub gives 4 and Div gives 3.
/// Swapped, they give -4 and about 0.33.
/// </summary>
public enum ParametricOperator {
  [pbr::OriginalName("PARAMETRIC_OPERATOR_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// a + b
  /// </summary>
  [pbr::OriginalName("PARAMETRIC_OPERATOR_ADD")] Add = 1,
  /// <summary>
  /// a - b
  /// </summary>
  [pbr::OriginalName("PARAMETRIC_OPERATOR_SUB")] Sub = 2,
  /// <summary>
  /// a * b
  /// </summary>
  [pbr::OriginalName("PARAMETRIC_OPERATOR_MUL")] Mul = 3,
  /// <summary>
  /// a / b
  /// </summary>
  [pbr::OriginalName("PARAMETRIC_OPERATOR_DIV")] Div = 4,
  /// <summary>
  /// min(a, b)
  /// </summary>
  [pbr::OriginalName("PARAMETRIC_OPERATOR_MIN")] Min = 5,
  /// <summary>
  /// max(a, b)
  /// </summary>
  [pbr::OriginalName("PARAMETRIC_OPERATOR_MAX")] Max = 6,
}

/// <summary>
/// Unspecified, the unset default, is distinct from Valid. A map reads as Valid only when that
/// value was sent.
/// </summary>
public enum ReferenceGeometryParameterMapValidityStatus {
  /// <summary>
  /// The validity status is unspecified.
  /// </summary>
  [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAP_VALIDITY_STATUS_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// The parameter map is valid.
  /// </summary>
  [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAP_VALIDITY_STATUS_VALID")] Valid = 1,
  /// <summary>
  /// The parameter map is invalid.
  /// </summary>
  [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAP_VALIDITY_STATUS_INVALID")] Invalid = 2,
}

public enum ReferenceGeometryParameterMappingKind {
  /// <summary>
  /// The mapping kind is unspecified.
  /// </summary>
  [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAPPING_KIND_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// The reference geometry has no local center, spline, or axis. It maps to geometry with no equivalent.
  /// </summary>
  [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAPPING_KIND_LINEAR")] Linear = 1,
  /// <summary>
  /// The reference geometry has a local center that maps to that of a different kind of local geometry.
  /// </summary>
  [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAPPING_KIND_ANGULAR")] Angular = 2,
  /// <summary>
  /// The reference geometry has a local spline that maps to that of a different kind of local geometry.
  /// </summary>
  [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAPPING_KIND_RADIAL")] Radial = 3,
}

/// <summary>
/// Notation is a separate enum from UnitSystem. The member comments are examples of each notation,
/// not a fixed mapping of units.
/// </summary>
public enum UnitNotation {
  [pbr::OriginalName("UNIT_NOTATION_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// inch, speed = meter / second
  /// </summary>
  [pbr::OriginalName("UNIT_NOTATION_FRACTIONAL")] Fractional = 1,
  /// <summary>
  /// centimeter, speed = kilometer / hour
  /// </summary>
  [pbr::OriginalName("UNIT_NOTATION_DECIMAL")] Decimal = 2,
}

/// <summary>
/// Zero is Unspecified, so an unset system is neither Imperial nor Metric.
/// </summary>
public enum UnitSystem {
  [pbr::OriginalName("UNIT_SYSTEM_UNSPECIFIED")] Unspecified = 0,
  /// <summary>
  /// English/Imperial system
  /// </summary>
  [pbr::OriginalName("UNIT_SYSTEM_IMPERIAL")] Imperial = 1,
  /// <summary>
  /// International System of Units
  /// </summary>
  [pbr::OriginalName("UNIT_SYSTEM_METRIC")] Metric = 2,
}

#endregion

}

#endregion Designer generated code
