/*
 * Keeps an in-memory cache of each project's dynamic 3D model assets in a concurrent dictionary of
 * per-project state objects, and pushes copied snapshots to registered callbacks whenever that
 * cache changes. The first subscriber for a project hooks backend notifications for changesets,
 * deleted objects and model changes. These notifications start background refreshes or edit the
 * cached list directly. Full refreshes go from TryRefreshAsync through RefreshCoreAsync to
 * FetchAssetsAsync, and the per-project RefreshLock semaphore serializes them against readers and
 * direct edits. Connection-state events mark synced caches Stale on disconnect and refresh every
 * cached project on connect. Entries are dropped when their last subscriber leaves, or by a timer
 * once they have no subscribers and have not been accessed within the retention window.
 */
using System.Collections.Concurrent;
using Almetia.Core;
using Almetia.Core.Serialization.Json.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Notifications;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Coordinates per-project asset caching: fetches, holds and vends <see cref="ProjectAssetsSnapshot"/>s,
/// subscribes to backend changeset notifications to keep the caches fresh, and supports
/// explicit refreshes with rate limiting. The source of truth for assets shared across
/// connected plugins.
/// </summary>
public sealed class ProjectAssetsService : IProjectAssetsService, IDisposable
{
    private readonly ITransport transport;
    private readonly IBackendNotificationService notifications;
    private readonly ILogger logger;
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    private readonly ProjectAssetsServiceOptions options;
    /// <summary>
    /// Keyed by DomainProject equality; deletion and model-change handlers instead resolve their
    /// state with TryGetStateForProject, which matches by Guid or ProjectId.
    /// </summary>
    private readonly ConcurrentDictionary<DomainProject, ProjectAssetsState> states = new();
    /// <summary>
    /// Calls OnCleanupTimerTick on a thread-pool thread every CacheCleanupInterval, with the first
    /// tick one interval after construction.
    /// </summary>
    private readonly Timer cleanupTimer;
    /// <summary>
    /// One lock shared by every project's subscriber list, held only to add, remove, count or copy,
    /// never while callbacks run.
    /// </summary>
    private readonly object subscribersLock = new();
    /// <summary>
    /// Set once by Dispose; public methods then throw, and event and timer handlers return early.
    /// </summary>
    private bool disposed;

    public ProjectAssetsService(
        IBackendNotificationService notifications,
        ITransport transport,
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        ILogger<ProjectAssetsService> logger,
        ProjectAssetsServiceOptions? options = null)
    {
        this.transport = transport.ThrowIfNull(nameof(transport));
        this.notifications = notifications.ThrowIfNull(nameof(notifications));
        this.logger = logger.ThrowIfNull(nameof(logger));
        // Read through CurrentValue on each refresh, so a change to IsZalsavex2 applies from the
        // next non-first sync.
        this.coreOptionsMonitor = coreOptionsMonitor;
        // With no options given, the defaults apply: a 30-second cooldown, 5-minute retention and
        // a 1-minute cleanup interval.
        this.options = options ?? new ProjectAssetsServiceOptions();

        cleanupTimer = new Timer(OnCleanupTimerTick, null, this.options.CacheCleanupInterval, this.options.CacheCleanupInterval);
        notifications.StateChanged += OnNotificationsStateChanged;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;

        // Unhooked before the states are torn down, so no new reconnect refresh is started over
        // them.
        notifications.StateChanged -= OnNotificationsStateChanged;

        cleanupTimer.Dispose();

        foreach (var kvp in states)
        {
            // Each state's Dispose releases its three notification tokens and its semaphore.
            kvp.Value.Dispose();
        }

        // Tokens handed out earlier still call Unsubscribe, which finds no state and returns.
        states.Clear();
    }

