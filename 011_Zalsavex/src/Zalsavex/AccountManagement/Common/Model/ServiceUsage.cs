/*
 * Records one amount of use charged against a service limit within an agreement, along with its
 * tracking status, optional feature details and audit fields.
 */
using System;

namespace Zalsavex.AccountManagement.Common.Model;

public class ServiceUsage
{
    public Guid ServiceUsageId { get; set; }
    public Guid AgreementId { get; set; }
    public Guid ServiceLimitId { get; set; }
    public UseTrackStatus UseTrackStatus { get; set; }
    /// <summary>
    /// AiCreditBalance.FromSources sums these and casts the total to int, dropping any fractional
    /// part.
    /// </summary>
    public decimal UseAmount { get; set; }
    
    public IFeatureUsageDetails? FeatureUsageDetails { get; set; }

    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}
