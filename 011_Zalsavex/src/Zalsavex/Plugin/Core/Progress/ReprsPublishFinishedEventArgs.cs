/*
 * Immutable payload marking the end of representation publishing, with the conversion type and
 * overall status.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
    public class ReprsPublishFinishedEventArgs : EventArgs
    {
        public ConversionType ConversionType { get; }
        public ConversionStatus ConversionStatus { get; }

        public ReprsPublishFinishedEventArgs(ConversionType conversionType, ConversionStatus conversionStatus)
        {
            ConversionType = conversionType;
            ConversionStatus = conversionStatus;
        }
    }
}
