/*
 * Immutable event data for the start of publishing; the constructor's totalConversions and
 * totalObjects become ConversionsQuantity and ObjectQuantity, read-only afterwards.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
  public class PublishStartedEventArgs : EventArgs
  {
    public int ConversionsQuantity { get; }
    public int ObjectQuantity { get; }
    public ConversionType ConversionType { get; }

    public PublishStartedEventArgs(int totalConversions, int totalObjects, ConversionType conversionType)
    {
      ConversionsQuantity = totalConversions;
      ObjectQuantity = totalObjects;
      ConversionType = conversionType;
    }
  }
}
