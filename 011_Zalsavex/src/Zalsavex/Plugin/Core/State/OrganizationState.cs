using Zalsavex.AccountManagement.Common.Model;

namespace Zalsavex.Plugin.Core.State;

/// <summary>
/// Immutable per-organization state, kept in a keyed registry.
/// Each update creates a new instance from the previous one.
/// </summary>
public class OrganizationState
{
    /// <summary>
    /// Has Guid.Empty as Id and no organization or subscription.
    /// </summary>
    public static readonly OrganizationState Empty = new();

    /// <summary>The organization's GUID.</summary>
    public Guid Id { get; }

    /// <summary>True when the organization has been removed.</summary>
    public bool IsRemoved { get; }

    /// <summary>The organization this state belongs to. Null until it has been resolved.</summary>
    public Organization? Organization { get; }

    /// <summary>
    /// The subscription status for this organization.
    /// Null until the first subscription update.
    /// </summary>
    public SubscriptionStatus? SubscriptionStatus { get; }

    // For static empty
    private OrganizationState() { }

    /// <summary>
    /// Initial state for a key that has not been removed.
    /// </summary>
    public OrganizationState(Guid id)
        : this(id, false)
    {
    }

    /// <summary>
    /// The registry's removedFactory passes true here, so subscribers see IsRemoved when a key is
    /// removed.
    /// </summary>
    public OrganizationState(Guid id, bool isRemoved)
    {
        Id = id;
        IsRemoved = isRemoved;
    }

    /// <summary>Organization resolved. Preserves subscription.</summary>
    public OrganizationState(
        OrganizationState organizationState,
        Organization? organization)
    {
        // IsRemoved is carried over, so resolving an organization never brings a removed entry
        // back.
        Id = organizationState.Id;
        SubscriptionStatus = organizationState.SubscriptionStatus;
        Organization = organization;
        IsRemoved = organizationState.IsRemoved;
    }

    /// <summary>Subscription updated. Preserves organization.</summary>
    public OrganizationState(
        OrganizationState organizationState,
        SubscriptionStatus subscriptionStatus)
    {
        // Organization and IsRemoved are carried over, so only the subscription changes.
        Id = organizationState.Id;
        SubscriptionStatus = subscriptionStatus;
        Organization = organizationState.Organization;
        IsRemoved = organizationState.IsRemoved;
    }
}
