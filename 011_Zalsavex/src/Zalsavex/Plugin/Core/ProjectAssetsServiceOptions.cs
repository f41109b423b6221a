using System;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Configuration options for the project assets service.
/// </summary>
public sealed class ProjectAssetsServiceOptions
{
    /// <summary>
    /// Minimum time between network refreshes for a project (incremental sync and full refetch).
    /// Does not apply to user-triggered Refresh or Manual sync mode.
    /// </summary>
    public TimeSpan RefreshCooldown { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Time to retain cached data for a project after its last subscriber unsubscribes.
    /// </summary>
    public TimeSpan CacheRetentionWithoutSubscribers { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Interval at which the service checks cached projects for eviction when no subscribers remain.
    /// </summary>
    public TimeSpan CacheCleanupInterval { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Called after a project's cache entry is removed due to inactivity (no subscribers and retention TTL elapsed).
    /// Use to release heavier per-project caches (e.g. preview meshes) on an appropriate thread.
    /// </summary>
    public Action<DomainProject> OnCacheEvicted { get; set; }
}
