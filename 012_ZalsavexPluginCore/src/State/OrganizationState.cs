/*
 * Holds one organization's id, removed flag, organization model and subscription status in
 * read-only properties. A change is made by building a new instance with one of the copy
 * constructors, which keeps every other field of the source. The class does not override Equals,
 * so State<T> counts each new instance as a change.
 */
using System;
using Zalsavex.AccountManagement.Common.Model;

namespace Zalsavex.Plugin.Core.State;

/// <summary>
/// Immutable snapshot of one organization's account-management state.
/// </summary>
public class OrganizationState
{
    /// <summary>
    /// Built by the private constructor, so every property keeps its default value.
    /// </summary>
    public static readonly OrganizationState Empty = new OrganizationState();

    private OrganizationState()
    {
    }

    public OrganizationState(Guid id) : this(id, isRemoved: false)
    {
    }

    public OrganizationState(Guid id, bool isRemoved)
    {
        Id = id;
        IsRemoved = isRemoved;
    }

    public OrganizationState(OrganizationState organizationState, Organization organization)
    {
        Id = organizationState.Id;
        SubscriptionStatus = organizationState.SubscriptionStatus;
        Organization = organization;
        IsRemoved = organizationState.IsRemoved;
    }

    public OrganizationState(OrganizationState organizationState, SubscriptionStatus subscriptionStatus)
    {
        Id = organizationState.Id;
        SubscriptionStatus = subscriptionStatus;
        Organization = organizationState.Organization;
        IsRemoved = organizationState.IsRemoved;
    }

    public Guid Id { get; }

    public bool IsRemoved { get; }

    public Organization Organization { get; }

    public SubscriptionStatus SubscriptionStatus { get; }
}
