/*
 * Lists detail levels as a protobuf enum. Each number is the value sent on the wire and each
 * OriginalName string is its JSON name, so changing either breaks data already written.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.External.V1 {

  public enum RevitDetailLevel {
    [pbr::OriginalName("REVIT_DETAIL_LEVEL_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("REVIT_DETAIL_LEVEL_COARSE")] Coarse = 1,
    [pbr::OriginalName("REVIT_DETAIL_LEVEL_MEDIUM")] Medium = 2,
    [pbr::OriginalName("REVIT_DETAIL_LEVEL_FINE")] Fine = 3,
    /// <summary>
    /// Undefined (4) is its own value, separate from Unspecified (0), which is what an unset field
    /// reads back as.
    /// </summary>
    [pbr::OriginalName("REVIT_DETAIL_LEVEL_UNDEFINED")] Undefined = 4,
  }

}

#endregion Designer generated code
