/*
 * Orders conversion results by their OrderNumber sequences, element by element, with null results
 * first. When one sequence is a prefix of the other, the longer one sorts first. For example,
 * [1,2,3] against [1,2] returns 2 - 3 = -1.
 */
#nullable enable
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Conversions.Interfaces;

namespace Zalsavex.Plugin.Core.Conversions;

public class ConversionResultOrderComparer : IComparer<IConversionResult>
{
    public int Compare(IConversionResult? x, IConversionResult? y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        if (x == null && y != null)
        {
            return -1;
        }

        if (x != null && y == null)
        {
            return 1;
        }

        if (x == null || y == null)
        {
            return 0;
        }

        for (int i = 0; i < x.OrderNumber.Count; i++)
        {
            if (i >= y.OrderNumber.Count) break;

            if (x.OrderNumber[i] != y.OrderNumber[i])
            {
                // Returns the raw difference of the first unequal pair, so only its sign carries
                // meaning.
                return x.OrderNumber[i] - y.OrderNumber[i];
            }
        }

        return y.OrderNumber.Count - x.OrderNumber.Count;
    }
}
