/*
 * Immutable payload reporting that the work set changed during conversion: the current conversion
 * and object positions with the new conversion and object totals.
 */
using System;

namespace Zalsavex.Plugin.Core.Progress
{
    public class ObjectsToConvertUpdatedEventArgs : EventArgs
    {
        public int Index { get; }
        public int NewConversionsQuantity { get; }
        public int ObjectIndex { get; }
        public int NewObjectsQuantity { get; }
        public ConversionType ConversionType { get; }

        public ObjectsToConvertUpdatedEventArgs(
            int conversionIndex,
            int newConversionsCount,
            int objectIndex,
            int newObjectsCount,
            ConversionType conversionType)
        {
            // The conversionIndex parameter is stored as Index, and the two count parameters are
            // stored under the Quantity names.
            Index = conversionIndex;
            NewConversionsQuantity = newConversionsCount;
            ObjectIndex = objectIndex;
            NewObjectsQuantity = newObjectsCount;
            ConversionType = conversionType;
        }
    }
}
