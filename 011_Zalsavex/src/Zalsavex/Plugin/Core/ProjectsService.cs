/*
 * Keeps an in-memory project list for each organization in step with the backend and pushes
 * read-only snapshots to callback subscribers. A full reconcile fetches the whole list through the
 * transport. Change notifications from the notification service either patch a single entry (add,
 * rename, remove) or fall back to a full reconcile. One shared lock guards every organization's
 * state, and a per-organization semaphore plus a generation counter make sure only the newest
 * pending reconcile runs. After each list change, subscribers get a fresh snapshot and the
 * notification service's watch list is synced; backend switches, reconnects and disconnects reset,
 * refresh or mark lists stale.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Notifications;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core
{
    /// <summary>
    /// Subscriber callbacks are always invoked after the shared lock is released, so a slow
    /// callback never blocks other threads that touch organization state.
    /// </summary>
    public sealed class ProjectsService : IProjectsService, IDisposable
    {
        /// <summary>
        /// Entries are created lazily by GetOrAdd from several entry points. The dictionary itself
        /// is concurrent, but each OrgState's lists, status and timestamp are read or written only
        /// under stateLock.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OrgState> orgStates = new ConcurrentDictionary<Guid, OrgState>();
        /// <summary>
        /// A single lock covers every organization, so updates to different organizations also
        /// serialize on it.
        /// </summary>
        private readonly object stateLock = new object();
        private readonly ITransport transport;
        private readonly IBackendNotificationService notifications;
        private readonly ILogger logger;
        private readonly IDisposable optionsChangeSubscription;
        /// <summary>
        /// Compared against each options change so that only an actual backend switch triggers
        /// Reset.
        /// </summary>
        private ZalsavexBackendVersion lastBackend;
        /// <summary>
        /// A plain flag checked at the start of the async paths, so background work that is already
        /// queued exits early once Dispose has run.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Bounds each full reconcile, each single-project fetch and each watch-list sync
        /// separately.
        /// </summary>
        private static readonly TimeSpan ReconcileTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// A user refresh within this window of the last successful fetch is skipped; for example,
        /// a fetch 20 seconds ago blocks it, while one 31 seconds ago lets it run.
        /// </summary>
        private static readonly TimeSpan UserRefreshCooldown = TimeSpan.FromSeconds(30);

        public ProjectsService(
            ITransport transport,
            IBackendNotificationService notifications,
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            ILogger<ProjectsService> logger)
        {
            this.transport = transport.ThrowIfNull(nameof(transport));
            this.notifications = notifications.ThrowIfNull(nameof(notifications));
            this.logger = logger.ThrowIfNull(nameof(logger));

            var monitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            // The backend is captured before subscribing, so a first change notification that
            // carries the same backend does not reset the lists.
            this.lastBackend = monitor.CurrentValue.Backend;
            // The returned handle is kept only so that Dispose can stop the callbacks.
            this.optionsChangeSubscription = monitor.OnChange(OnCoreOptionsChanged);
            notifications.StateChanged += OnNotificationStateChanged;
        }

        public void Dispose()
        {
            // A second call is a no-op.
            if (this.disposed)
                return;

            this.disposed = true;

            this.optionsChangeSubscription?.Dispose();
            this.notifications.StateChanged -= OnNotificationStateChanged;

            // Only the BNS tokens are released; cached projects and subscriber lists stay in
            // place.
            lock (this.stateLock)
            {
                foreach (var state in this.orgStates.Values)
                {
                    var token = state.BnsToken;
                    state.BnsToken = null;
                    token?.Dispose();
                }
            }
        }

        /// <summary>
        /// An unknown organization yields null rather than creating state. The snapshot is built
        /// under the lock, so the list and the status come from the same moment.
        /// </summary>
        public ProjectsSnapshot? GetCurrent(Guid organizationId)
        {
            this.ThrowIfDisposed();

            if (!this.orgStates.TryGetValue(organizationId, out var state))
                return null;

            lock (this.stateLock)
            {
                return state.ToSnapshot(organizationId);
            }
        }

        public Task TryRefreshAsync(
            Guid organizationId,
            RefreshTrigger trigger = RefreshTrigger.User,
            CancellationToken cancellationToken = default)
        {
            this.ThrowIfDisposed();

            // Only the User trigger is throttled; Reconnection and any other trigger always
            // reconcile. NeverSynced bypasses the cooldown because LastFetchTimestamp is still its
            // default. After an Error, the cooldown counts from the last successful fetch, since
            // only a success updates the timestamp.
            if (trigger == RefreshTrigger.User)
            {
                // A user refresh for an unknown organization creates its state here.
                var state = this.orgStates.GetOrAdd(organizationId, _ => new OrgState());

                lock (this.stateLock)
                {
                    if (state.Status != ProjectsSyncStatus.NeverSynced && DateTimeOffset.UtcNow - state.LastFetchTimestamp < UserRefreshCooldown)
                    {
                        this.logger.LogDebug(
                            "Skipping user refresh for org {OrgId}: within {Seconds}s cooldown.",
                            organizationId,
                            UserRefreshCooldown.TotalSeconds);
                        return Task.CompletedTask;
                    }
                }
            }

            // A fetch failure is absorbed into Error status inside ReconcileAsync. Only a
            // cancellation while waiting for the gate reaches the caller as an exception.
            return this.ReconcileAsync(organizationId, cancellationToken);
        }

        public void Reset()
        {
            this.ThrowIfDisposed();

            // Every organization loses its list, status, timestamp and BNS token. Organizations
            // that still have subscribers stay in the dictionary, and because their token is now
            // null, their next Subscribe re-creates it and reconciles. Reset itself never fetches.
            var orgs = new List<(Guid organizationId, OrgState state)>();

            lock (this.stateLock)
            {
                // Copied under the lock so that the notify loop below works on a stable list.
                orgs = this.orgStates.Select(kvp => (kvp.Key, kvp.Value)).ToList();

                foreach (var (_, state) in orgs)
                {
                    state.Projects.Clear();
                    state.Status = ProjectsSyncStatus.NeverSynced;
                    state.LastFetchTimestamp = default;

                    var token = state.BnsToken;
                    state.BnsToken = null;
                    token?.Dispose();
                }

                // Organizations without subscribers are dropped entirely, so a later GetCurrent
                // returns null for them.
                foreach (var (orgId, _) in orgs.Where(s => s.state.Subscribers.Count == 0))
                {
                    this.orgStates.TryRemove(orgId, out _);
                }
            }

            // Runs outside the lock. Removed organizations have no subscribers, so notifying them
            // does nothing.
            foreach (var (organizationId, state) in orgs)
            {
                this.NotifySubscribers(organizationId, state);
            }

            this.logger.LogDebug(
                "Projects service reset: project lists cleared for {Count} organization(s).",
                orgs.Count);
        }

        /// <summary>
        /// The state is detached without notifying its subscribers; their tokens' later Unsubscribe
        /// finds no entry and returns.
        /// </summary>
        public void ReleaseOrganization(Guid organizationId)
        {
            this.ThrowIfDisposed();

            if (!this.orgStates.TryRemove(organizationId, out var state))
                return;

            var token = state.BnsToken;
            state.BnsToken = null;
            token?.Dispose();
        }

        /// <summary>
        /// Registers the callback, takes a snapshot and, if needed, opens the BNS subscription, all
        /// under the lock. It then delivers the current snapshot to this callback alone and starts
        /// a background reconcile. A first subscriber on a new organization therefore sees an empty
        /// NeverSynced snapshot at once, then Syncing, then Synced.
        /// </summary>
        public SubscriptionToken Subscribe(Guid organizationId, Action<ProjectsSnapshot> onUpdate)
        {
            this.ThrowIfDisposed();
            onUpdate.ThrowIfNull(nameof(onUpdate));

            var state = this.orgStates.GetOrAdd(organizationId, _ => new OrgState());
            bool wasEmpty;
            bool needBnsSubscribe;
            ProjectsSnapshot current;

            lock (this.stateLock)
            {
                wasEmpty = state.Subscribers.Count == 0;
                state.Subscribers.Add(onUpdate);
                current = state.ToSnapshot(organizationId);
                // The token is also missing after Reset, or after the last subscriber left and a
                // new one arrives.
                needBnsSubscribe = wasEmpty || state.BnsToken == null;

                if (needBnsSubscribe)
                {
                    // Any existing token is disposed before being replaced, so each OrgState holds
                    // at most one BNS subscription.
                    var oldToken = state.BnsToken;
                    state.BnsToken = null;
                    oldToken?.Dispose();

                    state.BnsToken = notifications.SubscribeToOrganizationProjectsChanges(
                        organizationId,
                        notification =>
                        {
                            // The handling is pushed onto the thread pool so the notification
                            // service's callback returns at once; the task is not awaited.
                            _ = Task.Run(() => this.HandleNotificationAsync(organizationId, notification));
                        });
                }
            }

            // Only the new callback receives this initial snapshot; existing subscribers are not
            // re-notified.
            this.InvokeSubscriber(organizationId, onUpdate, current);

            // A reconcile starts only when a BNS subscription was just created; further
            // subscribers rely on the snapshot they already received.
            if (wasEmpty || needBnsSubscribe)
            {
                _ = Task.Run(() => this.ReconcileAsync(organizationId));
            }

            // The token removes this exact delegate instance. If the same delegate is subscribed
            // twice, it has two entries, and each Unsubscribe removes only one.
            return new SubscriptionToken(() => this.Unsubscribe(organizationId, onUpdate));
        }

        private void ThrowIfDisposed()
        {
            if (this.disposed)
                throw new ObjectDisposedException(nameof(ProjectsService));
        }

        /// <summary>
        /// If three calls arrive while a reconcile with generation 1 runs, they take generations 2,
        /// 3 and 4. When the gate frees, the callers holding 2 and 3 see CurrentGeneration 4 and
        /// return without fetching, so only generation 4 fetches.
        /// </summary>
        private async Task ReconcileAsync(
            Guid organizationId,
            CancellationToken cancellationToken = default)
        {
            if (this.disposed)
                return;

            var state = this.orgStates.GetOrAdd(organizationId, _ => new OrgState());
            // Incremented before waiting, so any later request supersedes the ones already queued.
            var requestedGeneration = state.RequestReconcile();

            // Awaited outside the try block, so Release in finally runs only after the gate was
            // actually acquired.
            await state.ReconcileGate.WaitAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                if (this.disposed || state.CurrentGeneration != requestedGeneration)
                    return;

                // Syncing is broadcast before the network call so subscribers can show progress.
                this.SetStatusAndNotify(organizationId, state, ProjectsSyncStatus.Syncing);

                // Combines the caller's token with the 30-second timeout; the same token also
                // bounds the watch-list sync below.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                linkedCts.CancelAfter(ReconcileTimeout);

                var projects = (await this.transport.GetOrganizationProjects(organizationId, true, linkedCts.Token).ConfigureAwait(false)).ToList();

                // The list is replaced wholesale, and this is the only place LastFetchTimestamp
                // advances, which is what the user cooldown reads.
                lock (this.stateLock)
                {
                    state.Projects.Clear();
                    state.Projects.AddRange(projects);
                    state.Status = ProjectsSyncStatus.Synced;
                    state.LastFetchTimestamp = DateTimeOffset.UtcNow;
                }

                this.logger.LogDebug(
                    "Project list reconciled for org {OrgId}: {Count} project(s).",
                    organizationId,
                    projects.Count);

                // Subscribers get the new list before the watch-list sync. If that sync throws or
                // times out, the catch blocks set Error even though the new list is already
                // stored.
                this.NotifySubscribers(organizationId, state);
                await this.notifications.SyncWatchedProjectsAsync(projects, organizationId, linkedCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                this.logger.LogWarning("Project list reconcile timed out for org {OrgId}.", organizationId);
                this.SetStatusAndNotify(organizationId, state, ProjectsSyncStatus.Error);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error reconciling project list for org {OrgId}.", organizationId);
                this.SetStatusAndNotify(organizationId, state, ProjectsSyncStatus.Error);
            }
            finally
            {
                // Released on every path after acquisition, including the early generation return.
                state.ReconcileGate.Release();
            }
        }

        /// <summary>
        /// AccessChanged, FullRefresh and any unrecognised change type all fall through to a full
        /// reconcile.
        /// </summary>
        private async Task HandleNotificationAsync(Guid organizationId, ProjectsChange notification)
        {
            if (this.disposed)
                return;

            switch (notification.Type)
            {
                case ProjectsChangeType.Removed:
                    await this.HandleProjectRemovedAsync(organizationId, notification.Project).ConfigureAwait(false);
                    break;

                case ProjectsChangeType.Renamed:
                    await this.FetchAndUpsertProjectAsync(organizationId, notification.Project).ConfigureAwait(false);
                    break;

                case ProjectsChangeType.Added:
                    await this.HandleProjectAddedAsync(organizationId, notification.Project).ConfigureAwait(false);
                    break;

                case ProjectsChangeType.AccessChanged:
                case ProjectsChangeType.FullRefresh:
                default:
                    await this.ReconcileAsync(organizationId).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// A notification without a name is treated as partial and fetched in full. A project
        /// already present (by DomainProject.Equals) is treated as an update and refetched.
        /// Otherwise the notification's project is inserted as-is without a fetch, and the status
        /// becomes Synced whatever it was before.
        /// </summary>
        private async Task HandleProjectAddedAsync(Guid organizationId, DomainProject partialProject)
        {
            if (string.IsNullOrEmpty(partialProject.ProjectName))
            {
                await this.FetchAndUpsertProjectAsync(organizationId, partialProject).ConfigureAwait(false);
                return;
            }

            var state = this.orgStates.GetOrAdd(organizationId, _ => new OrgState());
            bool alreadyPresent;

            lock (this.stateLock)
            {
                alreadyPresent = state.Projects.Any(p => p.Equals(partialProject));
            }

            if (alreadyPresent)
            {
                await this.FetchAndUpsertProjectAsync(organizationId, partialProject).ConfigureAwait(false);
                return;
            }

            // The lock was released between the check and the insert, so the check is repeated
            // before adding.
            lock (this.stateLock)
            {
                // Double-check under lock in case of concurrent writes.
                if (!state.Projects.Any(p => p.Equals(partialProject)))
                    state.Projects.Add(partialProject);
                // Status is set to Synced even when a concurrent write already added the project.
                state.Status = ProjectsSyncStatus.Synced;
            }

            this.NotifySubscribers(organizationId, state);
            await this.SyncNotificationWatchListAsync(organizationId, state).ConfigureAwait(false);
        }

        /// <summary>
        /// Only known organizations are handled. The match uses ProjectGuid when the notification
        /// carries one and ProjectId otherwise, and at most one entry is removed. If nothing
        /// matched, there is no notification or sync, and the status is never changed.
        /// </summary>
        private async Task HandleProjectRemovedAsync(Guid organizationId, DomainProject partialProject)
        {
            if (!this.orgStates.TryGetValue(organizationId, out var state))
                return;

            bool wasPresent;

            lock (this.stateLock)
            {
                var predicate = partialProject.ProjectGuid is Guid guid
                    ? (Predicate<DomainProject>)(p => p.ProjectGuid == partialProject.ProjectGuid)
                    : (Predicate<DomainProject>)(p => p.ProjectId == partialProject.ProjectId);

                var index = state.Projects.FindIndex(predicate);
                wasPresent = index >= 0;

                if (wasPresent)
                    state.Projects.RemoveAt(index);
            }

            if (!wasPresent)
                return;

            this.NotifySubscribers(organizationId, state);
            await this.SyncNotificationWatchListAsync(organizationId, state).ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches full details under its own 30-second timeout. An exception or a null result
        /// falls back to a full reconcile. Otherwise the matching entry is replaced, or the project
        /// is appended, and the status becomes Synced.
        /// </summary>
        private async Task FetchAndUpsertProjectAsync(Guid organizationId, DomainProject partialProject)
        {
            if (this.disposed)
                return;

            var state = this.orgStates.GetOrAdd(organizationId, _ => new OrgState());

            using var timeoutCts = new CancellationTokenSource(ReconcileTimeout);

            DomainProject fetched;

            try
            {
                fetched = await this.transport.GetProject(partialProject, timeoutCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to fetch project details for org {OrgId}; falling back to full reconcile.", organizationId);
                await this.ReconcileAsync(organizationId, default).ConfigureAwait(false);
                return;
            }

            if (fetched == null)
            {
                await this.ReconcileAsync(organizationId, default).ConfigureAwait(false);
                return;
            }

            lock (this.stateLock)
            {
                var idx = state.Projects.FindIndex(p => p.Equals(fetched));

                if (idx >= 0)
                    state.Projects[idx] = fetched;
                else
                    state.Projects.Add(fetched);

                state.Status = ProjectsSyncStatus.Synced;
            }

            this.NotifySubscribers(organizationId, state);
            await this.SyncNotificationWatchListAsync(organizationId, state).ConfigureAwait(false);
        }

        /// <summary>
        /// The list is copied under the lock and synced outside it. Failures are only logged and
        /// never change the status.
        /// </summary>
        private async Task SyncNotificationWatchListAsync(Guid organizationId, OrgState state)
        {
            if (this.disposed)
                return;

            List<DomainProject> snapshot;

            lock (this.stateLock)
            {
                snapshot = state.Projects.ToList();
            }

            try
            {
                using var cts = new CancellationTokenSource(ReconcileTimeout);
                await notifications.SyncWatchedProjectsAsync(snapshot, organizationId, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex,
                    "Failed to sync notification watch list for org {OrgId}.", organizationId);
            }
        }

        /// <summary>
        /// When the last subscriber leaves, the BNS token is disposed but the OrgState and its
        /// cached list stay, so GetCurrent still returns data and the next Subscribe re-creates the
        /// token and reconciles.
        /// </summary>
        private void Unsubscribe(Guid organizationId, Action<ProjectsSnapshot> onUpdate)
        {
            if (!this.orgStates.TryGetValue(organizationId, out var state))
                return;

            lock (this.stateLock)
            {
                state.Subscribers.Remove(onUpdate);

                if (state.Subscribers.Count == 0)
                {
                    var token = state.BnsToken;
                    state.BnsToken = null;
                    token?.Dispose();
                }
            }
        }

        /// <summary>
        /// The status is written under the lock and broadcast after it is released.
        /// </summary>
        private void SetStatusAndNotify(Guid organizationId, OrgState state, ProjectsSyncStatus status)
        {
            lock (this.stateLock)
            {
                state.Status = status;
            }

            this.NotifySubscribers(organizationId, state);
        }

        /// <summary>
        /// The snapshot and the subscriber list are copied under the lock, so callbacks can
        /// subscribe or unsubscribe during delivery without changing the list being iterated.
        /// </summary>
        private void NotifySubscribers(Guid organizationId, OrgState state)
        {
            ProjectsSnapshot snapshot;
            List<Action<ProjectsSnapshot>> subscribers;

            lock (this.stateLock)
            {
                snapshot = state.ToSnapshot(organizationId);
                subscribers = state.Subscribers.ToList();
            }

            foreach (var subscriber in subscribers)
            {
                this.InvokeSubscriber(organizationId, subscriber, snapshot);
            }
        }

        /// <summary>
        /// An exception from one callback is logged and does not stop delivery to the rest.
        /// </summary>
        private void InvokeSubscriber(Guid organizationId, Action<ProjectsSnapshot> subscriber, ProjectsSnapshot snapshot)
        {
            try
            {
                subscriber(snapshot);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error notifying projects subscriber for org {OrgId}.", organizationId);
            }
        }

        /// <summary>
        /// The second argument, the options name, is ignored.
        /// </summary>
        private void OnCoreOptionsChanged(CorePluginOptions options, string? _)
        {
            if (this.disposed)
                return;

            // An options change that leaves the backend unchanged does not clear any list.
            if (options.Backend == this.lastBackend)
                return;

            this.lastBackend = options.Backend;
            this.logger.LogInformation(
                "Backend switched ({Backend}); resetting project lists.", options.Backend);
            this.Reset();
        }

        /// <summary>
        /// Connected refreshes every known organization in the background, one after another, using
        /// the Reconnection trigger so the cooldown does not apply. Reconnecting does nothing, and
        /// any other state marks synced lists stale.
        /// </summary>
        private void OnNotificationStateChanged(NotificationsClientState state)
        {
            if (this.disposed)
                return;

            switch (state)
            {
                case NotificationsClientState.Connected:
                    // Keys are copied now, so organizations added after the reconnect are not part
                    // of this pass.
                    var orgs = this.orgStates.Keys.ToList();
                    _ = Task.Run(async () =>
                    {
                        foreach (var orgId in orgs)
                        {
                            try
                            {
                                await this.TryRefreshAsync(orgId, RefreshTrigger.Reconnection)
                                    .ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                this.logger.LogWarning(ex,
                                    "Reconnect reconcile failed for org {OrgId}.", orgId);
                            }
                        }
                    });
                    break;

                case NotificationsClientState.Reconnecting:
                    break;

                default:
                    this.MarkSyncedOrganizationsStale();
                    break;
            }
        }

        /// <summary>
        /// Only Synced lists become Stale; NeverSynced, Syncing and Error are left as they are.
        /// Subscribers are notified after the lock is released.
        /// </summary>
        private void MarkSyncedOrganizationsStale()
        {
            var toNotify = new List<(Guid organizationId, OrgState state)>();

            lock (this.stateLock)
            {
                foreach (var kvp in this.orgStates)
                {
                    if (kvp.Value.Status == ProjectsSyncStatus.Synced)
                    {
                        kvp.Value.Status = ProjectsSyncStatus.Stale;
                        toNotify.Add((kvp.Key, kvp.Value));
                    }
                }
            }

            foreach (var (organizationId, state) in toNotify)
            {
                this.NotifySubscribers(organizationId, state);
            }
        }

        /// <summary>
        /// Mutable members are guarded by stateLock, except the generation counter, which uses
        /// Interlocked, and the semaphore, which synchronizes itself.
        /// </summary>
        private sealed class OrgState
        {
            /// <summary>
            /// Mutated in place; snapshots copy it.
            /// </summary>
            public List<DomainProject> Projects { get; } = new List<DomainProject>();
            private long requestedGeneration;

            // BNS project-changes subscription (created on first Subscribe, removed when last unsubscribes)
            public SubscriptionToken? BnsToken { get; set; }
            public List<Action<ProjectsSnapshot>> Subscribers { get; } = new List<Action<ProjectsSnapshot>>();
            /// <summary>
            /// A count of 1 lets only one reconcile per organization run at a time.
            /// </summary>
            public SemaphoreSlim ReconcileGate { get; } = new SemaphoreSlim(1, 1);
            public ProjectsSyncStatus Status { get; set; } = ProjectsSyncStatus.NeverSynced;
            /// <summary>
            /// Stays at its default until the first successful reconcile, and Reset returns it to
            /// that default.
            /// </summary>
            public DateTimeOffset LastFetchTimestamp { get; set; }

			/// <summary>
			/// Interlocked.Read keeps the 64-bit read atomic alongside concurrent increments.
			/// </summary>
			public long CurrentGeneration => Interlocked.Read(ref this.requestedGeneration);

			public ProjectsSnapshot ToSnapshot(Guid organizationId)
			{
				// The list is copied, so snapshots already handed out do not change when Projects
				// is later modified. Callers hold stateLock while calling this.
				return new ProjectsSnapshot(
					organizationId,
					this.Projects.ToList().AsReadOnly(),
					this.Status,
					this.LastFetchTimestamp);
			}

			/// <summary>
			/// Returns the incremented value, so the first request gets generation 1.
			/// </summary>
			public long RequestReconcile() => Interlocked.Increment(ref this.requestedGeneration);
		}
	}
}
