namespace Zalsavex.Plugin.Core;

/// <summary>
/// Represents the result of validating the user's project subscription.
/// </summary>
public enum SubscriptionStatus
{
    /// <summary>
    /// The subscription is active and the plugin can sync. For standard users this means the
    /// signed-in user belongs to the project's organization; for external sharing users it always
    /// means the OTL grant is valid on the server (the org check does not apply).
    /// </summary>
    Valid,

    /// <summary>
    /// Standard user who is not a member of the organization that owns the project
    /// (or whose membership has been removed). Subscription cannot be created.
    /// </summary>
    NoAccess,

    /// <summary>
    /// The organization's trial period has expired (403 TrialIsOver).
    /// </summary>
    TrialEnded,

    /// <summary>
    /// The organization's subscription is invalid (400 SubscriptionNotValid).
    /// </summary>
    SubscriptionProblem,
}
