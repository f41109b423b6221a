using Zalsavex.Plugin.Core.Conversions.Interfaces;

namespace Zalsavex.Plugin.Core.Extensions
{
    public static class PendingConversionExtensions
    {
        /// <summary>
        /// Determines whether the given <see cref="IPendingConversion"/> instance is of the specified type.
        /// </summary>
        public static bool IsType<T>(this IPendingConversion pc) where T : IPendingConversion
        {
            pc.ThrowIfNull(nameof(pc));
            // Compares exact runtime types, so a subclass of T returns false.
            return pc.GetType() == typeof(T);
        }
    }
}
