using System;
using System.Collections.Generic;
using System.Threading;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Tracks mutable state for a project's assets.
/// </summary>
internal sealed class ProjectAssetsState : IDisposable
{
    /// <summary>
    /// Gets or sets the current sync status.
    /// </summary>
    public ProjectSyncStatus Status { get; set; }

    /// <summary>
    /// Gets or sets the latest changeset ID.
    /// </summary>
    public Guid? LastChangesetId { get; set; }

    /// <summary>
    /// Gets the cached working set of all assets for this project.
    /// This mirrors the server's current state; soft-deleted assets are excluded.
    /// </summary>
    public List<DomainThreeDModelDynamicAsset> Assets { get; }

    /// <summary>
    /// Gets or sets the timestamp of the last network fetch for this project.
    /// Used to enforce minimum refresh cooldown regardless of which mode (Inherit or Manual) triggered the fetch.
    /// </summary>
    public DateTimeOffset LastFetchTimestamp { get; set; }

    /// <summary>
    /// Gets or sets the timestamp of the last subscribe/unsubscribe activity for this project.
    /// Used for bounded cache retention when no subscribers remain.
    /// </summary>
    public DateTimeOffset LastAccessTimestamp { get; set; }

    /// <summary>
    /// Gets the semaphore that guards the full-fetch refresh path for this project.
    /// Ensures only one full fetch and one metadata reconcile run at a time per project;
    /// concurrent full-fetch requests for the same project return without spawning parallel work.
    /// </summary>
    public SemaphoreSlim RefreshLock { get; }

    /// <summary>
    /// Callbacks that receive each emitted snapshot for this project. The list is mutable and not
    /// synchronized here, so callers that add, remove or iterate it from several threads must guard
    /// it themselves.
    /// </summary>
    public List<Action<ProjectAssetsSnapshot>> Subscribers { get; }

    /// <summary>
    /// Gets or sets the subscription on the owning <see cref="DomainProject"/> for <c>ObjectsChanged</c>.
    /// </summary>
    public SubscriptionToken ChangesetSubscription { get; set; }

    /// <summary>
    /// Gets or sets the subscription on the owning <see cref="DomainProject"/> for <c>ObjectDeleted</c>.
    /// </summary>
    public SubscriptionToken ObjectDeletedSubscription { get; set; }

    /// <summary>
    /// Gets or sets the subscription on the owning <see cref="DomainProject"/> for
    /// <see cref="DomainProject.ModelsChanged"/>.
    /// </summary>
    public SubscriptionToken ModelsChangedSubscription { get; set; }

    /// <summary>
    /// The lists start empty, not null, so a new state can be read and subscribed to before the
    /// first fetch completes.
    /// </summary>
    public ProjectAssetsState()
    {
        Assets = new List<DomainThreeDModelDynamicAsset>();
        Subscribers = new List<Action<ProjectAssetsSnapshot>>();
        // Initial and maximum count of one make this a mutual-exclusion lock: at most one holder
        // enters the refresh path at a time.
        RefreshLock = new SemaphoreSlim(1, 1);
    }

    public void Dispose()
    {
        // Each token is disposed and then set to null, so a second Dispose call skips it and later
        // reads see no subscription.
        ChangesetSubscription?.Dispose();
        ChangesetSubscription = null;
        ObjectDeletedSubscription?.Dispose();
        ObjectDeletedSubscription = null;
        ModelsChangedSubscription?.Dispose();
        ModelsChangedSubscription = null;
        // The semaphore is disposed last, after the subscriptions are released. Any code still
        // waiting on or releasing it after this point will fail.
        RefreshLock.Dispose();
        GC.SuppressFinalize(this);
    }
}
