/*
 * Immutable event data for the start of representation publishing, carrying how many
 * representations and the conversion type.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
  public class ReprsPublishStartedEventArgs : EventArgs
  {
    public int Quantity { get; }
    public ConversionType ConversionType { get; }

    public ReprsPublishStartedEventArgs(int quantity, ConversionType conversionType)
    {
      Quantity = quantity;
      ConversionType = conversionType;
    }
  }
}
