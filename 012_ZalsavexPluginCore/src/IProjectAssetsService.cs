using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Owns the asset buckets for one project (3D / PDF / Photos / Documents) and
/// is the sole authority that reaches the backend to populate them. Subscribers
/// get the current snapshot synchronously, plus every subsequent snapshot
/// broadcast through the service.
///
/// Refresh triggers are intentionally limited:
///   - <see cref="RefreshTrigger.User"/> always fires (palette open, etc.)
///   - <see cref="RefreshTrigger.Signals"/> fires on backend change events
///   - <see cref="RefreshTrigger.Timer"/> is reserved; the service won't honour
///     it on its own (no periodic polling) but explicit callers may still use it.
/// </summary>
public interface IProjectAssetsService : IDisposable
{
    /// <summary>
    /// Triggers a refresh of the buckets for this project. Coalesced per project
    /// so a flood of signals collapses into one fetch.
    /// </summary>
    Task TryRefreshAsync(DomainProject project, RefreshTrigger trigger = RefreshTrigger.User,
        CancellationToken ct = default);

    /// <summary>
    /// Subscribes to snapshot updates. The current snapshot is delivered to
    /// <paramref name="onUpdate"/> synchronously before this method returns so
    /// callers don't have to special-case an empty initial state.
    /// </summary>
    SubscriptionToken Subscribe(DomainProject project, Action<ProjectAssetsSnapshot> onUpdate);

    /// <summary>Snapshot as last applied (empty until first refresh lands).</summary>
    ProjectAssetsSnapshot GetCurrent(DomainProject project);
}
