/*
 * Declares three protobuf enums for tags: which category of element a tag belongs to, whether a
 * tag field holds text or an image, and whether that field's content is static or dynamic.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Tag.V1 {

#region Enums
/// <summary>
/// Each member's OriginalName attribute holds the proto enum name, which protobuf reflection and
/// JSON formatting use in place of the C# name.
/// </summary>
public enum TagCategory {
  [pbr::OriginalName("TAG_CATEGORY_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("TAG_CATEGORY_GENERIC")] Generic = 1,
  [pbr::OriginalName("TAG_CATEGORY_DOOR")] Door = 2,
  [pbr::OriginalName("TAG_CATEGORY_ROOM")] Room = 3,
  [pbr::OriginalName("TAG_CATEGORY_GRID")] Grid = 4,
  [pbr::OriginalName("TAG_CATEGORY_TITLE_BLOCK")] TitleBlock = 5,
  [pbr::OriginalName("TAG_CATEGORY_VIEW")] View = 6,
  [pbr::OriginalName("TAG_CATEGORY_LEVEL")] Level = 7,
}

public enum TagFieldKind {
  [pbr::OriginalName("TAG_FIELD_KIND_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("TAG_FIELD_KIND_TEXT")] Text = 1,
  [pbr::OriginalName("TAG_FIELD_KIND_IMAGE")] Image = 2,
}

/// <summary>
/// An unset mode reads as Unspecified, value 0.
/// </summary>
public enum TagFieldMode {
  [pbr::OriginalName("TAG_FIELD_MODE_UNSPECIFIED")] Unspecified = 0,
  [pbr::OriginalName("TAG_FIELD_MODE_STATIC")] Static = 1,
  [pbr::OriginalName("TAG_FIELD_MODE_DYNAMIC")] Dynamic = 2,
}

#endregion

}

#endregion Designer generated code
