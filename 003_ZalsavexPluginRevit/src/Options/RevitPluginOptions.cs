/*
 * Plugin option flags, all off by default. Room boundary settings sit in a nested options object
 * that is created non-null.
 */
namespace Zalsavex.Plugin.Revit.Options;

public class RevitPluginOptions
{
    public bool PublishRoomBoundaries { get; set; } = false;

    public bool PublishLinkedImages { get; set; } = false;

    public RoomBoundaryOptions RoomBoundaryOptions { get; set; } = new RoomBoundaryOptions();

    public bool NativeGeometryExport { get; set; } = false;
}

public class RoomBoundaryOptions
{
    public bool StoreFreeBoundaryFaces { get; set; } = false;
}
