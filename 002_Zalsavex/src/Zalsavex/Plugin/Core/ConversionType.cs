/*
 * Which kind of conversion runs: general (0) or sheets (1).
 */
namespace Zalsavex.Plugin.Core
{
    public enum ConversionType
    {
        General = 0,
        Sheets = 1
    }
}
