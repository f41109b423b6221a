/*
 * Kinds of conversion the core distinguishes: General, Sheets, UpdateAsset.
 */
namespace Zalsavex.Plugin.Core {
    public enum ConversionType {
        General,
        Sheets,
        UpdateAsset
    }
}
