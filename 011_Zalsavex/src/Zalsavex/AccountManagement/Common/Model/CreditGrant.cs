using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using NodaTime;

namespace Zalsavex.AccountManagement.Common.Model;

/// <summary>
/// One purchase-sourced AI-credit grant (UnitAmount = price per unit,
/// Credits = credits of the grant).
/// </summary>
public class CreditGrant
{
    public Guid CreditGrantId { get; set; }
    public Guid AgreementId { get; set; }
    public Guid AccountId { get; set; }
    public int Credits { get; set; }
    public PaymentSource Source { get; set; }

    // Provider-native id of the grant.
    public string? ExternalGrantRef { get; set; }

    // Payment-provider transaction reference.
    public string? ExternalTxnRef { get; set; }

    public int? UnitAmount { get; set; }
    public string? Currency { get; set; }

    // Per-source provenance details.
    public IPaymentSourceDetails? SourceDetails { get; set; }

    public DateTime GrantedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? DepletedAt { get; set; }
    public DateTime? RefundedAt { get; set; }

    /// <summary>
    /// A grant is active only while unrefunded and before its expiry; a depleted grant still counts
    /// as active here.
    /// </summary>
    public bool IsActive( DateTime? now = null )
    {
        now ??= DateTime.UtcNow;
        return RefundedAt == null && ExpiresAt > now;
    }

    /// <summary>
    /// Sum of credits across the grants active at `asOf`.
    /// </summary>
    public static int SumActiveCredits( IEnumerable<CreditGrant> grants, DateTime asOf )
        => grants.Where( g => g.IsActive( asOf ) ).Sum( g => g.Credits );

    /// <summary>
    /// Maps a refunded amount to whole grants. The refunded amount beyond what
    /// the paid rows already account for is divided by the unit price shared by
    /// all open rows; that many open rows (at most all of them) are returned.
    /// Returns an empty list when there is nothing to attribute and null when
    /// the portion cannot be attributed to whole grants.
    /// </summary>
    public static List<Guid>? MapRefundToWholeUnits( IReadOnlyList<CreditGrant> allRows,
        IReadOnlyList<CreditGrant> openRows, long refundedMinorAmount )
    {
        // No open rows means nothing can be attributed, which is reported as empty, not as
        // failure.
        if (openRows.Count == 0) return new List<Guid>( capacity: 0 );

        // Only unrefunded Stripe rows with a positive unit price count as already paid.
        var paid = allRows.Where( g => g.Source == PaymentSource.Stripe
            && g.RefundedAt == null && g.UnitAmount.GetValueOrDefault() > 0 )
            .Sum( g => (long) g.UnitAmount.GetValueOrDefault() );
        // Example: paid 2000, refunded 3500, leaves a 1500 portion; with one shared unit price of
        // 500, three open rows are returned.
        var portion = refundedMinorAmount - paid;
        if (portion <= 0) return new List<Guid>( capacity: 0 );

        var distinctUnits = openRows.Select( g => g.UnitAmount.GetValueOrDefault() )
            .Distinct().ToList();
        if (distinctUnits.Count != 1 || distinctUnits[0] <= 0) return null; // mixed / unpriced
        var lastUnit = distinctUnits[0];
        if (portion % lastUnit != 0) return null;                           // non-whole portion

        // The count is capped at the number of open rows, so an oversized portion returns every
        // open row.
        var granted = (int) Math.Min( portion / lastUnit, (long) openRows.Count );
        if (granted <= 0) return null;                                      // non-positive portion
        // Rows are taken in the order openRows is given, so the caller's ordering decides which
        // grants are mapped.
        return openRows.Take( granted ).Select( g => g.CreditGrantId ).ToList();
    }
}
