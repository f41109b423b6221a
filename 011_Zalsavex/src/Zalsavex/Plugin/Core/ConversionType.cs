/*
 * Selects general or sheet conversion. General is the zero default.
 */
namespace Zalsavex.Plugin.Core
{
    public enum ConversionType
    {
        General,
        Sheets
    }
}
