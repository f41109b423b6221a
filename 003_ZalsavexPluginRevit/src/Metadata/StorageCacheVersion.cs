namespace Zalsavex.Plugin.Revit.Metadata;

/// <summary>
/// This value represents the version of the data format stored on the container asset.
/// </summary>
public enum StorageCacheVersion
{
  /// <summary>
  /// Latest aliases the newest version. Add new versions above it and repoint it.
  /// </summary>
  V1_0 = 1,
  Latest = V1_0,
}
