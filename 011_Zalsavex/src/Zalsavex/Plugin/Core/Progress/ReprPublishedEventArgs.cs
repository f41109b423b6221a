/*
 * Immutable payload for one published representation: its position, its Guid id, the conversion
 * type and the publish status.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
    public class ReprPublishedEventArgs : EventArgs
    {
        public int Index { get; }
        public Guid Id { get; }
        public ConversionType ConversionType { get; }
        public ConversionStatus ConversionStatus { get; }

        public ReprPublishedEventArgs(int index, Guid id, ConversionType conversionType, ConversionStatus conversionStatus)
        {
            Index = index;
            Id = id;
            ConversionType = conversionType;
            ConversionStatus = conversionStatus;
        }
    }
}
