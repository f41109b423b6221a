/*
 * Tolerance-based comparisons for double, nullable double and float values, plus a finiteness
 * check. The absolute-tolerance methods all build on IsEqualTo and use ComparePrecision unless a
 * precision is passed. AlmostEquals instead scales its margin by the larger magnitude.
 */
using System;

namespace Zalsavex.Plugin.Core;

public static class MathExtensions
{
    public const double ComparePrecision = 1e-10;

    /// <summary>
    /// Returns false for NaN and for either infinity.
    /// </summary>
    public static bool IsFinite(this double thisValue)
    {
        return !(double.IsNaN(thisValue) || double.IsInfinity(thisValue));
    }

    /// <summary>
    /// Checks whether two floating-point values are equal within a specified precision.
    /// </summary>
    public static bool IsEqualTo(this double thisValue, double value, double precision = ComparePrecision)
    {
        // A precision of zero asks for exact equality. A negative precision falls back to
        // ComparePrecision. A positive precision uses a strict less-than, so 1.0 against 1.0 +
        // 1e-11 gives 1e-11 < 1e-10, which is true. A difference of exactly the precision is not
        // equal, and NaN on either side is never equal.
        return precision != 0
            ? Math.Abs(thisValue - value) < (precision > 0 ? precision : ComparePrecision)
            : thisValue == value;
    }

    /// <summary>
    /// Checks whether two floating-point values (maybe null) are equal within a specified precision.
    /// </summary>
    public static bool IsEqualTo(this double? thisValue, double? value, double precision = ComparePrecision)
    {
        // When both sides hold values, the double overload is used. Otherwise, two nulls compare
        // equal and a null never equals a value.
        return thisValue.HasValue && value.HasValue
            ? thisValue.Value.IsEqualTo(value.Value, precision)
            : thisValue == value;
    }

    /// <summary>
    /// Checks whether two floating-point values are equal within a specified precision.
    /// </summary>
    public static bool IsEqualTo(this float thisValue, float value, double precision = ComparePrecision)
    {
        // The float difference is promoted to double before it is compared with the precision.
        return precision != 0
            ? Math.Abs(thisValue - value) < (precision > 0 ? precision : ComparePrecision)
            : thisValue == value;
    }

    public static bool AlmostEquals(this double thisValue, double value, double margin = ComparePrecision)
    {
        // The tolerance is relative. For 1000 and 1000.0000001 it is 1000 × 1e-10 = 1e-7, and the
        // difference of about 1e-7 passes. Two zeros pass because 0 ≤ 0, but 0 against 1e-20 fails
        // because the tolerance is 0.
        var tolerance = Math.Max(Math.Abs(thisValue), Math.Abs(value)) * margin;
        return Math.Abs(thisValue - value) <= tolerance;
    }

    public static bool IsGreaterOrEqualTo(this double thisValue, double value, double precision = ComparePrecision)
    {
        return IsEqualTo(thisValue, value, precision) || thisValue > value;
    }

    public static bool IsInRangeOf(this double thisValue, double minInclusiveValue, double maxInclusiveValue, double precision = ComparePrecision)
    {
        // Both bounds are inclusive and widened by the same precision, so a value just below the
        // minimum, within precision, still counts as in range.
        return IsGreaterOrEqualTo(thisValue, minInclusiveValue, precision) && IsLessOrEqualTo(thisValue, maxInclusiveValue, precision);
    }

    public static bool IsLessOrEqualTo(this float thisValue, float value, double precision = ComparePrecision)
    {
        return IsEqualTo(thisValue, value, precision) || thisValue < value;
    }

    public static bool IsLessOrEqualTo(this double thisValue, double value, double precision = ComparePrecision)
    {
        return IsEqualTo(thisValue, value, precision) || thisValue < value;
    }
}
