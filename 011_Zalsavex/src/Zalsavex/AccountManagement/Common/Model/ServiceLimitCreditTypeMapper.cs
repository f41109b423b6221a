namespace Zalsavex.AccountManagement.Common.Model;

/// <summary>
/// Derives a <see cref="ServiceLimitCreditType"/> from a tier name/identifier.
/// Case-insensitive.
/// </summary>
public static class ServiceLimitCreditTypeMapper
{
    private const string ProTierWireValue = "Pro";

    /// <summary>
    /// Maps a tier name to its credit type. "Pro" (case-insensitive) → Pro;
    /// every other tier defaults to Fast.
    /// </summary>
    public static ServiceLimitCreditType FromTier( string? tier )
        => !string.IsNullOrWhiteSpace( tier ) && tier.Trim().Equals( ProTierWireValue, System.StringComparison.OrdinalIgnoreCase )
            ? ServiceLimitCreditType.Pro
            : ServiceLimitCreditType.Fast;

    /// <summary>
    /// Any value outside Fast and Pro throws, so a new credit type needs a wire value here.
    /// </summary>
    public static string ToWireValue( this ServiceLimitCreditType creditType )
        => creditType switch
        {
            ServiceLimitCreditType.Fast => "fast",
            ServiceLimitCreditType.Pro => "pro",
            _ => throw new System.ArgumentOutOfRangeException( nameof( creditType ), creditType, null )
        };
}
