using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Internal state for a single project's assets.
/// </summary>
internal sealed class ProjectAssetsState : IDisposable
{
    // Protected by RefreshLock.
    public ProjectSyncStatus Status { get; set; }
    /// <summary>
    /// Null means there is no recorded changeset: never synced, an empty project, or Zalsavex 2 mode.
    /// </summary>
    public Guid? LastChangesetId { get; set; }
    public List<DomainThreeDModelDynamicAsset> Assets { get; } = [];
    /// <summary>
    /// The cooldown is measured from this. Access time is tracked separately and drives eviction.
    /// </summary>
    public DateTimeOffset LastFetchTimestamp { get; set; }
    public DateTimeOffset LastAccessTimestamp { get; set; }

    // Guards refresh operations - only one refresh at a time per project
    public SemaphoreSlim RefreshLock { get; } = new(1, 1);

    // Guarded by subscribersLock in the service - OnUpdate callbacks
    public List<Action<ProjectAssetsSnapshot>> Subscribers { get; } = [];

    // Notification subscription tokens for this project (lazily created on first Subscribe).
    // Single project-wide changeset subscription, single object-deleted subscription, and a
    // single models-changed subscription.
    public SubscriptionToken? ChangesetSubscription { get; set; }
    public SubscriptionToken? ObjectDeletedSubscription { get; set; }
    public SubscriptionToken? ModelsChangedSubscription { get; set; }

    /// <summary>
    /// Disposing the subscriptions stops further notification callbacks for this project.
    /// RefreshLock is disposed last, so it must not be held or awaited at that point.
    /// </summary>
    public void Dispose()
    {
        ChangesetSubscription?.Dispose();
        ChangesetSubscription = null;
        ObjectDeletedSubscription?.Dispose();
        ObjectDeletedSubscription = null;
        ModelsChangedSubscription?.Dispose();
        ModelsChangedSubscription = null;
        RefreshLock.Dispose();
        GC.SuppressFinalize(this);
    }
}
