namespace Zalsavex.Plugin.Rhino.Metadata;

public enum StorageCacheVersion
{
    /// <summary>
    /// Latest shares the value 1 with V1_0; raise it when a new version is added.
    /// </summary>
    V1_0 = 1,

    /// <summary>
    /// Latest cache version.
    /// </summary>
    Latest = 1,
}
