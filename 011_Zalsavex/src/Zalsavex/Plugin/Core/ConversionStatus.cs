/*
 * Conversion outcome. Success has the value zero, so it is the default for uninitialized values.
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
