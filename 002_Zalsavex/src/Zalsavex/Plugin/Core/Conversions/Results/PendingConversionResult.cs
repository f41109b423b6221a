/*
 * Conversion result that still has pending conversions to run. Its object set may be empty, and
 * ChangeResultCollection.AddInner then skips it without throwing.
 */
using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions.Results
{
  public class PendingConversionResult : ConversionResult, IPendingConversionResult
  {
    public IEnumerable<IPendingConversion> PendingConversions { get; }

    public PendingConversionResult(
      List<int> orderNumber,
      IEnumerable<IPendingConversion> pendingConversions,
      AlmetiaObjects almetiaObjects,
      bool isDesignAppObject,
      ChangeType changeType)
        : base(orderNumber, almetiaObjects, isDesignAppObject, changeType)
    {
      // A null or empty set of pending conversions is rejected.
      pendingConversions.ThrowIfNullOrEmpty(nameof(pendingConversions));
      PendingConversions = pendingConversions;
    }
  }
}
