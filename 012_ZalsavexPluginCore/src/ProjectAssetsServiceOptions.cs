using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Options for <see cref="ProjectAssetsService"/>.
/// </summary>
public sealed class ProjectAssetsServiceOptions
{
    /// <summary>
    /// Optional callback invoked when a project's cached assets are evicted (no subscribers, stale).
    /// </summary>
    public Action<DomainProject>? OnCacheEvicted { get; set; }

    /// <summary>
    /// Minimum time between user-initiated refreshes (rate limiting). Default: 30 seconds.
    /// </summary>
    public TimeSpan RefreshCooldown { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long to keep a stale cache entry after all subscribers unsubscribe. Default: 5 minutes.
    /// </summary>
    public TimeSpan CacheRetentionWithoutSubscribers { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How often to check whether stale entries should be removed. Default: 1 minute.
    /// </summary>
    public TimeSpan CacheCleanupInterval { get; set; } = TimeSpan.FromMinutes(1);
}
