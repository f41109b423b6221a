/*
 * Compares doubles and floats with a tolerance. IsEqualTo uses a fixed absolute tolerance, and
 * AlmostEquals uses one scaled to the larger magnitude. The ordering and range checks build on
 * IsEqualTo, so values within the tolerance count as equal.
 */
using System;

namespace Zalsavex.Plugin.Core
{
    public static class MathExtensions
    {
        public const double ComparePrecision = 1e-10;

        public static bool IsEqualTo(this double thisValue, double value, double precision = ComparePrecision)
        {
            // The check is strict, so a difference of exactly the precision is not equal. For
            // example, 1.0 and 1.0 + 1e-11 are equal, but 1.0 and 1.0 + 1e-9 are not.
            return Math.Abs(thisValue - value) < precision;
        }

        public static bool IsEqualTo(this float thisValue, float value, double precision = ComparePrecision)
        {
            // The difference is computed in float. Near 1 it cannot be smaller than about 1.2e-7
            // unless it is zero, so with the default precision only identical values match there.
            return Math.Abs(thisValue - value) < precision;
        }

	public static bool AlmostEquals(this double thisValue, double value, double margin = ComparePrecision) 
	{
		// The tolerance grows with the larger magnitude. For 1e6 against 1e6 + 1e-5, the allowed
		// difference is 1e6 × 1e-10 = 1e-4 and the actual one is 1e-5, so the values are equal.
		// Two zeros give 0 <= 0, which is true.
		double biggerValue = Math.Max(Math.Abs(thisValue), Math.Abs(value)) * margin;
		return Math.Abs(thisValue - value) <= biggerValue;
	}

	public static bool IsGreaterOrEqualTo(this double thisValue, double value, double precision = ComparePrecision)
	{
		return thisValue.IsEqualTo(value, precision) || thisValue > value;
	}

    public static bool IsInRangeOf(this double thisValue, double minInclusiveValue, double maxInclusiveValue, double precision = ComparePrecision)
    {
        // Both ends are inclusive and use the tolerance, so 0.99999999999 counts as inside the
        // range 1 to 2.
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
}
