/*
 * Carries a published-changeset count, with the conversion type and status it belongs to, as
 * immutable event data.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
  public class ChangesetPublishedEventArgs : EventArgs
  {
    public int Count { get; }

    public ConversionType ConversionType { get; }

    public ConversionStatus ConversionStatus { get; }

    public ChangesetPublishedEventArgs(int count, ConversionType conversionType, ConversionStatus conversionStatus)
    {
      Count = count;
      this.ConversionType = conversionType;
      this.ConversionStatus = conversionStatus;
    }
  }
}
