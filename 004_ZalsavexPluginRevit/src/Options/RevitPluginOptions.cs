/*
 * Holds the plugin's publish flags. RoomBoundaryOptions starts as a fresh instance, so it is
 * non-null unless it is replaced.
 */
namespace Zalsavex.Plugin.Revit.Options;

public class RevitPluginOptions {
  public bool PublishRoomBoundaries { get; set; }
  public bool PublishLinkedImages { get; set; }
  public bool NativeGeometryExport { get; set; }
  public RoomBoundaryOptions RoomBoundaryOptions { get; set; } = new();
}

public class RoomBoundaryOptions {
  public bool StoreFreeBoundaryFaces { get; set; }
}
