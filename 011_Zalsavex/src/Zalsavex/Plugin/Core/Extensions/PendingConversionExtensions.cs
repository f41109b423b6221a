using Zalsavex.Plugin.Core.Conversions.Interfaces;

namespace Zalsavex.Plugin.Core.Extensions;

/// <summary>
/// Provides extension methods for <see cref="IPendingConversion"/>.
/// </summary>
public static class PendingConversionExtensions
{
  /// <summary>
  /// Determines whether the pending conversion is of the specified type.
  /// </summary>
  /// <typeparam name="T">The type to compare.</typeparam>
  /// <param name="pc">The pending conversion to check.</param>
  /// <returns><see langword="true"/> if the pending conversion is of the specified <see cref="Type"/>; <see langword="false"/> otherwise.</returns>
  public static bool IsType<T>(this IPendingConversion pc)
    where T : IPendingConversion
  {
    pc.ThrowIfNull(nameof(pc));

    // This is an exact type match. Subclasses of T and other implementers return false.
    return pc.GetType() == typeof(T);
  }
}
