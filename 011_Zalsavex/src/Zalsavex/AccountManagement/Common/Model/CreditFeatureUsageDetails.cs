/*
 * Checks that a credit-feature usage amount is positive and records which credit feature the usage
 * counts against.
 */
using FluentResults;

namespace Zalsavex.AccountManagement.Common.Model;

public class CreditFeatureUsageDetails : IFeatureUsageDetails
{
    public FluentResults.Result ValidateUsage(decimal? usageAmount)
    {
        // Null, zero and negative amounts all fail, e.g. -1 or 0; any positive value such as 0.5
        // passes.
        if (usageAmount is null or <= decimal.Zero)
        {
            return FluentResults.Result.Fail(new FluentResults.Error("Usage amount must be non-zero"));
        }

        return FluentResults.Result.Ok();
    }

    public CreditFeature UsageType { get; set; }
}
