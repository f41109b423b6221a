/*
 * Immutable event data for one converted object: its position in the run, its conversion index,
 * its id and type string, and the conversion type and status.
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

    public ObjectConvertedEventArgs(int index, int conversionIndex, string id, string type, ConversionType conversionType, ConversionStatus status)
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
