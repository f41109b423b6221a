/*
 * Carries a non-empty set of further pending conversions alongside the objects already produced,
 * with no artifacts.
 */
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Results;

/// <summary>
/// Represents a conversion result containing pending conversions and related objects.
/// </summary>
public class PendingConversionResult : ConversionResult, IPendingConversionResult
{
    public IEnumerable<IPendingConversion> PendingConversions { get; }

    public PendingConversionResult(
        List<int> orderNumber,
        IEnumerable<IPendingConversion> pendingConversions,
        DomainObjects objects,
        bool isDesignAppObject,
        DomainChangeType changeType)
    : base(orderNumber, objects, isDesignAppObject, changeType, null)
    {
        // This check runs after the base constructor, so the objects check there comes first; the
        // sequence is stored as given, not copied.
        pendingConversions.ThrowIfNullOrEmpty(nameof(pendingConversions));

        PendingConversions = pendingConversions;
    }
}
