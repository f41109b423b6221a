/*
 * Immutable payload announcing the start of representation publishing, with the representation
 * count and conversion type.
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
