using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.AccountManagement.Common.Model;

/// <summary>
/// Breakdown of an AI-credit balance by source.
/// Ceiling = pool + additive + topUp + trial (capped at int.MaxValue).
/// RawAvailable = ceiling - used and may be negative; ClampedAvailable never
/// goes below 0. Pure arithmetic only — no clock.
/// </summary>
public sealed class AiCreditBalance
{
    public int SubscriptionPool { get; }
    public int AdditiveCredits { get; }
    public int TopUpCredits { get; }
    public int TrialCredits { get; }
    public int Ceiling { get; }
    public int Used { get; }
    public int RawAvailable { get; }
    public int ClampedAvailable { get; }

    private AiCreditBalance( int subscriptionPool, int additiveCredits, int topUpCredits, int trialCredits,
        int ceiling, int used, int rawAvailable, int clampedAvailable )
    {
        SubscriptionPool = subscriptionPool;
        AdditiveCredits = additiveCredits;
        TopUpCredits = topUpCredits;
        TrialCredits = trialCredits;
        Ceiling = ceiling;
        Used = used;
        RawAvailable = rawAvailable;
        ClampedAvailable = clampedAvailable;
    }

    /// <summary>
    /// The seat-scaled included pool: min(per-seat × seats, int.MaxValue),
    /// computed in long arithmetic with negative inputs treated as 0.
    /// </summary>
    public static int SeatScaledPool( int perSeatLimit, int seatCount )
    {
        // The multiplication is done in long so 100000 per seat times 50000 seats (5e9) caps at
        // int.MaxValue instead of wrapping.
        var d = (long) Math.Max( perSeatLimit, 0 ) * Math.Max( seatCount, 0 );
        return (int) Math.Min( d, int.MaxValue );
    }

    /// <summary>
    /// Decompose the AI-credit balance (negative credit inputs are treated as 0).
    /// </summary>
    public static AiCreditBalance Compute( int subscriptionPool, int additiveCredits, int topUpCredits,
        int trialCredits, int used )
    {
        var pool = Math.Max( subscriptionPool, 0 );
        var additive = Math.Max( additiveCredits, 0 );
        var topUp = Math.Max( topUpCredits, 0 );
        var trial = Math.Max( trialCredits, 0 );
        // Summed in long before capping so four large sources cannot overflow int.
        var ceilingLong = (long) pool + additive + topUp + trial;
        var ceiling = (int) Math.Min( ceilingLong, int.MaxValue );
        // Used is not clamped, so negative usage raises RawAvailable; with ceiling 100 and used
        // 130, raw is -30 and clamped is 0.
        var raw = ceiling - used; // raw < 0 = receivable debt (stays in credit units)
        return new AiCreditBalance( pool, additive, topUp, trial, ceiling, used, raw, Math.Max( 0, raw ) );
    }

    /// <summary>
    /// Computes the balance from its sources, free of I/O.
    /// </summary>
    /// <param name="serviceLimit">the per-seat AiCredits limit; null = no entitlement.</param>
    /// <param name="seatCount">the number of seats.</param>
    /// <param name="agreement">adds AdditiveAiCredits + the active
    /// trial grant; null = no extras.</param>
    /// <param name="topUpCredits">the remaining balance of purchased credits.</param>
    /// <param name="usages">the usages counted as used.</param>
    /// <param name="now">the instant the trial activity is resolved against.</param>
    public static AiCreditBalance FromSources( ServiceLimit? serviceLimit, int seatCount, Agreement? agreement,
        int topUpCredits, IEnumerable<ServiceUsage> usages, DateTime now )
    {
        // A null limit or agreement contributes 0, so a caller with no entitlement still gets a
        // valid zero-ceiling balance.
        var perSeat = serviceLimit?.Limit ?? 0;
        var pool = SeatScaledPool( perSeat, seatCount );
        var additive = agreement?.AdditiveAiCredits() ?? 0;
        var trial = agreement?.ActiveTrialCreditGrant( now ) ?? 0;
        // Decimal usage is truncated toward zero by the cast, so 2.9 total counts as 2, and a sum
        // beyond the int range throws OverflowException.
        var used = (int) usages.Sum( u => u.UseAmount );
        return Compute( pool, additive, topUpCredits, trial, used );
    }
}
