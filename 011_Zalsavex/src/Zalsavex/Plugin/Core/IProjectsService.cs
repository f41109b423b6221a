/*
 * Contract for project snapshots kept per organization ID: read the current snapshot, subscribe to
 * updates, request a refresh, release one organization, or reset.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core;

public interface IProjectsService : IDisposable
{
    ProjectsSnapshot GetCurrent(Guid organizationId);

    SubscriptionToken Subscribe(Guid organizationId, Action<ProjectsSnapshot> onUpdate);

    Task TryRefreshAsync(Guid organizationId, RefreshTrigger trigger = RefreshTrigger.User, CancellationToken cancellationToken = default);

    void Reset();
    
    void ReleaseOrganization(Guid organizationId);
}
