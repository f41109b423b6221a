using Zalsavex.Plugin.Core.Models.Proxy;
using Zalsavex.Plugin.Core.Validation;

namespace Zalsavex.Plugin.Core {
    /// <summary>
    /// Severity of a conversion result, ordered from best to worst.
    /// </summary>
    public enum ConversionStatus {
        Success,
        Warning,
        Error
    }
}
