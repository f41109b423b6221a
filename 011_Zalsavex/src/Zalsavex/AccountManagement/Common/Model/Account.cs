using System;
using System.ComponentModel.DataAnnotations;

namespace Zalsavex.AccountManagement.Common.Model;

public class Account
{
    public Guid AccountId { get; set; }
    public string? Name { get; set; }
    public string? ExternalPaymentProcessorId { get; set; }
    public PaymentProcessor? ExternalPaymentProcessor { get; set; }
    public Guid? ExternalUsageTrackerId { get; set; }
    public UsageTracker? ExternalUsageTracker { get; set; }
    public AccountStatus? Status { get; set; }
    public DateTime? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }

    // Status string as reported by the payment provider.
    public string? ExternalPaymentStatus { get; set; }

    // Payment is current only when a payment processor is set and it reports the account as active.
    public bool IsPaymentCurrent()
    {
        // A missing processor and NoneSpecified both mean payment can never be current, whatever
        // the status string says.
        if (ExternalPaymentProcessor is null or PaymentProcessor.NoneSpecified)
            return false;

        // The comparison is exact and case-sensitive, so "Active" or " active" count as not
        // current.
        return ExternalPaymentStatus == "active";
    }

    /// <summary>
    /// A null Status is not Active, so it returns false.
    /// </summary>
    public bool IsAccountActive()
    {
        return this.Status == Common.Model.AccountStatus.Active;
    }
}
