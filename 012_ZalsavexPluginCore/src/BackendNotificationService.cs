/*
 * Keeps a single notifications client connected to the backend and shares it among many callers'
 * subscriptions. Callers register per-organization project-change callbacks or per-(channel,
 * project) handlers. The first subscriber for a key opens the backend stream, the last unsubscribe
 * closes it, and each incoming event fans out to the registered handlers. StartAsync builds the
 * client under a one-slot semaphore and retries the connect. Every Connected transition reopens
 * organization channels and replays project channels from the stored maps, so subscriptions
 * outlive a stop unless the user has signed out. Network address changes, a switch of backend type
 * in the options, and the refresh command on the sync status entry all lead to restarts.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Notifications;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.SyncStatus;
using Zalsavex.Plugin.Core.Transport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core
{
    /// <summary>
    /// Owns the client's lifetime and the subscriber bookkeeping. Subscription maps are guarded by
    /// stateLock. The client reference and clientStarted are swapped together under
    /// notificationsClientLock.
    /// </summary>
    public sealed class BackendNotificationService : IBackendNotificationService, IAsyncDisposable
    {
        private readonly ILogger logger;
        private readonly IUserCredentialsProvider userCredentialsProvider;
        private readonly IAuthFlow authFlow;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly ITransport transport;
        /// <summary>
        /// Every connect attempt in StartAsyncInner runs through this default exponential backoff
        /// policy.
        /// </summary>
        private readonly IRetryPolicy retryPolicy = RetryPolicy.DefaultExponentialBackoff;
        /// <summary>
        /// Created disarmed, with infinite due time and period, and armed only by
        /// OnNetworkAddressChanged. Each arming replaces the previous due time, so a burst of
        /// address changes produces one StartAsync after debounceDelay.
        /// </summary>
        private readonly Timer networkChangedTimer;
        /// <summary>
        /// One-slot gate that serializes StartAsync bodies. OnNetworkAddressChanged probes it
        /// without waiting, and DisposeAsync takes it last, just before disposing it.
        /// </summary>
        private readonly SemaphoreSlim startSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Status entry whose Connected, Connecting and Disconnected calls mirror the client state,
        /// driven from the constructor, StartAsync and OnStateChanged.
        /// </summary>
        private readonly SyncStatusInfo syncStatusInfo;
        /// <summary>
        /// Built once in the constructor and passed to every Disconnected status, so the status
        /// entry can start RequestConnectionRefreshAsync without awaiting it.
        /// </summary>
        private readonly Action connectionRefreshCommand;
        private readonly IDisposable? optionsChangeSubscription;
        // Per-project channel subscriptions, keyed by channel and project.
        private readonly ProjectChannelSubscriptionRegistry subscriptionRegistry = new ProjectChannelSubscriptionRegistry();
        // Subscribers for org-wide add/remove project changes, keyed by org.
        private readonly Dictionary<Guid, List<Action<ProjectsChange>>> orgSubscribers = new Dictionary<Guid, List<Action<ProjectsChange>>>();
        // Tracked project GUIDs per org, used when closing an org channel.
        private readonly Dictionary<Guid, HashSet<Guid>> projectGuidsByOrg = new Dictionary<Guid, HashSet<Guid>>();
        // Reverse indexes used when a notification carries no organization reference
        // so the owning org can still be resolved.
        private readonly Dictionary<Guid, Guid> projectToOrg = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Numeric-id counterpart of projectToOrg. SyncWatchedProjectsAsync only adds positive ids,
        /// and ClearSubscriptionState is the only place that empties it.
        /// </summary>
        private readonly Dictionary<long, Guid> projectIdToOrg = new Dictionary<long, Guid>();
        /// <summary>
        /// Guards orgSubscribers, projectGuidsByOrg, projectToOrg, projectIdToOrg and calls into
        /// subscriptionRegistry that need to be atomic with them.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Guards the swap of notificationsClient and clientStarted, so a client is handed to
        /// exactly one disposer.
        /// </summary>
        private readonly object notificationsClientLock = new object();
        private readonly TimeSpan debounceDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Cancels a StartAsyncInner retry loop that is still running. It is replaced on each start
        /// and cancelled by StopAsync (only while not started) and by DisposeAsync.
        /// </summary>
        private CancellationTokenSource? stopStartSource;
        /// <summary>
        /// Volatile so readers on other threads see the latest client without taking a lock. Most
        /// readers copy it to a local or pattern variable before using it, because it can become
        /// null at any time.
        /// </summary>
        private volatile INotificationsClient? notificationsClient;
        /// <summary>
        /// Filled lazily by GetOrFetchUserIdAsync and reset to null by OnStateChanged on any state
        /// other than Connected or Reconnecting.
        /// </summary>
        private Guid? cachedUserId;
        /// <summary>
        /// Set to true only after a successful connect in StartAsyncInner. It is reset only by
        /// DisposeNotificationsClientAsync and ResetClientState.
        /// </summary>
        private bool clientStarted;
        private bool disposed;

        public INotificationsClient? Client => this.notificationsClient;

        /// <summary>
        /// Reads the volatile field once into a local, so the null check and the State read see the
        /// same client. With no client, it reports Disconnected.
        /// </summary>
        public NotificationsClientState State
        {
            get
            {
                INotificationsClient? client = this.notificationsClient;

                return client != null ? client.State : NotificationsClientState.Disconnected;
            }
        }

        /// <summary>
        /// Raised at the end of OnStateChanged, after the sync status is updated. This covers real
        /// client transitions and the states that StartAsync, StopAsync and
        /// DisposeCanceledClientAsync push through OnStateChanged themselves.
        /// </summary>
        public event Action<NotificationsClientState>? StateChanged;

        /// <summary>
        /// Validates the four required dependencies, starts the status entry as Disconnected with
        /// the refresh command, and registers the entry only when a registry is given. It also
        /// wires three restart triggers: the debounce timer, the static network-change event and
        /// the options-change subscription.
        /// </summary>
        public BackendNotificationService(
            IUserCredentialsProvider userCredentialsProvider,
            IAuthFlow authFlow,
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            ITransport transport,
            SyncStatusInfoRegistry? syncStatusInfoRegistry = null,
            ILogger<BackendNotificationService>? logger = null)
        {
            this.userCredentialsProvider = userCredentialsProvider.ThrowIfNull(nameof(userCredentialsProvider));
            this.authFlow = authFlow.ThrowIfNull(nameof(authFlow));
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            this.transport = transport.ThrowIfNull(nameof(transport));
            this.logger = logger ?? NullLogger<BackendNotificationService>.Instance;
            this.connectionRefreshCommand = () => _ = this.RequestConnectionRefreshAsync();
            // A fresh Guid gives each service instance its own status entry in the registry.
            this.syncStatusInfo = new SyncStatusInfo(Guid.NewGuid(), this.coreOptionsMonitor);
            this.syncStatusInfo.Priority = SyncStatusPriority.High;
            this.syncStatusInfo.Disconnected(this.coreOptionsMonitor.CurrentValue.EnvMode, this.connectionRefreshCommand);
            syncStatusInfoRegistry?.Register(this.syncStatusInfo);
            // The timer callback starts without awaiting; StartAsync itself guards against
            // overlapping or repeated starts.
            this.networkChangedTimer = new Timer(a =>
            {
                this.logger.LogDebug("Restart after network change.");
                _ = this.StartAsync();
            }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            // NetworkChange.NetworkAddressChanged is a static event, so this handler keeps the
            // instance reachable until DisposeAsync unhooks it.
            NetworkChange.NetworkAddressChanged += this.OnNetworkAddressChanged;
            this.optionsChangeSubscription = this.coreOptionsMonitor.OnChange(this.OnCoreOptionsChanged);
        }

        /// <summary>
        /// Tears down in a fixed order. First the restart triggers are unhooked, so no new start is
        /// scheduled. Then any running start is cancelled and waited out, the maps are cleared, and
        /// finally the client is disposed. A second call returns at once because of the disposed
        /// flag.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (this.disposed)
            {
                return;
            }
            this.disposed = true;
            NetworkChange.NetworkAddressChanged -= this.OnNetworkAddressChanged;
            // Setting an infinite due time cancels a pending debounced start before the timer is
            // disposed.
            this.networkChangedTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            this.networkChangedTimer.Dispose();
            this.optionsChangeSubscription?.Dispose();
            // A start that is still retrying is cancelled, and its semaphore slot is awaited so the
            // loop has finished before the semaphore and client are torn down.
            this.stopStartSource?.CancelAndDispose();
            this.stopStartSource = null;
            // The slot taken here is not released, because the semaphore is disposed on the next
            // line.
            await this.startSemaphore.WaitAsync().ConfigureAwait(false);
            this.startSemaphore.Dispose();
            // Maps are cleared before the client goes away, so events arriving during client
            // teardown find no subscribers to dispatch to.
            this.ClearSubscriptionState();
            // The result is discarded and no StateChanged is raised here, unlike StopAsync.
            _ = await this.DisposeNotificationsClientAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Uses double-checked starting. The unlocked check lets callers that are already started
        /// return cheaply. The check repeated inside the semaphore makes queued callers from the
        /// timer, refresh or options change return once the first one succeeds.
        /// </summary>
        public async Task StartAsync()
        {
            if (this.clientStarted)
            {
                this.logger.LogWarning("Notification client has already been started.");

                return;
            }

            await this.startSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                if (this.clientStarted)
                {
                    this.logger.LogWarning("Notification client has already been started.");

                    return;
                }

                // Cancels any source left by an earlier start before creating the one that
                // StopAsync or DisposeAsync can cancel.
                this.stopStartSource?.CancelAndDispose();
                this.stopStartSource = new CancellationTokenSource();
                this.syncStatusInfo.Connecting(this.coreOptionsMonitor.CurrentValue.EnvMode, true);
                // Non-cancellation failures are logged inside and leave clientStarted false.
                // Cancellation arrives here as OperationCanceledException after the client has
                // been disposed, and the finally block still frees the slot.
                await this.StartAsyncInner(this.stopStartSource.Token).ConfigureAwait(false);
                if (this.clientStarted && this.notificationsClient is ZalsavexV2NotificationsClient)
                {
                    // ZalsavexV2 connects each channel asynchronously once it is opened, so the synchronous Connected
                    // event is missed; raising it here replays the subscriptions kept over a stop.
                    this.OnStateChanged(NotificationsClientState.Connected);
                }
            }
            finally
            {
                this.startSemaphore.Release();
            }
        }

        /// <summary>
        /// Has two paths. For a started client, it removes the project created/deleted callbacks
        /// when Connected and clears subscriptions only after sign-out. For an unstarted client, it
        /// cancels a start that is still retrying and returns early when no client exists. Both
        /// paths then dispose the client and report the resulting state.
        /// </summary>
        public async Task StopAsync()
        {
            if (this.clientStarted)
            {
                if (this.State == NotificationsClientState.Connected && this.Client != null)
                {
                    try
                    {
                        // Both unsubscribe calls run concurrently. Failures are only logged, so a
                        // stop always goes on to dispose the client.
                        await Task.WhenAll(
                            this.Client.UnsubscribeProjectCreatedAsync(),
                            this.Client.UnsubscribeProjectDeletedAsync());
                    }
                    catch (OperationCanceledException)
                    {
                        this.logger.LogDebug("Unsubscribe of notification client callbacks was canceled during stop.");
                    }
                    catch (Exception exception)
                    {
                        this.logger.LogError(exception, "Failed to unsubscribe from notification client callbacks.");
                    }
                }
                else if (this.State != NotificationsClientState.Reconnecting)
                {
                    this.logger.LogWarning(
                        "Notification client is {State}; skipping hub unsubscribe.", this.State);
                }
                // Subscription state is cleared only once the user has signed out. A stop that
                // restarts the client (a connection refresh, a backend switch) or that comes after
                // a failed start keeps the registered subscribers, so the next start can replay
                // them.
                if (!this.userCredentialsProvider.IsUserLoggedIn)
                {
                    this.ClearSubscriptionState();
                }
            }
            else
            {
                // Cancelling this source makes a running StartAsyncInner dispose the client itself
                // through DisposeCanceledClientAsync. That is why the client may already be null
                // by the check below.
                this.stopStartSource?.CancelAndDispose();
                this.stopStartSource = null;
                if (this.notificationsClient == null)
                {
                    this.logger.LogWarning("Notification client has already been stopped.");

                    return;
                }
            }

            bool stopped = false;
            try
            {
                // Returns false when no client was held, for example when a cancelled start has
                // already disposed it and reported the state.
                stopped = await this.DisposeNotificationsClientAsync();
            }
            catch (Exception exception)
            {
                this.logger.LogCritical(exception, "Failed to dispose the notification client.");
                // Drops the reference even though disposal threw, so the next StartAsync creates a
                // new client instead of reusing a broken one.
                this.ResetClientState();
                stopped = true;
            }

            // Returning here avoids raising a second state event when another path has already
            // disposed the client and reported it.
            if (!stopped)
            {
                return;
            }
            this.logger.LogInformation("Notification client is stopped.");
            // With notificationsClient now null, State reads Disconnected. OnStateChanged
            // therefore sets the Disconnected status with the refresh command and clears
            // cachedUserId.
            this.OnStateChanged(this.State);
        }

        /// <summary>
        /// Re-establishes notifications when connectivity drops.
        /// Fixes two distinct cases:
        ///  1. clientStarted==true but state is dead → stop + restart.
        ///  2. clientStarted==false (StartAsync failed or was never called) → start fresh.
        /// </summary>
        public Task RequestConnectionRefreshAsync()
        {
            // Acts only when State is Disconnected; Connected and Reconnecting return a completed
            // task. State is also Disconnected when no client exists, so the not-started branch
            // covers both a start that was never made and one that failed.
            if (this.State == NotificationsClientState.Disconnected)
            {
                if (!this.clientStarted)
                {
                    // StartAsync failed or was never called — just start.
                    return this.StartAsync();
                }

                // Do the teardown/restart off the caller's thread.
                return Task.Run(async () =>
                {
                    // Stop tears the dead client down and keeps the subscription state; Start then
                    // reconnects the transport and re-establishes the project channels.
                    await this.StopAsync().ConfigureAwait(false);
                    // Stop must come first: StartAsync returns early while clientStarted is true,
                    // and only the client disposal in StopAsync resets it.
                    await this.StartAsync().ConfigureAwait(false);
                });
            }

            // In the Connected or Reconnecting state nothing is done, since the client is alive or
            // recovering on its own.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the first callback for an organization opens the backend channel; later ones just
        /// join the list. The same delegate may be added twice as two list entries, and each token
        /// removes one occurrence. For example, adding A twice gives [A, A]; disposing one token
        /// leaves [A] and the channel stays open.
        /// </summary>
        public SubscriptionToken SubscribeToOrganizationProjectsChanges(Guid organizationId, Action<ProjectsChange> onProjectChanged)
        {
            this.ThrowIfDisposed();
            onProjectChanged.ThrowIfNull(nameof(onProjectChanged));
            bool shouldStartOrgChannel;
            lock (this.stateLock)
            {
                if (!this.orgSubscribers.TryGetValue(organizationId, out var callbacks))
                {
                    callbacks = new List<Action<ProjectsChange>>();
                    this.orgSubscribers[organizationId] = callbacks;
                }
                // Checking the count under the lock means that, of two concurrent first
                // subscribers, only one sees zero and opens the channel.
                shouldStartOrgChannel = callbacks.Count == 0;
                callbacks.Add(onProjectChanged);
            }

            if (shouldStartOrgChannel)
            {
                // Runs without awaiting; failures are logged inside. If the client is not a
                // connected V2 client yet, nothing opens now, and ReopenWatchedChannelsAsync opens
                // the channel on the next Connected state.
                _ = this.EnsureUserProjectsChannelAsync(organizationId, CancellationToken.None);
            }

            return new SubscriptionToken(() => this.UnsubscribeOrg(organizationId, onProjectChanged));
        }

        /// <summary>
        /// Each project subscription pairs the channel with a fixed handler type.
        /// DispatchToProjectHandlers only invokes handlers of exactly the type its dispatch method
        /// expects for that channel, here Action&lt;DomainProject, Guid&gt;.
        /// </summary>
        public SubscriptionToken SubscribeToProjectChangesets(DomainProject project, Action<DomainProject, Guid> onChangeset)
        {
            this.ThrowIfDisposed();
            project.ThrowIfNull(nameof(project));
            onChangeset.ThrowIfNull(nameof(onChangeset));
            return this.SubscribeToProjectChannel(NotificationChannel.ProjectChangesets, project, onChangeset);
        }

        public SubscriptionToken SubscribeToProjectBoardUpdates(DomainProject project, Action<DomainObject> onBoardUpdated)
        {
            this.ThrowIfDisposed();
            project.ThrowIfNull(nameof(project));
            onBoardUpdated.ThrowIfNull(nameof(onBoardUpdated));
            return this.SubscribeToProjectChannel(NotificationChannel.ProjectBoardUpdates, project, onBoardUpdated);
        }

        public SubscriptionToken SubscribeToProjectCommentUpdates(DomainProject project, Action<DomainProject, DomainComment> onCommentUpdated)
        {
            this.ThrowIfDisposed();
            project.ThrowIfNull(nameof(project));
            onCommentUpdated.ThrowIfNull(nameof(onCommentUpdated));
            return this.SubscribeToProjectChannel(NotificationChannel.ProjectCommentUpdates, project, onCommentUpdated);
        }

        public SubscriptionToken SubscribeToProjectObjectDeleted(DomainProject project, Action<DomainDeletedObject> onObjectDeleted)
        {
            this.ThrowIfDisposed();
            project.ThrowIfNull(nameof(project));
            onObjectDeleted.ThrowIfNull(nameof(onObjectDeleted));
            return this.SubscribeToProjectChannel(NotificationChannel.ProjectObjectDeleted, project, onObjectDeleted);
        }

        /// <summary>
        /// Models changes reach handlers only through a V2 client, since only that client is given
        /// DispatchModelsChange and OpenProjectModelsChannelAsync returns for any other client.
        /// </summary>
        public SubscriptionToken SubscribeToProjectModelsChanges(DomainProject project, Action<ModelsChange> onModelsChanged)
        {
            this.ThrowIfDisposed();
            project.ThrowIfNull(nameof(project));
            onModelsChanged.ThrowIfNull(nameof(onModelsChanged));
            return this.SubscribeToProjectChannel(NotificationChannel.ProjectModelsChanged, project, onModelsChanged);
        }

        /// <summary>
        /// One shared no-op instance serves every access subscription. No dispatch method in this
        /// class targets ProjectMembers, so it is never invoked here.
        /// </summary>
        private static readonly Action NoProjectAccessHandler = delegate { };

        public SubscriptionToken SubscribeToProjectAccessChanges(DomainProject project)
        {
            this.ThrowIfDisposed();
            project.ThrowIfNull(nameof(project));
            // ProjectMembers channel carries no data the consumer needs —
            // the subscription just keeps the channel open.
            return this.SubscribeToProjectChannel(NotificationChannel.ProjectMembers, project, NoProjectAccessHandler);
        }

        /// <summary>
        /// Does all its work synchronously and returns a completed task. Organizations without
        /// subscribers are ignored. For a watched org, it maps each positive numeric id and
        /// non-empty guid to the org, replaces the org's guid set, and drops reverse entries for
        /// guids no longer listed. For example, old {a, b} and new {b, c} removes a from
        /// projectToOrg and stores {b, c}.
        /// </summary>
        public Task SyncWatchedProjectsAsync(IEnumerable<DomainProject> projects, Guid organizationId, CancellationToken cancellationToken)
        {
            this.ThrowIfDisposed();
            projects.ThrowIfNull(nameof(projects));
            // Cancellation is checked only once, before any state is touched.
            cancellationToken.ThrowIfCancellationRequested();

            // Materialized once, because the list is walked twice: once for the reverse maps and
            // once for the guid set.
            var desired = projects.ToList();
            lock (this.stateLock)
            {
                if (!this.orgSubscribers.ContainsKey(organizationId))
                {
                    return Task.CompletedTask;
                }

                foreach (var project in desired)
                {
                    if (project.ProjectId > 0)
                    {
                        this.projectIdToOrg[project.ProjectId] = organizationId;
                    }

                    if (project.ProjectGuid.HasValue && project.ProjectGuid.Value != Guid.Empty)
                    {
                        this.projectToOrg[project.ProjectGuid.Value] = organizationId;
                    }
                }

                var newProjectGuids = new HashSet<Guid>(desired
                    .Where(p => p.ProjectGuid.HasValue && p.ProjectGuid.Value != Guid.Empty)
                    .Select(p => p.ProjectGuid!.Value));
                var oldProjectGuids = this.projectGuidsByOrg.TryGetValue(organizationId, out var existing) ? existing : new HashSet<Guid>();
                foreach (var guid in oldProjectGuids.Except(newProjectGuids))
                {
                    this.projectToOrg.Remove(guid);
                }
                this.projectGuidsByOrg[organizationId] = newProjectGuids;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Quietly does nothing unless every condition holds: the client is started, the user is
        /// logged in, a changeset id is present, the state is Connected and the client is the V1
        /// type. Only that client type exposes progress sending.
        /// </summary>
        public async Task SendPluginProgressUpdatesAsync(PluginProgressUpdatesEventArgs args, CancellationToken cancellationToken)
        {
            this.ThrowIfDisposed();
            if (!this.clientStarted || !this.userCredentialsProvider.IsUserLoggedIn || !args.ChangesetId.HasValue
                || this.State != NotificationsClientState.Connected || this.notificationsClient is not ZalsavexV1NotificationsClient v1Client)
            {
                return;
            }

            await v1Client.SendPluginProgressUpdatesAsync(args, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The registry reports through opened whether this key needs its backend stream opened;
        /// otherwise the handler joins a stream that is already open. If no client exists yet,
        /// OpenProjectChannelAsync returns, and ReplayProjectChannelsAsync opens the stream on
        /// Connected. The token removes this exact entry.
        /// </summary>
        private SubscriptionToken SubscribeToProjectChannel(NotificationChannel channel, DomainProject project, Delegate handler)
        {
            var key = new ProjectChannelKey(channel, project);
            var entry = this.subscriptionRegistry.Add(key, handler, out var opened);
            if (opened)
            {
                _ = this.OpenProjectChannelAsync(key, CancellationToken.None);
            }

            return new SubscriptionToken(() => this.RemoveProjectChannelEntry(entry));
        }

        private void ThrowIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(nameof(BackendNotificationService));
            }
        }

        /// <summary>
        /// Reuses a client that is still assigned, such as one left after a failed start. It
        /// attaches OnStateChanged before publishing the client, so no transition after publication
        /// is missed.
        /// </summary>
        private INotificationsClient GetOrCreateNotificationsClient()
        {
            if (this.notificationsClient != null)
            {
                return this.notificationsClient;
            }

            var client = this.CreateNotificationsClient();
            client.StateChanged += this.OnStateChanged;
            this.notificationsClient = client;
            return this.notificationsClient;
        }

        /// <summary>
        /// Chooses the client from options.IsZalsavex2. When false, it builds the V1 client on
        /// DataServiceHub. When true with a non-blank NotificationEndpoint, it builds the V2
        /// client, the only one given the credentials provider and DispatchModelsChange. When true
        /// with a blank endpoint, it throws, and StartAsyncInner's general catch logs the error.
        /// </summary>
        private INotificationsClient CreateNotificationsClient()
        {
            var options = this.coreOptionsMonitor.CurrentValue;
            if (!options.IsZalsavex2 || !string.IsNullOrWhiteSpace(options.NotificationEndpoint))
            {
                return !options.IsZalsavex2
                ? new ZalsavexV1NotificationsClient(
                    options.DataServiceHub,
                    this.authFlow,
                    this.DispatchNotification,
                    this.logger)
                : new ZalsavexV2NotificationsClient(
                    options.NotificationEndpoint,
                    this.userCredentialsProvider,
                    this.authFlow,
                    this.DispatchNotification,
                    this.DispatchModelsChange,
                    this.logger);
            }

            throw new InvalidOperationException("NotificationEndpoint is required for Zalsavex 2.0 but is not configured.");
        }

        /// <summary>
        /// The swap under the lock hands the client to exactly one caller, and clientStarted is
        /// reset together with it. The handler is detached before DisposeAsync, so the client's own
        /// teardown transitions do not reach OnStateChanged. Returns whether a client was actually
        /// disposed.
        /// </summary>
        private async Task<bool> DisposeNotificationsClientAsync()
        {
            INotificationsClient? client;
            lock (this.notificationsClientLock)
            {
                client = this.notificationsClient;
                this.notificationsClient = null;
                this.clientStarted = false;
            }

            if (client == null)
            {
                return false;
            }

            client.StateChanged -= this.OnStateChanged;
            await client.DisposeAsync().ConfigureAwait(false);

            return true;
        }

        /// <summary>
        /// Used after a cancelled start. Because the handler was detached during disposal, the
        /// resulting Disconnected state is pushed through OnStateChanged here, and only if a client
        /// was really disposed.
        /// </summary>
        private async Task DisposeCanceledClientAsync()
        {
            if (!await this.DisposeNotificationsClientAsync())
            {
                return;
            }

            this.OnStateChanged(this.State);
        }

        /// <summary>
        /// Clears the reference without disposing the client. StopAsync uses it only after disposal
        /// has already thrown.
        /// </summary>
        private void ResetClientState()
        {
            lock (this.notificationsClientLock)
            {
                this.notificationsClient = null;
                this.clientStarted = false;
            }
        }

        /// <summary>
        /// Wraps the client's connect in the retry policy. clientStarted is set before the project
        /// callbacks are subscribed, so a failure while subscribing is logged but leaves the client
        /// marked started. Cancellation disposes the client and rethrows to StartAsync. Any other
        /// exception is logged and swallowed, leaving clientStarted false.
        /// </summary>
        private async Task StartAsyncInner(CancellationToken cancellationToken)
        {
            try
            {
                var client = this.GetOrCreateNotificationsClient();
                await this.retryPolicy.ExecuteAsync(async c =>
                {
                    await client.StartAsync(cancellationToken);

                    c.ThrowIfCancellationRequested();

                    return Task.CompletedTask;
                }, "Connect to notifications hub.", this.logger, cancellationToken);

                // Must come before SubscribeClientCallbacksAsync, since StartAsync and StopAsync
                // read this flag to decide their path.
                this.clientStarted = true;
                await this.SubscribeClientCallbacksAsync(client, cancellationToken);

                this.logger.LogInformation("Notification client is started.");
            }
            catch (OperationCanceledException)
            {
                await this.DisposeCanceledClientAsync();
                throw;
            }
            catch (Exception genericException)
            {
                this.logger.LogCritical(genericException, "Unable to initialize and subscribe the notification client.");
            }
        }

        private async Task SubscribeClientCallbacksAsync(INotificationsClient client, CancellationToken cancellationToken)
        {
            // Only V1 subscriptions use these callbacks. ZalsavexV2 *Async methods are
            // intentional no-ops; we still await them so the contract is consistent.
            await Task.WhenAll(
                client.SubscribeProjectCreatedAsync(this.OnV1ProjectCreated, cancellationToken),
                client.SubscribeProjectDeletedAsync(this.OnV1ProjectDeleted, cancellationToken));
        }

        /// <summary>
        /// Removes one occurrence of the callback. When the list becomes empty, the org key is
        /// removed under the same lock, and the backend channel is closed in the background. An
        /// unknown organization is a no-op.
        /// </summary>
        private void UnsubscribeOrg(Guid organizationId, Action<ProjectsChange> callback)
        {
            bool shouldCloseOrgChannel;
            lock (this.stateLock)
            {
                if (!this.orgSubscribers.TryGetValue(organizationId, out var callbacks))
                {
                    return;
                }
                _ = callbacks.Remove(callback);
                shouldCloseOrgChannel = callbacks.Count == 0;
                if (shouldCloseOrgChannel)
                {
                    _ = this.orgSubscribers.Remove(organizationId);
                }
            }

            if (shouldCloseOrgChannel)
            {
                _ = this.CloseOrgChannelsAsync(organizationId);
            }
        }

        /// <summary>
        /// Drops the org's tracked guids from projectGuidsByOrg and projectToOrg; projectIdToOrg
        /// entries remain. Then it closes the user-to-org channel on a V2 client, and reopens it if
        /// the org gained a subscriber during the close.
        /// </summary>
        private async Task CloseOrgChannelsAsync(Guid organizationId)
        {
            lock (this.stateLock)
            {
                this.RemoveProjectGuidsForOrg(organizationId);
            }

            // Teardown: close the user→org channel.
            if (this.notificationsClient is not ZalsavexV2NotificationsClient v2Client || !this.cachedUserId.HasValue)
            {
                return;
            }

            try
            {
                await v2Client.UnsubscribeUserProjectsAsync(this.cachedUserId.Value, organizationId).ConfigureAwait(false);
                this.logger.LogDebug("Closed project notification channel for org {OrgId}.", organizationId);
            }
            catch (OperationCanceledException)
            {
                this.logger.LogDebug("Close of project notification channel for org {OrgId} was canceled.", organizationId);
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Failed to close project notification channel for org {OrgId}.", organizationId);
            }

            // If SubscribeToOrganizationProjectsChanges was called again for this org while the unsubscribe
            // call was in flight, reopen here so the subscriber isn't left dangling.
            bool stillSubscribed;
            lock (this.stateLock)
            {
                stillSubscribed = this.orgSubscribers.ContainsKey(organizationId);
            }
            if (stillSubscribed)
            {
                this.logger.LogDebug("Org {OrgId} was re-subscribed during channel close; reopening.", organizationId);
                await this.EnsureUserProjectsChannelAsync(organizationId, CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs only for a V2 client on a service that is not disposed, fetching the user id on
        /// first use. Every exception, cancellation included, is logged rather than thrown, so
        /// callers that do not await it observe no fault.
        /// </summary>
        private async Task EnsureUserProjectsChannelAsync(Guid organizationId, CancellationToken cancellationToken)
        {
            if (this.disposed || this.notificationsClient is not ZalsavexV2NotificationsClient v2Client)
            {
                return;
            }

            var userId = await this.GetOrFetchUserIdAsync().ConfigureAwait(false);
            if (!userId.HasValue)
            {
                return;
            }

            try
            {
                await v2Client.SubscribeUserProjectsAsync(userId.Value, organizationId, cancellationToken).ConfigureAwait(false);
                this.logger.LogInformation(
                    "Opened project notification channel for user {UserId} / org {OrgId}.", userId.Value, organizationId);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to open project notification channel for org {OrgId}.", organizationId);
            }
        }

        /// <summary>
        /// Caches only a non-empty id. A null user, an empty id or a failed call returns null
        /// without caching, so the next caller tries the fetch again.
        /// </summary>
        private async Task<Guid?> GetOrFetchUserIdAsync()
        {
            if (this.cachedUserId.HasValue)
            {
                return this.cachedUserId;
            }

            try
            {
                var user = await this.transport.GetUser(CancellationToken.None).ConfigureAwait(false);
                if (user != null && user.UserId != Guid.Empty)
                {
                    this.cachedUserId = user.UserId;
                    return this.cachedUserId;
                }

                this.logger.LogWarning("Could not resolve user ID for project notification channel.");
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Failed to fetch user ID for project notification channel.");
            }

            return null;
        }

        // Replays every org we still track after a reconnect, so each
        // open org channel comes back up.
        private async Task ReopenWatchedChannelsAsync()
        {
            List<Guid> orgs;
            lock (this.stateLock)
            {
                orgs = this.orgSubscribers.Keys.ToList();
            }

            foreach (var organizationId in orgs)
            {
                await this.EnsureUserProjectsChannelAsync(organizationId, CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The caller must hold stateLock; CloseOrgChannelsAsync does.
        /// </summary>
        private void RemoveProjectGuidsForOrg(Guid organizationId)
        {
            if (this.projectGuidsByOrg.TryGetValue(organizationId, out var guids))
            {
                this.projectGuidsByOrg.Remove(organizationId);
                foreach (var guid in guids)
                {
                    this.projectToOrg.Remove(guid);
                }
            }
        }

        /// <summary>
        /// Opens the per-project members stream on a V2 client for projects with a non-empty guid.
        /// Before subscribing it resolves the user id, so that later readers of cachedUserId, such
        /// as ShouldIgnoreAccessChange, have it available.
        /// </summary>
        private async Task OpenProjectMembersChannelAsync(DomainProject project, CancellationToken cancellationToken)
        {
            var client = this.notificationsClient;
            if (client is not ZalsavexV2NotificationsClient v2Client
                || !project.ProjectGuid.HasValue
                || project.ProjectGuid.Value == Guid.Empty)
            {
                return;
            }

            // Make sure cachedUserId is populated before subscribing.
            _ = await this.GetOrFetchUserIdAsync().ConfigureAwait(false);
            await v2Client.SubscribeProjectMembersAsync(project.ProjectGuid.Value, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies the V2 client and project-guid checks, then delegates to the overload that logs
        /// failures instead of throwing.
        /// </summary>
        private async Task CloseProjectMembersChannelAsync(DomainProject project)
        {
            if (this.notificationsClient is not ZalsavexV2NotificationsClient v2Client
                || !project.ProjectGuid.HasValue
                || project.ProjectGuid.Value == Guid.Empty)
            {
                return;
            }

            await this.CloseProjectMembersChannelAsync(v2Client, project.ProjectGuid.Value).ConfigureAwait(false);
        }

        private async Task CloseProjectMembersChannelAsync(ZalsavexV2NotificationsClient client, Guid projectId)
        {
            try
            {
                await client.UnsubscribeProjectMembersAsync(projectId).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                this.logger.LogDebug("Close of project-members channel for project {ProjectId} was canceled.", projectId);
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Failed to close project-members channel for project {ProjectId}.", projectId);
            }
        }

        // Open the project-scoped models stream. Requires the user id
        // plus a non-empty ProjectGuid.
        private async Task OpenProjectModelsChannelAsync(DomainProject project, CancellationToken cancellationToken)
        {
            var client = this.notificationsClient;
            if (client is not ZalsavexV2NotificationsClient v2Client
                || !project.ProjectGuid.HasValue
                || project.ProjectGuid.Value == Guid.Empty)
            {
                return;
            }

            var userId = await this.GetOrFetchUserIdAsync().ConfigureAwait(false);
            if (!userId.HasValue)
            {
                return;
            }

            await v2Client.SubscribeUserModelsAsync(userId.Value, project.ProjectGuid.Value, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses only the cached user id and does not fetch it. When a disconnect has cleared the
        /// cache, no unsubscribe is sent.
        /// </summary>
        private async Task CloseProjectModelsChannelAsync(DomainProject project)
        {
            if (this.notificationsClient is not ZalsavexV2NotificationsClient v2Client
                || !this.cachedUserId.HasValue
                || !project.ProjectGuid.HasValue
                || project.ProjectGuid.Value == Guid.Empty)
            {
                return;
            }

            try
            {
                await v2Client.UnsubscribeUserModelsAsync(this.cachedUserId.Value, project.ProjectGuid.Value).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                this.logger.LogDebug("Close of user-models channel for project {Project} was canceled.", project);
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Failed to close user-models channel for project {Project}.", project);
            }
        }

        // Opens exactly one stream per channel type; dispatch fans a single
        // event out to every subscriber registered for that project/channel.
        private async Task OpenProjectChannelAsync(ProjectChannelKey key, CancellationToken cancellationToken)
        {
            if (this.notificationsClient == null)
            {
                return;
            }

            try
            {
                switch (key.Channel)
                {
                    case NotificationChannel.ProjectChangesets:
                        await this.notificationsClient
                            .SubscribeProjectChangesetsAsync(key.Project, this.DispatchChangeset, cancellationToken)
                            .ConfigureAwait(false);
                        break;
                    case NotificationChannel.ProjectBoardUpdates:
                        await this.notificationsClient
                            .SubscribeProjectBoardUpdatesAsync(key.Project, this.DispatchBoardUpdated, cancellationToken)
                            .ConfigureAwait(false);
                        break;
                    case NotificationChannel.ProjectCommentUpdates:
                        await this.notificationsClient
                            .SubscribeProjectCommentUpdatesAsync(key.Project, this.DispatchCommentUpdated, cancellationToken)
                            .ConfigureAwait(false);
                        break;
                    case NotificationChannel.ProjectObjectDeleted:
                        await this.notificationsClient
                            .SubscribeProjectObjectDeletedAsync(key.Project, this.DispatchObjectDeleted, cancellationToken)
                            .ConfigureAwait(false);
                        break;
                    case NotificationChannel.ProjectModelsChanged:
                        await this.OpenProjectModelsChannelAsync(key.Project, cancellationToken).ConfigureAwait(false);
                        break;
                    case NotificationChannel.ProjectMembers:
                        // V2 only.
                        await this.OpenProjectMembersChannelAsync(key.Project, cancellationToken).ConfigureAwait(false);
                        break;
                }

                this.logger.LogDebug(
                    "Opened {Channel} channel for project {Project}.", key.Channel, key.Project);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex,
                    "Failed to open {Channel} channel for project {Project}.", key.Channel, key.Project);
            }
        }

        /// <summary>
        /// Mirrors OpenProjectChannelAsync for closing and does nothing once the service is
        /// disposed or no client exists. Cancellation and other failures are logged at different
        /// levels.
        /// </summary>
        private async Task CloseProjectChannelAsync(ProjectChannelKey key)
        {
            if (this.disposed || this.notificationsClient == null)
            {
                return;
            }

            try
            {
                switch (key.Channel)
                {
                    case NotificationChannel.ProjectChangesets:
                        await this.notificationsClient.UnsubscribeProjectChangesetsAsync(key.Project).ConfigureAwait(false);
                        break;
                    case NotificationChannel.ProjectBoardUpdates:
                        await this.notificationsClient.UnsubscribeProjectBoardUpdatesAsync(key.Project).ConfigureAwait(false);
                        break;
                    case NotificationChannel.ProjectCommentUpdates:
                        await this.notificationsClient.UnsubscribeProjectCommentUpdatesAsync(key.Project).ConfigureAwait(false);
                        break;
                    case NotificationChannel.ProjectObjectDeleted:
                        await this.notificationsClient.UnsubscribeProjectObjectDeletedAsync(key.Project).ConfigureAwait(false);
                        break;
                    case NotificationChannel.ProjectModelsChanged:
                        await this.CloseProjectModelsChannelAsync(key.Project).ConfigureAwait(false);
                        break;
                    case NotificationChannel.ProjectMembers:
                        await this.CloseProjectMembersChannelAsync(key.Project).ConfigureAwait(false);
                        break;
                }

                this.logger.LogDebug(
                    "Closed {Channel} channel for project {Project}.", key.Channel, key.Project);
            }
            catch (OperationCanceledException)
            {
                this.logger.LogDebug(
                    "Close of {Channel} channel for project {Project} was canceled.", key.Channel, key.Project);
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex,
                    "Failed to close {Channel} channel for project {Project}.", key.Channel, key.Project);
            }
        }

        // Clears every subscription when the service is disposed, or stopped after sign-out.
        private void ClearSubscriptionState()
        {
            // Only forgets local bookkeeping; no backend channel is closed here.
            lock (this.stateLock)
            {
                this.orgSubscribers.Clear();
                this.projectGuidsByOrg.Clear();
                this.projectToOrg.Clear();
                this.projectIdToOrg.Clear();
                this.subscriptionRegistry.Clear();
            }
        }

        // Token-driven removal. Closes the channel only when no subscribers remain.
        private void RemoveProjectChannelEntry(SubscriptionEntry entry)
        {
            if (this.disposed)
            {
                return;
            }

            if (!this.subscriptionRegistry.Remove(entry, out var shouldClose))
            {
                return;
            }

            if (shouldClose)
            {
                _ = this.CloseProjectChannelAsync(entry.Key);
            }
        }

        // Reopens one channel per still-subscribed (channel, project) pair on
        // (re)connect.
        private async Task ReplayProjectChannelsAsync(CancellationToken cancellationToken)
        {
            foreach (var key in this.subscriptionRegistry.DistinctKeys())
            {
                await this.OpenProjectChannelAsync(key, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The client calls this when a changeset arrives, and it forwards the project and
        /// changeset id to every changeset handler for that project.
        /// </summary>
        private void DispatchChangeset(DomainProject project, Guid changesetId)
        {
            this.DispatchToProjectHandlers<Action<DomainProject, Guid>>(
                NotificationChannel.ProjectChangesets, project, handler => handler(project, changesetId));
        }

        private void DispatchBoardUpdated(DomainProject project, DomainObject board)
        {
            this.logger.LogDebug("Dispatching board update for {Object}.", board.ObjectId);
            this.DispatchToProjectHandlers<Action<DomainObject>>(
                NotificationChannel.ProjectBoardUpdates, project, handler => handler(board));
        }

        private void DispatchCommentUpdated(DomainProject project, DomainComment comment)
        {
            this.logger.LogDebug("Dispatching comment update for {CommentId}.", comment.ObjectId);
            this.DispatchToProjectHandlers<Action<DomainProject, DomainComment>>(
                NotificationChannel.ProjectCommentUpdates, project, handler => handler(project, comment));
        }

        private void DispatchObjectDeleted(DomainProject project, DomainDeletedObject deleted)
        {
            this.logger.LogDebug("Dispatching object-deleted for {Object}.", deleted.ObjectId);
            this.DispatchToProjectHandlers<Action<DomainDeletedObject>>(
                NotificationChannel.ProjectObjectDeleted, project, handler => handler(deleted));
        }

        // Models channel callback. The change carries the project ID and
        // model ID; subscribers of that project receive it.
        private void DispatchModelsChange(ModelsChange change)
        {
            this.logger.LogDebug(
                "Dispatching model-list change {Type} for model {ModelId}.", change.Type, change.ModelId);
            DomainProject scope = new DomainProject { ProjectGuid = change.ProjectId };
            this.DispatchToProjectHandlers<Action<ModelsChange>>(
                NotificationChannel.ProjectModelsChanged, scope, handler => handler(change));
        }

        // Invokes every subscriber registered for the (channel, project) pair,
        // wrapping each invocation so one subscriber's exception can't blackhole
        // the others.
        private void DispatchToProjectHandlers<THandler>(
            NotificationChannel channel, DomainProject project, Action<THandler> invoke) where THandler : Delegate
        {
            foreach (Delegate handler in this.subscriptionRegistry.GetHandlers(channel, project))
            {
                if (handler is THandler typed)
                {
                    try
                    {
                        invoke(typed);
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogError(ex,
                            "Error notifying {Channel} subscriber for project {Project}.", channel, project);
                    }
                }
            }
        }

        /// <summary>
        /// Access changes about other users are dropped first. The event is then delivered to each
        /// resolved organization, and when no owner is known that means every watched one.
        /// </summary>
        private void DispatchNotification(ProjectsChange notification)
        {
            if (this.ShouldIgnoreAccessChange(notification))
            {
                return;
            }

            foreach (Guid organizationId in this.ResolveOrganizationIds(notification.Project))
            {
                this.DispatchToOrg(organizationId, notification);
            }
        }

        private void DispatchToOrg(Guid organizationId, ProjectsChange notification)
        {
            // Snapshot the subscriber list under the lock, then invoke outside it
            // so a subscriber that subscribes/unsubscribes here can't deadlock.
            List<Action<ProjectsChange>> snapshot;
            lock (this.stateLock)
            {
                if (!this.orgSubscribers.TryGetValue(organizationId, out var callbacks))
                {
                    return;
                }

                snapshot = callbacks.ToList();
            }

            // Wrap each invocation: one subscriber's exception must not blackhole the rest.
            foreach (var callback in snapshot)
            {
                try
                {
                    callback(notification);
                }
                catch (Exception ex)
                {
                    this.logger.LogError(ex, "Error notifying project subscriber for org {OrgId}.", organizationId);
                }
            }
        }

        /// <summary>
        /// Drops only AccessChanged events whose subject is known, non-empty and different from a
        /// known, non-empty signed-in user. If either id is missing, the event is delivered. For
        /// example, subject U2 with cached U1 is ignored, while subject U1, or any subject with no
        /// cached id, passes.
        /// </summary>
        private bool ShouldIgnoreAccessChange(ProjectsChange notification)
        {
            if (notification.Type != ProjectsChangeType.AccessChanged)
            {
                return false;
            }

            if (!notification.SubjectUserId.HasValue || notification.SubjectUserId.Value == Guid.Empty)
            {
                return false;
            }

            if (!this.cachedUserId.HasValue || this.cachedUserId.Value == Guid.Empty)
            {
                return false;
            }

            if (notification.SubjectUserId.Value == this.cachedUserId.Value)
            {
                return false;
            }

            this.logger.LogDebug(
                "Ignoring project access change for user {SubjectUserId}. The signed-in user is {CurrentUserId}.",
                notification.SubjectUserId.Value,
                this.cachedUserId.Value);

            return true;
        }

        // Resolves the owning org(s) for a notification. org-shaped notifications
        // carry it directly; others fall back to the project maps;
        // as a last resort the event is broadcast to every watched org.
        private IEnumerable<Guid> ResolveOrganizationIds(DomainProject project)
        {
            if (project.OrganizationId.HasValue && project.OrganizationId.Value != Guid.Empty)
            {
                return new Guid[] { project.OrganizationId.Value };
            }

            if (project.ProjectGuid.HasValue && project.ProjectGuid.Value != Guid.Empty)
            {
                lock (this.stateLock)
                {
                    if (this.projectToOrg.TryGetValue(project.ProjectGuid.Value, out var orgId))
                    {
                        return new Guid[] { orgId };
                    }
                }
            }

            if (project.ProjectId > 0)
            {
                lock (this.stateLock)
                {
                    if (this.projectIdToOrg.TryGetValue(project.ProjectId, out var orgId))
                    {
                        return new Guid[] { orgId };
                    }
                }
            }

            lock (this.stateLock)
            {
                var all = this.orgSubscribers.Keys.ToList();
                this.logger.LogWarning(
                    "Could not resolve owning org for {Project}; broadcasting to all {Count} watched org(s).", project, all.Count);
                return all;
            }
        }

        /// <summary>
        /// Translates client states into sync status and raises StateChanged last. On Connected,
        /// organization channels and then project channels are reopened on a pool thread without
        /// awaiting, so the client's callback thread is not blocked by backend calls.
        /// </summary>
        private void OnStateChanged(NotificationsClientState state)
        {
            switch (state)
            {
                case NotificationsClientState.Connected:
                    this.syncStatusInfo.Connected(this.coreOptionsMonitor.CurrentValue.EnvMode, null);
                    _ = Task.Run(async () =>
                    {
                        await this.ReopenWatchedChannelsAsync().ConfigureAwait(false);
                        await this.ReplayProjectChannelsAsync(CancellationToken.None).ConfigureAwait(false);
                    });
                    break;

                case NotificationsClientState.Reconnecting:
                    this.syncStatusInfo.Connecting(this.coreOptionsMonitor.CurrentValue.EnvMode, true);
                    break;

                // Any other state means the connection is unusable.
                default:
                    this.syncStatusInfo.Disconnected(this.coreOptionsMonitor.CurrentValue.EnvMode, this.connectionRefreshCommand);
                    // Force user ID re-fetch on next reconnect so a user
                    // switch mid-disconnect doesn't reuse a stale cache.
                    this.cachedUserId = null;
                    break;
            }
            this.StateChanged?.Invoke(state);
        }

        /// <summary>
        /// Reacts only while started, and only when the new IsZalsavex2 flag differs from the type
        /// of the current client. For example, a V1 client with IsZalsavex2 turning true triggers a
        /// stop followed by a start that builds a V2 client. The start happens only if the user is
        /// still logged in.
        /// </summary>
        private void OnCoreOptionsChanged(CorePluginOptions options, string? listenerName)
        {
            if (!this.clientStarted)
            {
                return;
            }

            // Only restart when the backend type changed — other option updates
            // don't need to tear down the live connection.
            bool wasV2 = this.notificationsClient is ZalsavexV2NotificationsClient;
            if (wasV2 == options.IsZalsavex2)
            {
                return;
            }

            this.logger.LogInformation("Backend type changed (IsZalsavex2={IsZalsavex2}); restarting notification client.", options.IsZalsavex2);
            _ = Task.Run(async () =>
            {
                await this.StopAsync().ConfigureAwait(false);
                if (this.userCredentialsProvider.IsUserLoggedIn)
                {
                    await this.StartAsync().ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Runs on whatever thread raises the network event, so it only arms the timer instead of
        /// starting directly.
        /// </summary>
        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            // Network changed: if the service is not started and the user is logged in, schedule a debounced retry.
            if (this.clientStarted || !this.userCredentialsProvider.IsUserLoggedIn)
            {
                return;
            }

            // Skip while a start is already in progress.
            if (!this.startSemaphore.Wait(0))
            {
                return;
            }
            
            this.startSemaphore.Release();

            // Reschedule StartAsync after debouncing in case multiple network addresses are changed.
            this.networkChangedTimer.Change(debounceDelay, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// V1 delivers created projects through this callback, and it is turned into an Added
        /// change for the organization dispatch path. Callbacks that arrive after disposal are
        /// ignored.
        /// </summary>
        private void OnV1ProjectCreated(DomainProject project)
        {
            if (!this.disposed)
            {
                this.DispatchNotification(new ProjectsChange(ProjectsChangeType.Added, project));
            }
        }

        /// <summary>
        /// Removals follow the same path as creations but as a Removed change, and are also ignored
        /// after disposal.
        /// </summary>
        private void OnV1ProjectDeleted(DomainProject project)
        {
            if (!this.disposed)
            {
                this.DispatchNotification(new ProjectsChange(ProjectsChangeType.Removed, project));
            }
        }
    }
}
