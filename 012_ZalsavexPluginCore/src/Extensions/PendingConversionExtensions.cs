/*
 * Tests whether a pending conversion's runtime type is exactly T, so a subclass of T gives false;
 * null throws.
 */
using Zalsavex.Plugin.Core.Conversions.Interfaces;

namespace Zalsavex.Plugin.Core.Extensions;

public static class PendingConversionExtensions
{
    public static bool IsType<T>(this IPendingConversion pc) where T : IPendingConversion
    {
        ValidationExtensions.ThrowIfNull(pc, nameof(pc));
        return pc.GetType() == typeof(T);
    }
}
