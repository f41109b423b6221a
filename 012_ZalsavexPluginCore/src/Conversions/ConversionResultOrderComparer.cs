/*
 * Orders conversion results by their OrderNumber lists, compared element by element, with null
 * results sorting first.
 */
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions;

public class ConversionResultOrderComparer : IComparer<IConversionResult>
{
    public int Compare(IConversionResult? x, IConversionResult? y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        if (ReferenceEquals(x, null))
        {
            return -1;
        }

        if (ReferenceEquals(y, null))
        {
            return 1;
        }

        for (var index = 0; index < x.OrderNumber.Count; index++)
        {
            if (index >= y.OrderNumber.Count)
            {
                break;
            }

            if (x.OrderNumber[index] != y.OrderNumber[index])
            {
                return x.OrderNumber[index] - y.OrderNumber[index];
            }
        }

        // When one list is a prefix of the other, the longer list sorts first: x = [1,2] and y =
        // [1] give 1 - 2 = -1, so x comes before y.
        return y.OrderNumber.Count - x.OrderNumber.Count;
    }
}
