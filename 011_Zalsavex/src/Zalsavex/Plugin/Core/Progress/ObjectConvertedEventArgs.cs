/*
 * Immutable payload reporting one converted object: its index, the index of its conversion, its id
 * and type, the conversion type and the resulting status.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
    public class ObjectConvertedEventArgs : EventArgs
    {
        public int Index { get; }
        public int ConversionIndex { get; }
        public string Id { get; }
        public string Type { get; }
        public ConversionType ConversionType { get; }
        public ConversionStatus ConversionStatus { get; }

        /// <summary>
        /// The object index comes before the conversion index. ReportObjectConverted receives them
        /// in the opposite order and swaps them when constructing this payload.
        /// </summary>
        public ObjectConvertedEventArgs(
            int index,
            int conversionIndex,
            string? id,
            string? type,
            ConversionType conversionType,
            ConversionStatus status)
        {
            Index = index;
            ConversionIndex = conversionIndex;
            Id = id;
            Type = type;
            ConversionType = conversionType;
            ConversionStatus = status;
        }
    }
}
