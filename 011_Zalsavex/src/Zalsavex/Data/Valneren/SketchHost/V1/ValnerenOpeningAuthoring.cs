/*
 * Defines protobuf enums for openings: the plane a void is cut in and how a wall opening is
 * embedded. The numbers are wire values and the OriginalName strings are JSON text.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Valneren.SketchHost.V1 {

  public enum OpeningVoidPlane {
    [pbr::OriginalName("OPENING_VOID_PLANE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("OPENING_VOID_PLANE_HORIZONTAL_PLAN")] HorizontalPlan = 1,
    [pbr::OriginalName("OPENING_VOID_PLANE_WALL_ELEVATION")] WallElevation = 2,
  }

  /// <summary>
  /// The numbering matches OpeningVoidPlane: 1 is the plan case and 2 is the elevation case in both
  /// enums.
  /// </summary>
  public enum WallOpeningEmbedding {
    [pbr::OriginalName("WALL_OPENING_EMBEDDING_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("WALL_OPENING_EMBEDDING_PLAN_FOOTPRINT")] PlanFootprint = 1,
    [pbr::OriginalName("WALL_OPENING_EMBEDDING_ELEVATION_FACE")] ElevationFace = 2,
  }

}

#endregion Designer generated code