    /// <inheritdoc/>
    public async Task TryRefreshAsync(DomainProject project, RefreshTrigger trigger = RefreshTrigger.User, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        project.ThrowIfNull(nameof(project));

        var state = GetOrCreateState(project);
        // Stamped even when the refresh is skipped, so an explicit request keeps the entry out of
        // the cleanup pass.
        state.LastAccessTimestamp = DateTimeOffset.UtcNow;

        // Rate limit check: only cooldown-based user refreshes
        if (trigger == RefreshTrigger.User && IsWithinCooldown(state))
        {
            // Example: with a 30-second cooldown and a fetch 10 seconds ago, a user refresh lands
            // here, and subscribers still receive the current snapshot as an answer.
            logger.LogDebug("TryRefreshAsync skipped for {Project} due to rate limit cooldown.", project);
            NotifySubscribers(project, state);
            return;
        }

        // Non-blocking: skip if another refresh is already in progress
        if (!await state.RefreshLock.WaitAsync(0, ct))
        {
            logger.LogDebug("TryRefreshAsync skipped for {Project}, another refresh is in progress.", project);
            return;
        }

        // Captured before Status becomes Syncing, so RefreshCoreAsync can detect a first sync and
        // a cancellation can restore the earlier status.
        var statusBeforeRefresh = state.Status;
        try
        {
            state.Status = ProjectSyncStatus.Syncing;
            // Subscribers see Syncing before any network call is made.
            NotifySubscribers(project, state);

            await RefreshCoreAsync(project, state, statusBeforeRefresh, trigger, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Reached only when the caller's own token was cancelled; other cancellations fall
            // through to the general catch and set Error.
            logger.LogDebug("TryRefreshAsync cancelled for {Project}.", project);
            state.Status = statusBeforeRefresh;
            NotifySubscribers(project, state);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during TryRefreshAsync for {Project}.", project);
            // LastChangesetId is left as it was, so if no changeset was ever recorded, the next
            // refresh is treated as a first sync.
            state.Status = ProjectSyncStatus.Error;
            NotifySubscribers(project, state);
        }
        finally
        {
            // Only paths that acquired the lock reach this try, because both early returns happen
            // before it.
            state.RefreshLock.Release();
        }
    }

    /// <inheritdoc/>
    public SubscriptionToken Subscribe(DomainProject project, Action<ProjectAssetsSnapshot> onUpdate)
    {
        ThrowIfDisposed();
        project.ThrowIfNull(nameof(project));
        onUpdate.ThrowIfNull(nameof(onUpdate));

        var state = GetOrCreateState(project);
        state.LastAccessTimestamp = DateTimeOffset.UtcNow;

        lock (subscribersLock)
        {
            // List.Add permits duplicates; the same delegate added twice needs two unsubscribes,
            // because List.Remove removes one occurrence.
            state.Subscribers.Add(onUpdate);
        }

        // The first subscriber creates the three notification subscriptions, and later calls leave
        // them unchanged; no refresh is started here.
        EnsureProjectNotificationSubscriptions(project, state);

        logger.LogDebug("Subscriber added for {Project}. Total subscribers: {Count}.", project, state.Subscribers.Count);

        // The token unsubscribes this exact delegate instance from this project key.
        return new SubscriptionToken(() => Unsubscribe(project, onUpdate));
    }

    /// <inheritdoc/>
    public ProjectAssetsSnapshot? GetCurrent(DomainProject project)
    {
        ThrowIfDisposed();
        project.ThrowIfNull(nameof(project));

        // Unlike the other public methods, this lookup never creates state for an unknown project.
        if (!states.TryGetValue(project, out var state))
        {
            return null;
        }

        state.LastAccessTimestamp = DateTimeOffset.UtcNow;

        if (state.Status == ProjectSyncStatus.NeverSynced)
        {
            return null;
        }

        // A blocking wait that lasts until any running refresh or direct edit finishes, so the
        // copied list is never seen half-replaced.
        state.RefreshLock.Wait();
        try
        {
            return CreateSnapshot(project, state);
        }
        finally
        {
            state.RefreshLock.Release();
        }
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(ProjectAssetsService));
        }
    }

    private async Task RefreshCoreAsync(DomainProject project, ProjectAssetsState state, ProjectSyncStatus statusBeforeRefresh, RefreshTrigger trigger, CancellationToken ct)
    {
        switch (trigger)
        {
            case RefreshTrigger.ContentReady:
            case RefreshTrigger.Reconnection:
                // Bypass changeset diff entirely
                await FetchAssetsAsync(project, state, state.LastChangesetId, ct);
                return;
        }

        // Null asks the transport for all changesets; otherwise only those after the last applied
        // one.
        // A previous refresh that failed or was cancelled before recording any changeset counts as
        // a first sync, since the cache may never have been filled.
        var isFirstSync = statusBeforeRefresh == ProjectSyncStatus.NeverSynced ||
                          (state.LastChangesetId == null && statusBeforeRefresh is ProjectSyncStatus.Error or ProjectSyncStatus.Syncing);
        // Example: the status before refresh was Error and no changeset was recorded, so
        // sinceChangesetId is null and every changeset is requested.
        var sinceChangesetId = !isFirstSync
            ? state.LastChangesetId
            : (Guid?)null;

        var changesets = await transport.GetChangesetsAsync(project.ProjectId, sinceChangesetId, ct);

        // First sync: fetch without any changeset comparison
        if (isFirstSync)
        {
            // The head is the newest changeset by Timestamp; an empty project yields null, so it
            // is recorded as having no changeset.
            var headChangesetId = changesets.Count > 0
                ? changesets.OrderByDescending(static c => c.Timestamp).First().ChangesetId
                : (Guid?)null;
            await FetchAssetsAsync(project, state, headChangesetId, ct);
            return;
        }

        // Subsequent syncs: skip fetch if nothing changed
        // Unless, in the case of Zalsavex 2, we're already getting all assets (avoiding rest calls)
        if (changesets.Count == 0 && !coreOptionsMonitor.CurrentValue.IsZalsavex2)
        {
            logger.LogDebug("No changeset updates for {Project}, skipping asset fetch.", project);
            // The fetch timestamp is still reset, so a user cooldown restarts even though no
            // assets were fetched.
            state.LastFetchTimestamp = DateTimeOffset.UtcNow;
            state.Status = ProjectSyncStatus.Synced;
            NotifySubscribers(project, state);
            return;
        }

        // Fetch assets for the latest changeset
        var latestChangesetId = !coreOptionsMonitor.CurrentValue.IsZalsavex2
            ? changesets.OrderByDescending(static c => c.Timestamp).First().ChangesetId
            : (Guid?)null;

        // Outside Zalsavex 2 the list is non-empty here because of the check above. In Zalsavex 2
        // null is recorded, so later syncs pass null and request every changeset.
        await FetchAssetsAsync(project, state, latestChangesetId, ct);
    }

    private async Task FetchAssetsAsync(DomainProject project, ProjectAssetsState state, Guid? changesetId, CancellationToken ct)
    {
        // A null result from the transport becomes an empty list, which empties the cache.
        var assets = (await transport.GetDynamicAssets(project, ct))?.ToList() ?? new List<DomainThreeDModelDynamicAsset>();

        // The list is cleared and refilled in place because Assets has no setter; callers hold
        // RefreshLock around this replacement.
        state.Assets.Clear();
        state.Assets.AddRange(assets);
        state.LastChangesetId = changesetId;
        state.LastFetchTimestamp = DateTimeOffset.UtcNow;
        state.Status = ProjectSyncStatus.Synced;

        logger.LogDebug("Asset fetch for {Project}: {Count} assets, changeset {ChangesetId}.",
            project, assets.Count, changesetId);

        NotifySubscribers(project, state);
    }

    private ProjectAssetsState GetOrCreateState(DomainProject project)
    {
        // Creates a fresh state for a project on its first use through Subscribe or
        // TryRefreshAsync.
        return states.GetOrAdd(project, static _ => new ProjectAssetsState());
    }

    private bool IsWithinCooldown(ProjectAssetsState state)
    {
        // A NeverSynced project is never in cooldown, so its first user refresh always proceeds.
        return state.Status != ProjectSyncStatus.NeverSynced &&
               DateTimeOffset.UtcNow - state.LastFetchTimestamp < options.RefreshCooldown;
    }

    private static ProjectAssetsSnapshot CreateSnapshot(DomainProject project, ProjectAssetsState state)
    {
        return new ProjectAssetsSnapshot(
            project,
            state.Assets.ToList().AsReadOnly(),
            state.LastChangesetId,
            state.LastFetchTimestamp,
            state.Status);
    }

    private void Unsubscribe(DomainProject project, Action<ProjectAssetsSnapshot> onUpdate)
    {
        if (!states.TryGetValue(project, out var state))
        {
            return;
        }

        bool noMoreSubscribers;
        lock (subscribersLock)
        {
            state.Subscribers.Remove(onUpdate);
            noMoreSubscribers = state.Subscribers.Count == 0;
        }

        // Removing the last subscriber drops the state at once and disposes its notification
        // tokens, without waiting for the retention timer.
        if (noMoreSubscribers && states.TryRemove(project, out var removedState))
        {
            // Drop state entirely when no more subscribers
            removedState.Dispose();
            logger.LogDebug("Subscriber removed for {Project}. State dropped.", project);
        }
        else
        {
            logger.LogDebug("Subscriber removed for {Project}. Remaining subscribers: {Count}.",
                project, state.Subscribers.Count);
        }
    }

    private void NotifySubscribers(DomainProject project, ProjectAssetsState state)
    {
        // Built once and shared by every callback for this notification.
        var snapshot = CreateSnapshot(project, state);

        // Snapshot subscribers under lock to avoid mutation during iteration
        List<Action<ProjectAssetsSnapshot>> subscribersCopy;
        lock (subscribersLock)
        {
            subscribersCopy = state.Subscribers.ToList();
        }

        foreach (var subscriber in subscribersCopy)
        {
            try
            {
                // Callbacks run synchronously on the notifying thread; an exception from one is
                // logged and the remaining callbacks still run.
                subscriber(snapshot);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error notifying subscriber for {Project}.", project);
            }
        }
    }

    private void OnCleanupTimerTick(object? timerState)
    {
        if (disposed) return;

        var now = DateTimeOffset.UtcNow;
        // Candidates are collected first and removed in a second pass; TryRemove skips any entry
        // that Unsubscribe has already dropped.
        var projectsToRemove = new List<DomainProject>();

        foreach (var kvp in states)
        {
            var project = kvp.Key;
            var state = kvp.Value;

            bool hasSubscribers;
            lock (subscribersLock)
            {
                hasSubscribers = state.Subscribers.Count > 0;
            }

            // Example: with 5-minute retention, an entry with no subscribers that was last
            // accessed 6 minutes ago is evicted and reported through OnCacheEvicted.
            if (!hasSubscribers && (now - state.LastAccessTimestamp) > options.CacheRetentionWithoutSubscribers)
            {
                projectsToRemove.Add(project);
            }
        }

        foreach (var project in projectsToRemove)
        {
            if (states.TryRemove(project, out var state))
            {
                state.Dispose();
                logger.LogDebug("Cache evicted for {Project} (no subscribers, stale).", project);
                options.OnCacheEvicted?.Invoke(project);
            }
        }
    }

    internal void EvictProject(long projectId)
    {
        // The probe carries only ProjectId, so the match depends on DomainProject equality
        // accepting it for the stored key.
        var probe = new DomainProject { ProjectId = projectId };

        if (!states.TryRemove(probe, out var state))
        {
            return;
        }

        // Subscribers receive an empty NeverSynced snapshot before the state is disposed, so they
        // can clear whatever they display.
        var emptySnapshot = new ProjectAssetsSnapshot(
            probe,
            Array.Empty<DomainThreeDModelDynamicAsset>(),
            null,
            DateTimeOffset.UtcNow,
            ProjectSyncStatus.NeverSynced);

        List<Action<ProjectAssetsSnapshot>> subscribersCopy;
        lock (subscribersLock)
        {
            subscribersCopy = state.Subscribers.ToList();
        }

        foreach (var subscriber in subscribersCopy)
        {
            try { subscriber(emptySnapshot); }
            catch (Exception ex) { logger.LogError(ex, "Error notifying subscriber during eviction for project {ProjectId}.", projectId); }
        }

        state.Dispose();
        logger.LogInformation("DomainProject {ProjectId} evicted from ProjectAssetsService.", projectId);
    }

    private void EnsureProjectNotificationSubscriptions(DomainProject project, ProjectAssetsState state)
    {
        // ??= creates each subscription at most once for the life of this state.
        state.ChangesetSubscription ??= notifications.SubscribeToProjectChangesets(project, OnChangesetCreated);
        state.ObjectDeletedSubscription ??= notifications.SubscribeToProjectObjectDeleted(project, deleted => OnProjectObjectDeleted(project, deleted));
        state.ModelsChangedSubscription ??= notifications.SubscribeToProjectModelsChanges(project, change => OnModelsChanged(project, change));
    }

    private void RemoveAssetFromCache(DomainProject project, Guid assetId)
    {
        // RemoveAssetFromCache takes no lock itself; both of its callers hold RefreshLock while it
        // runs.
        if (!TryGetStateForProject(project, out var stateKey, out var state))
        {
            return;
        }

        var removed = state.Assets.RemoveAll(a => a.ObjectId == assetId);
        // An id that is not in the cache produces no timestamp update and no notification.
        if (removed == 0)
        {
            return;
        }

        state.LastAccessTimestamp = DateTimeOffset.UtcNow;
        logger.LogDebug("Removed asset {AssetId} from cache for {Project}.", assetId, stateKey);
        NotifySubscribers(stateKey, state);
    }

    // Resolves the cached state whose key matches the incoming project. When the incoming DomainProject
    // carries a ProjectGuid it is matched against registered scopes by Guid; otherwise the match falls
    // back to comparing ProjectId so federated/Guid-less callers still resolve.
    private bool TryGetStateForProject(DomainProject project, out DomainProject stateKey, out ProjectAssetsState state)
    {
        // This is a linear scan over every cached project, and the first match wins.
        foreach (var kvp in states)
        {
            if (ProjectScopeMatches(kvp.Key, project))
            {
                stateKey = kvp.Key;
                state = kvp.Value;
                return true;
            }
        }

        stateKey = project;
        state = null!;
        return false;
    }

    private static bool ProjectScopeMatches(DomainProject registered, DomainProject incoming)
    {
        var registeredGuid = registered.ProjectGuid;
        var incomingGuid = incoming.ProjectGuid;
        if (registeredGuid.HasValue && incomingGuid.HasValue && registeredGuid.Value != Guid.Empty)
        {
            // Example: registered with Guid A and id 7, incoming with Guid B and id 7, this still
            // matches by id. A registered Guid.Empty falls through to the id-only rule below.
            return registeredGuid == incomingGuid || (registered.ProjectId > 0 && incoming.ProjectId > 0 && registered.ProjectId == incoming.ProjectId);
        }

        // Ids of zero or below never match, so two projects without usable ids do not match unless
        // their Guids do.
        return registered.ProjectId > 0 && incoming.ProjectId > 0 && registered.ProjectId == incoming.ProjectId;
    }

    private void OnNotificationsStateChanged(NotificationsClientState newState)
    {
        if (disposed) return;

        logger.LogDebug("Notifications state changed to {State}.", newState);

        if (newState is NotificationsClientState.NotConnected or NotificationsClientState.Reconnecting or NotificationsClientState.Disconnected)
        {
            // Mark all Synced projects as Stale on disconnect
            foreach (var kvp in states)
            {
                if (kvp.Value.Status == ProjectSyncStatus.Synced)
                {
                    // Only Synced becomes Stale; Syncing, Error and NeverSynced are left as they
                    // are.
                    kvp.Value.Status = ProjectSyncStatus.Stale;
                }
            }
        }
        else if (newState == NotificationsClientState.Connected)
        {
            // Trigger refresh for all projects on reconnect
            Task.Run(async () =>
            {
                foreach (var kvp in states)
                {
                    try
                    {
                        await TryRefreshAsync(kvp.Key, RefreshTrigger.Reconnection);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error refreshing {Project} after reconnection.", kvp.Key);
                    }
                }
            });
        }
    }

    private void OnChangesetCreated(DomainProject project, Guid changesetId)
    {
        if (disposed) return;

        // A Guid.Empty changeset always refreshes. A changeset equal to the last applied one is
        // skipped, but only when the project key matches exactly.
        if (changesetId != Guid.Empty && states.TryGetValue(project, out var state) && state.LastChangesetId == changesetId)
        {
            logger.LogDebug("Changeset {ChangesetId} for {Project} already applied, skipping refresh.", changesetId, project);
            return;
        }

        logger.LogDebug("Changeset {ChangesetId} created for {Project}; refreshing assets.", changesetId, project);

        Task.Run(async () =>
        {
            try
            {
                // The Notification trigger is not rate limited, but it is dropped if a refresh is
                // already running.
                await TryRefreshAsync(project, RefreshTrigger.Notification);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error refreshing {Project} after changeset created callback.", project);
            }
        });
    }

    private void OnModelsChanged(DomainProject project, ModelsChange change)
    {
        if (disposed) return;

        logger.LogDebug("Model {ModelId} {ChangeType} for {Project}.", change.ModelId, change.Type, project);

        if (change.Type == ModelsChangeType.Removed)
        {
            // assets.json hasn't been updated yet when this notification arrives, so a full
            // refresh would just re-fetch the stale list. Apply the change directly.
            Task.Run(async () =>
            {
                if (!TryGetStateForProject(project, out var stateKey, out var state))
                {
                    return;
                }

                // This waits for the lock instead of skipping, so the removal is applied after any
                // refresh that is in flight.
                await state.RefreshLock.WaitAsync();
                try
                {
                    RemoveAssetFromCache(project, change.ModelId);
                }
                finally
                {
                    state.RefreshLock.Release();
                }
            });
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                // Added or changed models are upserted one at a time instead of refetching the
                // whole asset list.
                await FetchModelAndAddOrUpdate(project, change.ModelId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error upserting model {ModelId} for {Project} after model list changed callback.", change.ModelId, project);
            }
        });
    }

    private async Task FetchModelAndAddOrUpdate(DomainProject project, Guid modelId)
    {
        if (!TryGetStateForProject(project, out var stateKey, out var state))
        {
            return;
        }

        if (state.Status == ProjectSyncStatus.NeverSynced)
        {
            // A cache that has never synced gets no partial entry; its first full fetch will
            // include the model.
            return;
        }

        DomainThreeDModelDynamicAsset? asset;
        try
        {
            // The fetch happens before taking the lock, so readers are not blocked during the
            // network wait.
            asset = await transport.GetDynamicAsset(stateKey, modelId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to fetch model {ModelId} for {Project}; falling back to full refresh.", modelId, stateKey);
            // If the single-model fetch fails, a full refresh reconciles the cache instead.
            await TryRefreshAsync(stateKey, RefreshTrigger.Notification);
            return;
        }

        if (asset is null)
        {
            logger.LogDebug("Model {ModelId} for {Project} has no data yet; skipping upsert.", modelId, stateKey);
            return;
        }

        await state.RefreshLock.WaitAsync();
        try
        {
            // Any entry with the same ObjectId is replaced, so a repeated notification never
            // duplicates the model.
            state.Assets.RemoveAll(a => a.ObjectId == modelId);
            state.Assets.Add(asset);
            // Status becomes Synced even if it was Stale or Error, because the cache has just been
            // updated from the backend.
            state.Status = ProjectSyncStatus.Synced;
            state.LastAccessTimestamp = DateTimeOffset.UtcNow;
            logger.LogDebug("Upserted model {ModelId} in cache for {Project}.", modelId, stateKey);
            NotifySubscribers(stateKey, state);
        }
        finally
        {
            state.RefreshLock.Release();
        }
    }

    private void OnProjectObjectDeleted(DomainProject project, DomainDeletedObject deletedObject)
    {
        if (disposed) return;

        // Only react to model asset deletions.
        var type = deletedObject.DeletedObjectType;
        // The notification carries the object type as a uint, so the enum is cast for the
        // comparison.
        if (type != (uint)Almetia.Core.Model.AlmetiaObjectType.ThreeDModelDynamicAsset)
        {
            return;
        }

        logger.LogDebug("Asset {AssetId} deleted for {Project}; removing from cache.", deletedObject.ObjectId, project);

        // RemoveAssetFromCache looks the state up again with the same scope match, so it edits the
        // state whose lock is taken below.
        if (!TryGetStateForProject(project, out var stateKey, out var state))
        {
            return;
        }

        // Snapshot/cache state lives under RefreshLock - take it before mutating.
        state.RefreshLock.Wait();
        try
        {
            RemoveAssetFromCache(project, deletedObject.ObjectId);
        }
        finally
        {
            state.RefreshLock.Release();
        }
    }
}
