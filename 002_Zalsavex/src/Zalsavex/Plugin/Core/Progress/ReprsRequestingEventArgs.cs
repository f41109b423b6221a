/*
 * Immutable event data sent when representations are requested, carrying their count and the
 * conversion type.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
  public class ReprsRequestingEventArgs : EventArgs
  {
    public int Quantity { get; }
    public ConversionType ConversionType { get; }

    public ReprsRequestingEventArgs(int quantity, ConversionType conversionType)
    {
      Quantity = quantity;
      ConversionType = conversionType;
    }
  }
}
