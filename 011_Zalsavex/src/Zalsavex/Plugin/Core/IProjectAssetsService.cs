using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Per-project asset cache. GetCurrent reads from the cache without calling the backend, and
/// TryRefreshAsync updates it from the backend.
/// </summary>
public interface IProjectAssetsService : IDisposable
{
    /// <summary>
    /// Gets the current cached assets (synchronous).
    /// </summary>
    ProjectAssetsSnapshot GetCurrent(DomainProject project);

    /// <summary>
    /// Attempts to refresh project assets from backend.
    /// </summary>
    Task TryRefreshAsync(DomainProject project, RefreshTrigger trigger = RefreshTrigger.User, CancellationToken ct = default);

    /// <summary>
    /// Subscribes to changes.
    /// </summary>
    SubscriptionToken Subscribe(DomainProject project, Action<ProjectAssetsSnapshot> onUpdate);
}
