/*
 * Wraps one conversion result and copies its change type once in the constructor, so reassigning
 * ConversionResult later leaves ChangeType unchanged.
 */
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Streaming.Results;

public class ChangeResult
{
    public ChangeResult(IConversionResult conversionResult)
    {
        conversionResult.ThrowIfNull(nameof(conversionResult));
        ConversionResult = conversionResult;
        ChangeType = conversionResult.ChangeType;
    }

    public IConversionResult ConversionResult { get; set; }

    public DomainChangeType ChangeType { get; }
}
