/*
 * Immutable event data for the end of representation publishing, giving the conversion type and
 * the overall resulting status.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
  public class ReprsPublishFinishedEventArgs : EventArgs
  {
    public ConversionType ConversionType { get; }
    public ConversionStatus ConversionStatus { get; }

    public ReprsPublishFinishedEventArgs(ConversionType conversionType,
      ConversionStatus conversionStatus)
    {
      ConversionType = conversionType;
      ConversionStatus = conversionStatus;
    }
  }
}
