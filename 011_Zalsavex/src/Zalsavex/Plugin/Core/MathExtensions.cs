/*
 * Extension methods that compare float and double values within a tolerance instead of by exact
 * equality. IsEqualTo is the base check and passes when the absolute difference is below a
 * precision. The ordering and range helpers build on it, so a value that misses a bound by less
 * than the precision still counts as in range. AlmostEquals instead scales its margin by the
 * larger magnitude, which makes it a relative test.
 */
using System;

namespace Zalsavex.Plugin.Core;

public static class MathExtensions
{
    public const double ComparePrecision = 1E-10;

    public static bool IsFinite(this double thisValue)
    {
        return !double.IsNaN(thisValue) && !double.IsInfinity(thisValue);
    }

    public static bool IsEqualTo(this double thisValue, double value, double precision = ComparePrecision)
    {
        // A precision of zero asks for exact equality. A negative precision falls back to
        // ComparePrecision rather than making every comparison false.
        if (precision == 0f)
        {
            return (thisValue == value);
        }
        return Math.Abs(thisValue - value) < (precision > 0 ? precision : ComparePrecision);
    }

    public static bool IsEqualTo(this double? thisValue, double? value, double precision = ComparePrecision)
    {
        if (thisValue.HasValue && value.HasValue)
        {
            return thisValue.Value.IsEqualTo(value.Value, precision);
        }

        // This is reached when at least one side is null, and it returns true only when both are
        // null.
        return thisValue == value;
    }

    public static bool IsEqualTo(this float thisValue, float value, double precision = ComparePrecision)
    {
        if (precision == 0f)
        {
            return (thisValue == value);
        }
        return Math.Abs(thisValue - value) < (precision > 0 ? precision : ComparePrecision);
    }

    public static bool AlmostEquals(this double thisValue, double value, double margin = ComparePrecision)
    {
        // Example: 1000 and 1000.000001 with margin 1E-10 give a delta of about 1E-7. Their
        // difference of 1E-6 exceeds it, so they are not equal. When both values are 0 the delta
        // is 0, so only exact equality passes.
        var delta = Math.Max(Math.Abs(thisValue), Math.Abs(value)) * margin;
        return Math.Abs(thisValue - value) <= delta;
    }

    public static bool IsGreaterOrEqualTo(this double thisValue, double value, double precision = ComparePrecision)
    {
        // The equality check comes first, so 0.99999999999 counts as greater than or equal to 1
        // under the default precision.
        return thisValue.IsEqualTo(value, precision) || thisValue > value;
    }
    
    public static bool IsInRangeOf(this double thisValue, double minInclusiveValue, double maxInclusiveValue, double precision = ComparePrecision)
    {
        return thisValue.IsGreaterOrEqualTo(minInclusiveValue, precision) && thisValue.IsLessOrEqualTo(maxInclusiveValue, precision);
    }
    
    public static bool IsLessOrEqualTo(this float thisValue, float value, double precision = ComparePrecision)
    {
        return thisValue.IsEqualTo(value, precision) || thisValue < value;
    }

    public static bool IsLessOrEqualTo(this double thisValue, double value, double precision = ComparePrecision)
    {
        return thisValue.IsEqualTo(value, precision) || thisValue < value;
    }
}
