/*
 * Models a subscription tier: its pricing, payment and trial intervals, the service limits an
 * agreement inherits, and ids that external payment or usage-tracking services hold for it. Both
 * GetExternalServiceId overloads return the first entry matching the service kind, the table id
 * and the id type. The table id is the processor or tracker enum cast to int.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using Period = NodaTime.Period;

namespace Zalsavex.AccountManagement.Common.Model;
public class Tier
{
    public Guid TierId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActiveOffering { get; set; }
    public decimal? BaseCost { get; set; }
    public string? CurrencyCode { get; set; }
    public Period PaymentInterval { get; set; }
    public CostUnit? CostUnit { get; set; }
    public Period TrialPeriodInterval { get; set; }
    public IEnumerable<ServiceLimit>? ServiceLimits { get; set; }

    // This information is maintained by the External Payment and Usage Tracking Providers
    public IEnumerable<TierExternalServiceId>? ExternalServiceIds { get; set; }

    public DateTime? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
    
    /// <summary>
    /// ExternalServiceIds must be set, because FirstOrDefault is called on it directly and a null
    /// collection throws ArgumentNullException. Returns null when no entry matches.
    /// </summary>
    public TierExternalServiceId? GetExternalServiceId( PaymentProcessor paymentProcessor, ExternalServiceIdType idType )
    {
        return this.ExternalServiceIds
            .FirstOrDefault( x => x.ExternalServiceType == ExternalServiceType.PaymentService && x.ExternalServiceTableId == (int) paymentProcessor && x.ExternalServiceIdType == idType );
    }

    /// <summary>
    /// Filters on TrackingService entries, so a tracker and a payment processor that share an int
    /// value never match each other's ids.
    /// </summary>
    public TierExternalServiceId? GetExternalServiceId( UsageTracker usageTracker, ExternalServiceIdType idType )
    {
        return this.ExternalServiceIds
            .FirstOrDefault( x => x.ExternalServiceType == ExternalServiceType.TrackingService && x.ExternalServiceTableId == (int) usageTracker && x.ExternalServiceIdType == idType );
    }
}
