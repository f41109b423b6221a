/*
 * Immutable event data for a changed workload: the current conversion and object positions, the
 * new conversion and object totals, and the conversion type.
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

    /// <summary>
    /// `conversionIndex` is stored as Index and `objectIndex` as ObjectIndex.
    /// </summary>
    public ObjectsToConvertUpdatedEventArgs(int conversionIndex, int newConversionsCount, int objectIndex, int newObjectsCount, ConversionType conversionType)
    {
      Index = conversionIndex;
      NewConversionsQuantity = newConversionsCount;
      ObjectIndex = objectIndex;
      NewObjectsQuantity = newObjectsCount;
      ConversionType = conversionType;
    }
  }
}
