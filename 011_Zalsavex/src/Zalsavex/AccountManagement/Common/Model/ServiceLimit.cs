/*
 * Describes a per-feature usage limit with its reset rule, and whether it is additive, collected
 * alongside other limits rather than replacing one.
 */
using System;
using Period = NodaTime.Period;

namespace Zalsavex.AccountManagement.Common.Model;

public class ServiceLimit
{
    public Guid ServiceLimitId { get; set; }
    public Feature Feature { get; set; }

    public int Limit { get; set; }
    public ServiceLimitResetType ResetType { get; set; }
    public Period? ResetInterval { get; set; }
    public bool IsAdditive { get; set; }

    /// <summary>
    /// Compares every field except ServiceLimitId, so two limits with different ids but identical
    /// settings count as equal.
    /// </summary>
    public bool IsEqualByValue(ServiceLimit s)
        => this.Feature.Equals(s.Feature)
           && this.Limit == s.Limit
           && this.ResetType == s.ResetType
           && this.ResetInterval == s.ResetInterval
           && this.IsAdditive == s.IsAdditive;
}
