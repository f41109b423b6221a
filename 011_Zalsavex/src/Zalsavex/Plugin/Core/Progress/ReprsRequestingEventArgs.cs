/*
 * Immutable payload announcing how many representations are being requested, along with the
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
