/*
 * Immutable event data announcing a conversion run: how many objects and how many conversions it
 * covers, plus the conversion type.
 */
namespace Zalsavex.Plugin.Core.Progress;

public class ConversionStartedEventArgs : EventArgs
{
    public ConversionType ConversionType { get; }
    public int ObjectQuantity { get; }
    public int ConversionsQuantity { get; }

    /// <summary>
    /// The quantity parameter fills ObjectQuantity.
    /// </summary>
    public ConversionStartedEventArgs(int quantity, int conversionsQuantity, ConversionType conversionType)
    {
        ObjectQuantity = quantity;
        ConversionsQuantity = conversionsQuantity;
        ConversionType = conversionType;
    }
}
