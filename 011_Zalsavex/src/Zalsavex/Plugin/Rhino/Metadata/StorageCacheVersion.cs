/*
 * Latest shares value 1 with V1_0, so converting 1 back to a name may yield either.
 */
namespace Zalsavex.Plugin.Rhino.Metadata
{
    public enum StorageCacheVersion
    {
        V1_0 = 1,

        Latest = 1
    }
}
