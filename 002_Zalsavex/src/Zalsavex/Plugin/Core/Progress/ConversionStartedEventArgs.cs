/*
 * Immutable event data for the start of a conversion run: the conversion type, how many objects
 * and how many conversions are expected.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
  public class ConversionStartedEventArgs : EventArgs
  {
    public ConversionType ConversionType { get; }
    public int ObjectQuantity { get; }
    public int ConversionsQuantity { get; }

    /// <summary>
    /// The first argument, `quantity`, is stored as ObjectQuantity.
    /// </summary>
    public ConversionStartedEventArgs(int quantity, int conversionsQuantity, ConversionType conversionType)
    {
      ObjectQuantity = quantity;
      ConversionType = conversionType;
      ConversionsQuantity = conversionsQuantity;
    }
  }
}
