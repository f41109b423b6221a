/*
 * Declares two protobuf enums for spatial data: the kind of space a topology describes (room,
 * space or area) and the kind of element that bounds it (a physical wall or column, or a line).
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Valneren.Spatial.V1 {

#region Enums
/// <summary>
/// Values 1 and 2 are physical elements, while 3 and 4 are line kinds.
/// </summary>
public enum BoundingElementKind {
  [pbr::OriginalName("BOUNDING_ELEMENT_KIND_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("BOUNDING_ELEMENT_KIND_PHYSICAL_WALL")] PhysicalWall = 1,
  [pbr::OriginalName("BOUNDING_ELEMENT_KIND_PHYSICAL_COLUMN")] PhysicalColumn = 2,
  [pbr::OriginalName("BOUNDING_ELEMENT_KIND_SEPARATION_LINE")] SeparationLine = 3,
  [pbr::OriginalName("BOUNDING_ELEMENT_KIND_AREA_BOUNDARY_LINE")] AreaBoundaryLine = 4,
}

/// <summary>
/// An unset kind reads as Unspecified, value 0.
/// </summary>
public enum TopologyKind {
  [pbr::OriginalName("TOPOLOGY_KIND_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("TOPOLOGY_KIND_ROOM")] Room = 1,
  [pbr::OriginalName("TOPOLOGY_KIND_SPACE")] Space = 2,
  [pbr::OriginalName("TOPOLOGY_KIND_AREA")] Area = 3,
}

#endregion

}

#endregion Designer generated code
