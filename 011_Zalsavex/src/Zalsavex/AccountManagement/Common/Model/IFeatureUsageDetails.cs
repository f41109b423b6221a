namespace Zalsavex.AccountManagement.Common.Model;

// Per-feature details of a service usage; each feature checks the amounts it may be used by.
public interface IFeatureUsageDetails
{
    FluentResults.Result ValidateUsage(decimal? usageAmount);
}
