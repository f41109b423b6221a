/*
 * Immutable payload announcing the start of conversion, with object and conversion counts and the
 * conversion type.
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
        /// quantity is the object count and comes first. ReportConversionStarted takes conversions
        /// first and swaps the order when it builds this payload.
        /// </summary>
        public ConversionStartedEventArgs(
            int quantity,
            int conversionsQuantity,
            ConversionType conversionType)
        {
            ObjectQuantity = quantity;
            ConversionsQuantity = conversionsQuantity;
            ConversionType = conversionType;
        }
    }
}
