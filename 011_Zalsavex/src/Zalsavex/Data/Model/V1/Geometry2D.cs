/*
 * Defines protobuf enums for 2D geometry records: the outcome and kind of each entry, how curves
 * join and at which endpoint, whether a parameter drives or passes through, the arithmetic
 * operators of parametric expressions, and the validity and kind of reference-geometry parameter
 * maps. The numbers are wire values and the OriginalName strings are the JSON names, so both must
 * stay fixed.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Model.V1 {

  /// <summary>
  /// An entry whose status was never set reads back as Unspecified (0), not as Succeeded or Failed.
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
    [pbr::OriginalName("JOIN_ENDPOINT_KIND_CURVE")] Curve = 3,
  }

  /// <summary>
  /// Butt (1) is the only named join. Any other nonzero number read from the wire keeps its integer
  /// value without a name.
  /// </summary>
  public enum JoinKind {
    [pbr::OriginalName("JOIN_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("JOIN_KIND_BUTT")] Butt = 1,
  }

  public enum ParameterMode {
    [pbr::OriginalName("PARAMETER_MODE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PARAMETER_MODE_DRIVING")] Driving = 1,
    [pbr::OriginalName("PARAMETER_MODE_PASSTHROUGH")] Passthrough = 2,
  }

  /// <summary>
  /// For example, Mul is carried as 3 and is named PARAMETRIC_OPERATOR_MUL in JSON. The enum only
  /// identifies each operator and does not define how it is applied.
  /// </summary>
  public enum ParametricOperator {
    [pbr::OriginalName("PARAMETRIC_OPERATOR_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("PARAMETRIC_OPERATOR_ADD")] Add = 1,
    [pbr::OriginalName("PARAMETRIC_OPERATOR_SUB")] Sub = 2,
    [pbr::OriginalName("PARAMETRIC_OPERATOR_MUL")] Mul = 3,
    [pbr::OriginalName("PARAMETRIC_OPERATOR_DIV")] Div = 4,
    [pbr::OriginalName("PARAMETRIC_OPERATOR_MIN")] Min = 5,
    [pbr::OriginalName("PARAMETRIC_OPERATOR_MAX")] Max = 6,
  }

  /// <summary>
  /// There are three states: an unset map status reads as Unspecified (0), which is neither Valid
  /// nor Invalid.
  /// </summary>
  public enum ReferenceGeometryParameterMapValidityStatus {
    [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAP_VALIDITY_STATUS_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAP_VALIDITY_STATUS_VALID")] Valid = 1,
    [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAP_VALIDITY_STATUS_INVALID")] Invalid = 2,
  }

  public enum ReferenceGeometryParameterMappingKind {
    [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAPPING_KIND_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAPPING_KIND_LINEAR")] Linear = 1,
    [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAPPING_KIND_ANGULAR")] Angular = 2,
    [pbr::OriginalName("REFERENCE_GEOMETRY_PARAMETER_MAPPING_KIND_RADIAL")] Radial = 3,
  }

}

#endregion Designer generated code
