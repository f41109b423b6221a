/*
 * Declares two protobuf enums for openings: the plane a void is cut in (horizontal plan or wall
 * elevation) and how a wall opening is embedded (plan footprint or elevation face).
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Valneren.SketchHost.V1 {

#region Enums
public enum OpeningVoidPlane {
  [pbr::OriginalName("OPENING_VOID_PLANE_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("OPENING_VOID_PLANE_HORIZONTAL_PLAN")] HorizontalPlan = 1,
  [pbr::OriginalName("OPENING_VOID_PLANE_WALL_ELEVATION")] WallElevation = 2,
}

/// <summary>
/// Numbers match OpeningVoidPlane, with 1 plan-based and 2 elevation-based, yet C# needs an
/// explicit cast between the two types.
/// </summary>
public enum WallOpeningEmbedding {
  [pbr::OriginalName("WALL_OPENING_EMBEDDING_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("WALL_OPENING_EMBEDDING_PLAN_FOOTPRINT")] PlanFootprint = 1,
  [pbr::OriginalName("WALL_OPENING_EMBEDDING_ELEVATION_FACE")] ElevationFace = 2,
}

#endregion

}

#endregion Designer generated code
