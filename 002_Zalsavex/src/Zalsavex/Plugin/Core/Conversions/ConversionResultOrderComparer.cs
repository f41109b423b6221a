/*
 * Orders conversion results by their OrderNumber lists, compared entry by entry like a path of
 * positions, with a null result before any non-null one.
 */
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions
{
  public class ConversionResultOrderComparer : IComparer<IConversionResult>
  {
    public int Compare(IConversionResult? x, IConversionResult? y)
    {
      if (ReferenceEquals(x, y))
      {
        return 0;
      }

      if (x is null && y is not null)
      {
        return -1;
      }

      if (x is not null && y is null)
      {
        return 1;
      }

      if (x is null || y is null)
      {
        return 0;
      }

      for (int i = 0; i < x.OrderNumber.Count; i++)
      {
        if (i >= y.OrderNumber.Count)
        {
          break;
        }

        if (x.OrderNumber[i] != y.OrderNumber[i])
        {
          // The sign of the difference between the first unequal entries decides the order, so [1,
          // 4] sorts before [2, 0] because 1 - 2 = -1.
          return x.OrderNumber[i] - y.OrderNumber[i];
        }
      }

      // When one list is a prefix of the other, the longer one sorts first: x = [1, 2] against y =
      // [1] breaks at i = 1 and returns 1 - 2 = -1, while equal lists return 0.
      return y.OrderNumber.Count - x.OrderNumber.Count;
    }
  }
}
