using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Owns the list of projects for one organization and is the sole authority that
/// reaches the backend to populate it. Subscribers get the current snapshot
/// synchronously plus every subsequent snapshot broadcast through the service.
/// </summary>
public interface IProjectsService : IDisposable
{
    /// <summary>Snapshot as last applied for the requested organization.</summary>
    ProjectsSnapshot GetCurrent(Guid organizationId);

    /// <summary>
    /// Subscribes to snapshot updates for a single organization. The current
    /// snapshot is delivered to <paramref name="onUpdate"/> synchronously
    /// before this method returns so callers don't have to special-case an
    /// empty initial state.
    /// </summary>
    SubscriptionToken Subscribe(Guid organizationId, Action<ProjectsSnapshot> onUpdate);

    /// <summary>
    /// Triggers a refresh of the project list for the requested organization.
    /// Coalesced per organization so a flood of signals collapses into one fetch,
    /// and serialised - only one fetch per organization is in flight at any time.
    /// </summary>
    Task TryRefreshAsync(Guid organizationId, RefreshTrigger trigger = RefreshTrigger.User,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops every cached snapshot (used on logout / environment switch).
    /// </summary>
    void Reset();

    /// <summary>
    /// Drops the cached snapshot for one organization and removes its
    /// signal subscriptions (org switch / ephemeral org cleanup). Cheaper
    /// than <see cref="Reset"/> when other orgs' caches should survive -
    /// e.g. the user quick-switches between two companies often, so we
    /// don't want to refetch every org on each switch.
    /// </summary>
    void ReleaseOrganization(Guid organizationId);
}
