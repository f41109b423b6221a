/*
 * Keeps a per-project cache of dynamic 3D model assets in memory, fetches them through the
 * transport and pushes snapshots to subscribers whenever the cache or its sync status changes.
 * Each project's state lives in a concurrent dictionary; its RefreshLock serialises full
 * refreshes, single-model upserts, deletions and snapshot reads, while one shared lock guards
 * every subscriber list. Callers either refresh on demand or subscribe, and subscribing also hooks
 * the project's changeset, object-deleted and model-change notifications, which then drive
 * background refreshes or in-place edits of the cache. A periodic timer evicts states that have no
 * subscribers and have not been accessed within the retention window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Serialization.Json.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Notifications;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core;

public sealed class ProjectAssetsService : IProjectAssetsService
{
    /// <summary>
    /// Fires first after one CacheCleanupInterval and then once per interval, starting from
    /// construction until Dispose.
    /// </summary>
    private readonly Timer cleanupTimer;

    private readonly ITransport transport;
    private readonly IBackendNotificationService notifications;
    private readonly ILogger logger;
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    private readonly ProjectAssetsServiceOptions options;

    /// <summary>
    /// One state per project key, created lazily by GetOrCreateState and removed by the last
    /// Unsubscribe, timer eviction, EvictProject or Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<DomainProject, ProjectAssetsState> states = new();
    /// <summary>
    /// A single lock shared by the subscriber lists of all projects, so adding, removing, counting
    /// and copying subscribers never interleave.
    /// </summary>
    private readonly object subscribersLock = new();
    /// <summary>
    /// Set once by Dispose; callbacks and the timer check it and return early instead of throwing.
    /// </summary>
    private bool disposed;

    public ProjectAssetsService(
        IBackendNotificationService notifications,
        ITransport transport,
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        ILogger<ProjectAssetsService> logger,
        ProjectAssetsServiceOptions? options = null)
    {
        this.transport = transport.ThrowIfNull();
        this.notifications = notifications.ThrowIfNull();
        this.logger = logger.ThrowIfNull();
        this.coreOptionsMonitor = coreOptionsMonitor;
        // A null options argument falls back to a default-constructed options object, whose
        // cooldown, interval and retention values then apply.
        this.options = options ?? new();
        cleanupTimer = new(
            OnCleanupTimerTick,
            state: null,
            dueTime: this.options.CacheCleanupInterval,
            period: this.options.CacheCleanupInterval);
        // Hooked last so connection changes only reach a fully initialised instance.
        notifications.StateChanged += OnNotificationsStateChanged;
    }

    public void Dispose()
    {
        // Repeated Dispose calls are no-ops.
        if (disposed)
        {
            return;
        }

        disposed = true;
        notifications.StateChanged -= OnNotificationsStateChanged;
        cleanupTimer.Dispose();

        // Each cached state is disposed before the dictionary is cleared, so no state outlives the
        // service.
        foreach (KeyValuePair<DomainProject, ProjectAssetsState> kvp in states)
        {
            kvp.Value.Dispose();
        }

        states.Clear();
    }

    public async Task TryRefreshAsync(DomainProject project, RefreshTrigger trigger = RefreshTrigger.User, CancellationToken ct = default)
    {
        ThrowIfDisposed();
        _ = project.ThrowIfNull();

        ProjectAssetsState state = GetOrCreateState(project);
        // Recorded before the cooldown and lock checks, so even a skipped refresh postpones timer
        // eviction.
        state.LastAccessTimestamp = DateTimeOffset.UtcNow;

        // Only user-triggered refreshes honour the cooldown; notification and reconnection
        // refreshes always proceed. Example: with a 30 second RefreshCooldown and the last fetch
        // 10 seconds ago, 10 < 30, so the current snapshot is re-sent and no fetch happens.
        if (trigger == RefreshTrigger.User && IsWithinCooldown(state))
        {
            logger.LogDebug("TryRefreshAsync skipped for {Project} due to rate limit cooldown.", project);
            NotifySubscribers(project, state);
            return;
        }

        // A zero timeout makes this a try-acquire: if another refresh, upsert or deletion holds
        // the lock, this call returns at once rather than queueing.
        if (!await state.RefreshLock.WaitAsync(0, ct))
        {
            logger.LogDebug("TryRefreshAsync skipped for {Project}, another refresh is in progress.", project);
            return;
        }

        // Kept so a cancelled refresh can roll back from Syncing to whatever status the project
        // had before.
        ProjectSyncStatus statusBeforeRefresh = state.Status;
        try
        {
            state.Status = ProjectSyncStatus.Syncing;
            // Subscribers see the Syncing status before any network call starts.
            NotifySubscribers(project, state);
            await RefreshCoreAsync(project, state, statusBeforeRefresh, trigger, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            logger.LogDebug("TryRefreshAsync cancelled for {Project}.", project);
            state.Status = statusBeforeRefresh;
            NotifySubscribers(project, state);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during TryRefreshAsync for {Project}.", project);
            state.Status = ProjectSyncStatus.Error;
            NotifySubscribers(project, state);
        }
        finally
        {
            state.RefreshLock.Release();
        }
    }

    public SubscriptionToken Subscribe(DomainProject project, Action<ProjectAssetsSnapshot> onUpdate)
    {
        ThrowIfDisposed();
        _ = project.ThrowIfNull();
        _ = onUpdate.ThrowIfNull();

        ProjectAssetsState state = GetOrCreateState(project);
        state.LastAccessTimestamp = DateTimeOffset.UtcNow;

        lock (subscribersLock)
        {
            state.Subscribers.Add(onUpdate);
        }

        EnsureProjectNotificationSubscriptions(project, state);
        logger.LogDebug("Subscriber added for {Project}. Total subscribers: {Count}.", project, state.Subscribers.Count);
        return new SubscriptionToken(() => Unsubscribe(project, onUpdate));
    }

    public ProjectAssetsSnapshot? GetCurrent(DomainProject project)
    {
        ThrowIfDisposed();
        _ = project.ThrowIfNull();

        if (!states.TryGetValue(project, out ProjectAssetsState? state))
        {
            return null;
        }

        state.LastAccessTimestamp = DateTimeOffset.UtcNow;
        if (state.Status == ProjectSyncStatus.NeverSynced)
        {
            return null;
        }

        // Blocks the calling thread until any running refresh finishes, so the snapshot never
        // shows a half-replaced asset list.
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

    private async Task RefreshCoreAsync(
        DomainProject project,
        ProjectAssetsState state,
        ProjectSyncStatus statusBeforeRefresh,
        RefreshTrigger trigger,
        CancellationToken ct)
    {
        // Notification and reconnection refreshes skip the changeset query entirely and refetch
        // all assets, keeping the stored changeset id unchanged.
        if (trigger is RefreshTrigger.Notification or RefreshTrigger.Reconnection)
        {
            await FetchAssetsAsync(project, state, state.LastChangesetId, ct);
            return;
        }

        // A previous refresh that failed before recording any changeset counts as a first sync,
        // since the cache may never have been filled.
        bool isFirstSync = statusBeforeRefresh == ProjectSyncStatus.NeverSynced
            || (statusBeforeRefresh == ProjectSyncStatus.Error && state.LastChangesetId == null);

        // A first sync asks for changesets with no starting id; later syncs pass the last applied
        // id.
        IReadOnlyList<ChangesetMetadata> changesetsResponse = await transport.GetChangesetsAsync(
            project.ProjectId,
            isFirstSync ? null : state.LastChangesetId,
            ct);

        if (isFirstSync)
        {
            // The newest changeset by Timestamp becomes the recorded id. Example: changesets
            // stamped t1 and t2 with t2 later yield t2's id; an empty response records null.
            Guid? bestChangeset = changesetsResponse.Count > 0
                ? changesetsResponse.OrderByDescending(c => c.Timestamp).First().ChangesetId
                : null;
            await FetchAssetsAsync(project, state, bestChangeset, ct);
            return;
        }

        // With no new changesets, the cached assets are kept and only the fetch time and status
        // move on. This does not apply when IsZalsavex2 is set: that path always refetches.
        if (changesetsResponse.Count == 0 && !coreOptionsMonitor.CurrentValue.IsZalsavex2)
        {
            logger.LogDebug("No changeset updates for {Project}, skipping asset fetch.", project);
            state.LastFetchTimestamp = DateTimeOffset.UtcNow;
            state.Status = ProjectSyncStatus.Synced;
            NotifySubscribers(project, state);
            return;
        }

        // Reaching here without IsZalsavex2 means the list is non-empty, so First() cannot throw.
        // With IsZalsavex2 the stored id is always null.
        Guid? latestChangesetId = coreOptionsMonitor.CurrentValue.IsZalsavex2
            ? null
            : changesetsResponse.OrderByDescending(c => c.Timestamp).First().ChangesetId;
        await FetchAssetsAsync(project, state, latestChangesetId, ct);
    }

    private async Task FetchAssetsAsync(
        DomainProject project,
        ProjectAssetsState state,
        Guid? changesetId,
        CancellationToken ct)
    {
        // A null response from the transport is treated as an empty asset list.
        List<DomainThreeDModelDynamicAsset> assets =
            (await transport.GetDynamicAssets(project, ct))?.ToList() ?? [];

        // The list is replaced wholesale, so assets missing from the response drop out of the
        // cache.
        state.Assets.Clear();
        state.Assets.AddRange(assets);
        state.LastChangesetId = changesetId;
        state.LastFetchTimestamp = DateTimeOffset.UtcNow;
        state.Status = ProjectSyncStatus.Synced;

        logger.LogDebug(
            "Asset fetch for {Project}: {Count} assets, changeset {ChangesetId}.",
            project,
            assets.Count,
            changesetId);
        NotifySubscribers(project, state);
    }

    private ProjectAssetsState GetOrCreateState(DomainProject project)
    {
        ProjectAssetsState state = states.GetOrAdd(project, _ => new ProjectAssetsState());

        return state;
    }

    /// <summary>
    /// A project that has never synced is never in cooldown, so the first user refresh always runs.
    /// </summary>
    private bool IsWithinCooldown(ProjectAssetsState state) =>
        state.Status != ProjectSyncStatus.NeverSynced &&
        DateTimeOffset.UtcNow - state.LastFetchTimestamp < options.RefreshCooldown;

    /// <summary>
    /// The assets are copied into a new read-only list, so later edits to the cache do not show up
    /// in a snapshot already handed out.
    /// </summary>
    private static ProjectAssetsSnapshot CreateSnapshot(DomainProject project, ProjectAssetsState state) =>
        new(
            project,
            state.Assets.ToList().AsReadOnly(),
            state.LastChangesetId,
            state.LastFetchTimestamp,
            state.Status);

    private void Unsubscribe(DomainProject project, Action<ProjectAssetsSnapshot> onUpdate)
    {
        if (!states.TryGetValue(project, out ProjectAssetsState? state))
        {
            return;
        }

        bool removeState;
        lock (subscribersLock)
        {
            // Removing a callback that is not in the list changes nothing, and the count still
            // decides whether the state is dropped.
            state.Subscribers.Remove(onUpdate);
            removeState = state.Subscribers.Count == 0;
        }

        // When the last subscriber leaves, the state is dropped and disposed right away rather
        // than waiting for the cleanup timer; TryRemove fails harmlessly if another path already
        // removed it.
        if (removeState && states.TryRemove(project, out ProjectAssetsState? removed))
        {
            removed.Dispose();
            logger.LogDebug("Subscriber removed for {Project}. State dropped.", project);
        }
        else
        {
            logger.LogDebug(
                "Subscriber removed for {Project}. Remaining subscribers: {Count}.",
                project,
                state.Subscribers.Count);
        }
    }

    private void NotifySubscribers(DomainProject project, ProjectAssetsState state)
    {
        // The snapshot is built once and shared by every callback in this round.
        ProjectAssetsSnapshot snapshot = CreateSnapshot(project, state);
        List<Action<ProjectAssetsSnapshot>> snapshot_subscribers;

        lock (subscribersLock)
        {
            // Callbacks run on a copy taken under the lock, so a callback may subscribe or
            // unsubscribe without deadlocking or changing the list mid-iteration.
            snapshot_subscribers = [.. state.Subscribers];
        }

        foreach (Action<ProjectAssetsSnapshot> subscriber in snapshot_subscribers)
        {
            try
            {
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
        if (disposed)
        {
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Keys are gathered during the scan and removed afterwards, and TryRemove tolerates keys
        // already removed concurrently.
        var stateKeysToRemove = new List<DomainProject>();

        foreach (KeyValuePair<DomainProject, ProjectAssetsState> kvp in states)
        {
            DomainProject state_key = kvp.Key;
            ProjectAssetsState state = kvp.Value;
            int subscriberCount;
            lock (subscribersLock)
            {
                subscriberCount = state.Subscribers.Count;
            }

            // Both conditions are needed: a state with subscribers is never evicted, and an idle
            // one only after CacheRetentionWithoutSubscribers has passed since its last access.
            if (subscriberCount == 0 && now - state.LastAccessTimestamp > options.CacheRetentionWithoutSubscribers)
            {
                stateKeysToRemove.Add(state_key);
            }
        }

        foreach (DomainProject stateKey in stateKeysToRemove)
        {
            if (states.TryRemove(stateKey, out ProjectAssetsState? removed))
            {
                removed.Dispose();
                logger.LogDebug("Cache evicted for {Project} (no subscribers, stale).", stateKey);
                // The optional eviction hook receives the evicted key only after the state has
                // been disposed.
                options.OnCacheEvicted?.Invoke(stateKey);
            }
        }
    }

    internal void EvictProject(long projectId)
    {
        // The lookup key carries only ProjectId, so it matches a stored entry only if
        // DomainProject equality treats the two keys as equal.
        var key = new DomainProject { ProjectId = projectId };
        if (!states.TryRemove(key, out ProjectAssetsState? removed))
        {
            return;
        }

        // Notify any registered subscribers with an empty snapshot.
        var emptySnapshot = new ProjectAssetsSnapshot(key, [], null, DateTimeOffset.UtcNow, ProjectSyncStatus.NeverSynced);
        List<Action<ProjectAssetsSnapshot>> subscribers;
        lock (subscribersLock)
        {
            subscribers = [.. removed.Subscribers];
        }
        // Subscribers of the removed state get an empty NeverSynced snapshot before that state is
        // disposed.
        foreach (Action<ProjectAssetsSnapshot> subscriber in subscribers)
        {
            try
            {
                subscriber(emptySnapshot);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error notifying subscriber during eviction for project {ProjectId}.", projectId);
            }
        }

        removed.Dispose();
        logger.LogInformation("DomainProject {ProjectId} evicted from ProjectAssetsService.", projectId);
    }

    private void EnsureProjectNotificationSubscriptions(DomainProject project, ProjectAssetsState state)
    {
        // Each subscription is created at most once per state, so repeated Subscribe calls for one
        // project do not register duplicate notification handlers.
        if (state.ChangesetSubscription is null)
        {
            state.ChangesetSubscription = notifications.SubscribeToProjectChangesets(project, OnChangesetCreated);
        }

        if (state.ObjectDeletedSubscription is null)
        {
            state.ObjectDeletedSubscription = notifications.SubscribeToProjectObjectDeleted(project, deleted => OnProjectObjectDeleted(project, deleted));
        }

        if (state.ModelsChangedSubscription is null)
        {
            state.ModelsChangedSubscription = notifications.SubscribeToProjectModelsChanges(project, change => OnModelsChanged(project, change));
        }
    }

    /// <summary>
    /// Callers hold the project's RefreshLock; this method does not take it itself.
    /// </summary>
    private void RemoveAssetFromCache(DomainProject project, Guid assetId)
    {
        if (!TryGetStateForProject(project, out DomainProject stateKey, out ProjectAssetsState? state))
        {
            return;
        }

        // When no cached asset has this ObjectId, nothing is touched and subscribers are not
        // notified.
        if (state.Assets.RemoveAll(a => a.ObjectId == assetId) == 0)
        {
            return;
        }

        state.LastAccessTimestamp = DateTimeOffset.UtcNow;
        logger.LogDebug("Removed asset {AssetId} from cache for {Project}.", assetId, stateKey);
        NotifySubscribers(stateKey, state);
    }

    /// <summary>
    /// Scans every state and returns the first whose key matches by project GUID or id, because
    /// keys from notifications may not equal the stored key exactly. On a miss the incoming project
    /// is returned as the key.
    /// </summary>
    private bool TryGetStateForProject(DomainProject project, out DomainProject stateKey, out ProjectAssetsState? state)
    {
        foreach (KeyValuePair<DomainProject, ProjectAssetsState> kvp in states)
        {
            if (ProjectScopeMatches(kvp.Key, project))
            {
                stateKey = kvp.Key;
                state = kvp.Value;
                return true;
            }
        }

        stateKey = project;
        state = null;
        return false;
    }

    private static bool ProjectScopeMatches(DomainProject registered, DomainProject incoming)
    {
        // A GUID match counts only when the registered key has a non-empty GUID; otherwise both
        // ids must be positive and equal. Example: registered GUID empty, id 5 and incoming id 5
        // match; two keys with id 0 never match by id.
        bool registeredHasGuid = registered.ProjectGuid is { } guid && guid != Guid.Empty;
        bool guidMatches = registeredHasGuid
                          && registered.ProjectGuid == incoming.ProjectGuid;
        return guidMatches || (registered.ProjectId > 0 && incoming.ProjectId > 0 && registered.ProjectId == incoming.ProjectId);
    }

    private void OnNotificationsStateChanged(NotificationsClientState newState)
    {
        if (disposed)
        {
            return;
        }

        logger.LogDebug("Notifications state changed to {State}.", newState);

        // When the notification channel drops, Synced projects become Stale, since changes may be
        // missed; no snapshot is pushed for this transition.
        if (newState is NotificationsClientState.Disconnected or NotificationsClientState.Failed or NotificationsClientState.GaveUp)
        {
            foreach (KeyValuePair<DomainProject, ProjectAssetsState> kvp in states)
            {
                if (kvp.Value.Status == ProjectSyncStatus.Synced)
                {
                    kvp.Value.Status = ProjectSyncStatus.Stale;
                }
            }

            return;
        }

        if (newState == NotificationsClientState.Connected)
        {
            // On reconnect, every cached project is refreshed one after another in the background;
            // Reconnection bypasses the user cooldown. Other client states are ignored.
            _ = Task.Run(async () =>
            {
                foreach (KeyValuePair<DomainProject, ProjectAssetsState> kvp in states)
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
        if (disposed)
        {
            return;
        }

        // A changeset equal to the last applied one is skipped; an empty id always triggers a
        // refresh.
        if (changesetId != Guid.Empty &&
            states.TryGetValue(project, out ProjectAssetsState? state) &&
            state.LastChangesetId == changesetId)
        {
            logger.LogDebug("Changeset {ChangesetId} for {Project} already applied, skipping refresh.", changesetId, project);
            return;
        }

        logger.LogDebug("Changeset {ChangesetId} created for {Project}; refreshing assets.", changesetId, project);
        // The refresh runs in the background so the notification callback returns immediately; if
        // a refresh is already running, this one is dropped by the try-acquire.
        _ = Task.Run(async () =>
        {
            try
            {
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
        if (disposed)
        {
            return;
        }

        logger.LogDebug("Model {ModelId} {ChangeType} for {Project}.", change.ModelId, change.Type, project);

        if (change.Type == ModelsChangeType.Removed)
        {
            // Removal waits for the RefreshLock, unlike user refreshes, so it is applied after any
            // running refresh rather than lost.
            _ = Task.Run(async () =>
            {
                if (TryGetStateForProject(project, out DomainProject stateKey, out ProjectAssetsState? state))
                {
                    await state.RefreshLock.WaitAsync();
                    // The state is looked up again inside RemoveAssetFromCache by project match.
                    try { RemoveAssetFromCache(project, change.ModelId); }
                    finally { state.RefreshLock.Release(); }
                }
            });
        }
        else
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await FetchModelAndAddOrUpdate(project, change.ModelId);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error upserting model {ModelId} for {Project} after model list changed callback.", change.ModelId, project);
                }
            });
        }
    }

    private async Task FetchModelAndAddOrUpdate(DomainProject project, Guid modelId)
    {
        // Upserts apply only to projects with a cache that has synced at least once; otherwise the
        // next full fetch picks the model up.
        if (!TryGetStateForProject(project, out DomainProject stateKey, out ProjectAssetsState? state) ||
            state.Status == ProjectSyncStatus.NeverSynced)
        {
            return;
        }

        DomainThreeDModelDynamicAsset? domainAsset;
        try
        {
            // The single model is fetched before taking the lock, so the network call does not
            // block readers or other edits.
            domainAsset = await transport.GetDynamicAsset(stateKey, modelId);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to fetch model {ModelId} for {Project}; falling back to full refresh.", modelId, stateKey);
            // On fetch failure a full notification refresh is attempted instead, which reuses the
            // stored changeset id.
            await TryRefreshAsync(stateKey, RefreshTrigger.Notification);
            return;
        }

        if (domainAsset is null)
        {
            logger.LogDebug("Model {ModelId} for {Project} has no data yet; skipping upsert.", modelId, stateKey);
            return;
        }

        // Any cached copy of the model is replaced by the fetched one under the lock, and
        // subscribers are notified while the lock is still held.
        await state.RefreshLock.WaitAsync();
        try
        {
            state.Assets.RemoveAll(a => a.ObjectId == modelId);
            state.Assets.Add(domainAsset);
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
        if (disposed)
        {
            return;
        }

        // Only two deleted-object type codes are treated as assets; every other deletion is
        // ignored.
        bool isAsset = deletedObject.DeletedObjectType is 11u or 14u;
        if (!isAsset)
        {
            return;
        }

        logger.LogDebug("Asset {AssetId} deleted for {Project}; removing from cache.", deletedObject.ObjectId, project);

        if (!TryGetStateForProject(project, out _, out ProjectAssetsState? state))
        {
            return;
        }

        // Blocks the notification thread until the RefreshLock is free, so the removal does not
        // race a refresh that is replacing the list.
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
