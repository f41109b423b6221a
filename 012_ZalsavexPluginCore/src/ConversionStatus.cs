
/*
 * Result levels a conversion can end with: Success, Warning, Error.
 */
namespace Zalsavex.Plugin.Core {
    public enum ConversionStatus {
        Success,
        Warning,
        Error
    }
}
