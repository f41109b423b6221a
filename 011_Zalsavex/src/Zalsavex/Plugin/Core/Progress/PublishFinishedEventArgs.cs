/*
 * Payload marking the end of publishing, with the conversion type and final status. Unlike the
 * other progress payloads, it does not derive from EventArgs.
 */
namespace Zalsavex.Plugin.Core.Progress
{
    public class PublishFinishedEventArgs
    {
        public ConversionType ConversionType { get; }
        public ConversionStatus ConversionStatus { get; }

        public PublishFinishedEventArgs(ConversionType conversionType, ConversionStatus conversionStatus)
        {
            ConversionType = conversionType;
            ConversionStatus = conversionStatus;
        }
    }
}
