/*
 * Wraps a conversion result and copies its change type once; ConversionResult can be replaced
 * later, but ChangeType keeps the value taken from the original.
 */
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Streaming.Results
{
    public class ChangeResult
    {
        public IConversionResult ConversionResult { get; set; }
        public DomainChangeType ChangeType { get; }

        public ChangeResult(IConversionResult conversionResult)
        {
            conversionResult.ThrowIfNull(nameof(conversionResult));
            ConversionResult = conversionResult;
            ChangeType = conversionResult.ChangeType;
        }
    }
}
