/*
 * Outcome of converting or publishing one item: success, warning or error.
 */
namespace Zalsavex.Plugin.Core
{
    public enum ConversionStatus
    {
        Success,
        Warning,
        Error
    }
}
