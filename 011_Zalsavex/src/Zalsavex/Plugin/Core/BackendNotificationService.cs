/*
 * Keeps one notifications client connected to the backend and fans its notifications out to
 * registered callbacks. The client is a V1 or V2 client, chosen from the current options, and is
 * started under a retry policy. Callers subscribe per organization (project list changes) or per
 * project channel. The first subscriber for a key opens the server channel and the last one closes
 * it, and the local registries outlive a stop so that a restart or a Connected state replays them.
 * Client state passes through OnStateChanged, which updates the sync status entry and reopens
 * channels on Connected. Network address changes, a switch between V1 and V2 in the options, and
 * the sync status refresh command all lead back to StopAsync and StartAsync, while a one-slot
 * semaphore serialises the starts.
 */
using System.Net.NetworkInformation;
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

namespace Zalsavex.Plugin.Core;

public sealed class BackendNotificationService : IBackendNotificationService, IAsyncDisposable
{
    /// <summary>
    /// Handed to the sync status entry whenever it shows Disconnected or an error. It starts
    /// RequestConnectionRefreshAsync and discards the task so that it fits a plain Action.
    /// </summary>
    private readonly Action connectionRefreshCommand;

    /// <summary>
    /// Wraps each start attempt in StartAsyncInner. Once the attempts run out it throws
    /// RetryPolicyException, which StartAsyncInner catches and turns into a sync error.
    /// </summary>
    private readonly IRetryPolicy retryPolicy = RetryPolicy.DefaultExponentialBackoff;

    private readonly Microsoft.Extensions.Logging.ILogger logger;

    /// <summary>
    /// Guards the paired writes of notificationsClient and clientStarted in
    /// DisposeNotificationsClientAsync, ResetClientState and at the end of a successful
    /// StartAsyncInner.
    /// </summary>
    private readonly object notificationsClientLock = new();

    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;

    /// <summary>
    /// One-shot debounce timer, created disabled. OnNetworkAddressChanged arms it, and its callback
    /// calls StartAsync.
    /// </summary>
    private readonly System.Threading.Timer networkChangedTimer;

    /// <summary>
    /// Single slot that serialises StartAsync. OnNetworkAddressChanged only probes it. DisposeAsync
    /// takes it and disposes it without releasing it.
    /// </summary>
    private readonly SemaphoreSlim startSemaphore = new(1, 1);

    /// <summary>
    /// Status entry registered with the optional registry. It moves between Disconnected,
    /// Connecting, Connected and SyncError as the connection changes.
    /// </summary>
    private readonly SyncStatusInfo syncStatusInfo;

    private readonly ITransport transport;

    private readonly IUserCredentialsProvider userCredentialsProvider;

    /// <summary>
    /// Each address change resets the timer's due time, so a burst of changes within 2 seconds
    /// leads to one start, 2 seconds after the last change.
    /// </summary>
    private readonly TimeSpan debounceDelay = TimeSpan.FromSeconds(2);

    private readonly IAuthFlow authFlow;

    /// <summary>
    /// Returned by the options monitor's OnChange. It is disposed in DisposeAsync so that option
    /// changes stop reaching OnCoreOptionsChanged.
    /// </summary>
    private readonly IDisposable? optionsChangeSubscription;

    /// <summary>
    ///     Registry of active project-channel handlers, keyed by channel + project.
    /// </summary>
    private readonly ProjectChannelSubscriptionRegistry subscriptionRegistry = new();

    /// <summary>
    ///     DomainOrganization-keyed subscribers, invoked directly on every notification received.
    /// </summary>
    private readonly Dictionary<Guid, List<Action<ProjectsChange>>> orgSubscribers = new();

    /// <summary>
    ///     Keyed by organization, returns the set of project GUIDs watched.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<Guid>> projectGuidsByOrg = new();

    /// <summary>
    ///     Keyed by project GUID.
    /// </summary>
    private readonly Dictionary<Guid, Guid> projectToOrg = new();

    /// <summary>
    ///     Keyed by project ID (as received in ProjectsChange events).
    /// </summary>
    private readonly Dictionary<long, Guid> projectIdToOrg = new();

    /// <summary>
    ///     Guards all access to the state dictionaries.
    /// </summary>
    private readonly object stateLock = new();

    /// <summary>
    /// Token for the current start's retry loop. StartAsync replaces it on every start, and it is
    /// cancelled by StopAsync on a client that is not started and by DisposeAsync.
    /// </summary>
    private CancellationTokenSource? stopStartSource;

    /// <summary>
    /// Null means there is no client. GetOrCreateNotificationsClient creates it lazily, and
    /// DisposeNotificationsClientAsync or ResetClientState sets it back to null.
    /// </summary>
    private volatile INotificationsClient? notificationsClient;

    /// <summary>
    ///     The user ID, fetched the first time a new channel is opened.
    /// </summary>
    private Guid? cachedUserId;

    /// <summary>
    /// True only after a retry loop has finished successfully. It goes back to false whenever the
    /// client is disposed or reset, so a client that is still retrying counts as not started.
    /// </summary>
    private bool clientStarted;

    /// <summary>
    /// Set first thing in DisposeAsync. After that the public subscribe methods throw, and the
    /// channel helpers and V1 callbacks return without doing anything.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// May be null between a stop and the next start, or while a start is creating its first
    /// client.
    /// </summary>
    public INotificationsClient? Client => notificationsClient;

    /// <summary>
    /// With no client the state reports Disconnected, which is what the callers of OnStateChanged
    /// rely on after they dispose the client.
    /// </summary>
    public NotificationsClientState State => notificationsClient?.State ?? NotificationsClientState.Disconnected;

    /// <summary>
    /// Raised at the end of OnStateChanged, after the sync status has been updated, for every state
    /// the service passes on.
    /// </summary>
    public event Action<NotificationsClientState>? StateChanged;

    /// <summary>
    /// Only the credentials provider, auth flow, options monitor and transport are required.
    /// Nothing connects here: the service starts out Disconnected until StartAsync or the refresh
    /// command runs.
    /// </summary>
    public BackendNotificationService(
        IUserCredentialsProvider userCredentialsProvider,
        IAuthFlow authFlow,
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        ITransport transport,
        SyncStatusInfoRegistry? syncStatusInfoRegistry = null,
        Microsoft.Extensions.Logging.ILogger<BackendNotificationService>? logger = null)
    {
        this.userCredentialsProvider = userCredentialsProvider.ThrowIfNull();
        this.authFlow = authFlow.ThrowIfNull();
        this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull();
        this.transport = transport.ThrowIfNull();
        this.logger = logger ?? NullLogger<BackendNotificationService>.Instance;

        connectionRefreshCommand = () => { _ = RequestConnectionRefreshAsync(); };

        // A fresh GUID identifies this service's status entry in the registry.
        syncStatusInfo = new SyncStatusInfo(Guid.NewGuid(), this.coreOptionsMonitor)
        {
            Priority = SyncStatusPriority.High
        };
        // The initial Disconnected status carries the refresh command, so a connection can be
        // requested before anyone calls StartAsync.
        syncStatusInfo.Disconnected(this.coreOptionsMonitor.CurrentValue.EnvMode, connectionRefreshCommand);
        // Without a registry the status entry still receives updates but is never registered.
        syncStatusInfoRegistry?.Register(syncStatusInfo);

        // The callback runs on a thread-pool thread. The start task is discarded, and StartAsync
        // itself does nothing if the client has already started.
        networkChangedTimer = new System.Threading.Timer(state =>
        {
            this.logger.LogDebug("Restart after network change.");
            _ = StartAsync();
        }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        // NetworkChange.NetworkAddressChanged is a static event, so DisposeAsync unhooks it.
        // Otherwise the static event would keep calling this instance.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        optionsChangeSubscription = coreOptionsMonitor.OnChange(OnCoreOptionsChanged);
    }

    /// <summary>
    /// Repeat calls return at once because of the disposed flag. The order below stops new start
    /// triggers first, then waits out a running start, then tears down the state and the client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed)
            return;

        disposed = true;

        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        // The timer is disarmed before it is disposed so that no debounced start is still pending.
        networkChangedTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        networkChangedTimer.Dispose();

        optionsChangeSubscription?.Dispose();
        // A start that is still retrying is cancelled, and its semaphore slot is awaited so the
        // loop has finished before the semaphore and client are torn down.
        stopStartSource?.CancelAndDispose();
        stopStartSource = null;
        await startSemaphore.WaitAsync().ConfigureAwait(false);
        startSemaphore.Dispose();
        // Unlike StopAsync, dispose always drops every organization and project-channel
        // subscription, whether or not a user is signed in.
        ClearSubscriptionState();

        // True whenever a client object existed, even one that had not finished starting.
        var wasStarted = await DisposeNotificationsClientAsync().ConfigureAwait(false);

        // The client is now null, so State is Disconnected. OnStateChanged therefore takes its
        // default branch: it sets the sync status to Disconnected and clears the cached user ID.
        if (wasStarted)
            OnStateChanged(State);
    }

    /// <summary>
    /// clientStarted is checked once without the semaphore as a cheap exit, then again inside it,
    /// because another call may have completed a start while this one waited. If every retry fails,
    /// the method still returns normally with clientStarted false, and the failure shows only in
    /// the sync status and the log.
    /// </summary>
    public async Task StartAsync()
    {
        if (clientStarted)
            return;

        logger.LogInformation("Starting notification client");

        await startSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            if (clientStarted)
            {
                logger.LogWarning("Notification client has already been started.");
                return;
            }

            // No other start can be running here. The previous source, if any, belongs to an
            // earlier start and is cancelled and disposed before a new one replaces it.
            stopStartSource?.CancelAndDispose();
            stopStartSource = new CancellationTokenSource();
            syncStatusInfo.Connecting(coreOptionsMonitor.CurrentValue.EnvMode, true);
            // StartAsyncInner swallows RetryPolicyException. Any other exception from it
            // propagates to the caller after the semaphore is released.
            await StartAsyncInner(stopStartSource.Token).ConfigureAwait(false);

            // Only the V2 client gets a state push here. Anything the V1 client reports arrives
            // through its own StateChanged event, which is hooked up when the client is created.
            // V2 connects each channel only once it is opened, so Connected is raised here and
            // replays the subscriptions kept over a stop.
            if (clientStarted && notificationsClient is ZalsavexV2NotificationsClient)
            {
                // The Connected branch of OnStateChanged also schedules ReopenWatchedChannelsAsync
                // and ReplayProjectChannelsAsync on the thread pool, after StartAsyncInner has
                // already run both once.
                OnStateChanged(NotificationsClientState.Connected);
            }
        }
        finally
        {
            // Released in finally so that an exception other than RetryPolicyException does not
            // leave later starts waiting forever.
            startSemaphore.Release();
        }
    }

    public async Task StopAsync()
    {
        // A started client is unhooked from the server's project created and deleted callbacks
        // only while Connected. While Reconnecting the hub calls are skipped silently; in any
        // other state a warning is logged. Local subscription state is dropped only once the user
        // has signed out, so a restart (a connection refresh, a backend switch) replays it.
        if (clientStarted)
        {
            if (State == NotificationsClientState.Connected && Client is not null)
            {
                try
                {
                    // Both hub unsubscribes run in parallel. Either failure is logged, and the
                    // stop then goes on to dispose the client.
                    await Task.WhenAll(
                        Client.UnsubscribeProjectCreatedAsync(),
                        Client.UnsubscribeProjectDeletedAsync()).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    logger.LogDebug("Unsubscribe of notification client callbacks was canceled during stop.");
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Failed to unsubscribe from notification client callbacks.");
                }
            }
            else if (State != NotificationsClientState.Reconnecting)
            {
                logger.LogWarning("Notification client is {State}; skipping hub unsubscribe.", State);
            }

            // While a user is still signed in, the subscriptions stay so that the next StartAsync
            // or Connected state reopens them.
            if (!userCredentialsProvider.IsUserLoggedIn)
                ClearSubscriptionState();
        }
        else
        {
            // The start may still be retrying. Its token is cancelled here, and any half-built
            // client it made is disposed below.
            stopStartSource?.CancelAndDispose();
            stopStartSource = null;

            if (notificationsClient is null)
            {
                logger.LogWarning("Notification client has already been stopped.");
                return;
            }
        }

        var wasStarted = false;

        try
        {
            // Returns false when there was no client, and then no state change is reported.
            wasStarted = await DisposeNotificationsClientAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // If disposal throws, the fields are still cleared so that the next start builds a new
            // client. wasStarted is forced to true so that listeners still hear the Disconnected
            // state.
            logger.LogCritical(e, "Failed to dispose the notification client.");
            ResetClientState();
            wasStarted = true;
        }

        if (!wasStarted)
            return;

        logger.LogInformation("Notification client is stopped.");

        // State reads Disconnected now that the client field is null.
        OnStateChanged(State);
    }

    /// <summary>
    ///     Requests a connection refresh. Any previous connection will be disposed.
    /// </summary>
    public Task RequestConnectionRefreshAsync()
    {
        // Acts only when State is Disconnected; any other state returns a completed task. Example:
        // a client that started and later reported Disconnected has clientStarted true, so the
        // thread-pool branch stops it and then starts again if a user is signed in. With no
        // started client, StartAsync is called directly.
        return State == NotificationsClientState.Disconnected ?
            clientStarted ? Task.Run(async () =>
            {
                await StopAsync().ConfigureAwait(false);

                // No user logged in.
                if (!userCredentialsProvider.IsUserLoggedIn)
                    // The connection will eventually start after the login flow has finished.
                    return;

                await StartAsync().ConfigureAwait(false);
            }) : StartAsync() : Task.CompletedTask;
    }

    /// <summary>
    /// Callbacks are kept per organization in a list. The same delegate can be added more than
    /// once, and each token removes one occurrence.
    /// </summary>
    public SubscriptionToken SubscribeToOrganizationProjectsChanges(Guid organizationId, Action<ProjectsChange> onProjectChanged)
    {
        ThrowIfDisposed();
        onProjectChanged.ThrowIfNull();

        var shouldOpen = false;
        lock (stateLock)
        {
            if (!orgSubscribers.TryGetValue(organizationId, out var list))
            {
                list = [];
                orgSubscribers[organizationId] = list;
            }

            // Only the first callback for an organization opens the channel. Later ones share it,
            // and an empty list is removed in UnsubscribeOrg, so a new subscriber after that opens
            // the channel again.
            shouldOpen = list.Count == 0;
            list.Add(onProjectChanged);
        }

        if (shouldOpen)
        {
            // Fire-and-forget: open the channel asynchronously without blocking the UI thread.
            _ = EnsureUserProjectsChannelAsync(organizationId, CancellationToken.None);
        }

        // Disposing the token runs UnsubscribeOrg, which closes the channel when the last callback
        // goes away.
        return new SubscriptionToken(() => UnsubscribeOrg(organizationId, onProjectChanged));
    }

    public SubscriptionToken SubscribeToProjectChangesets(DomainProject project, Action<DomainProject, Guid> onChangeset)
    {
        ThrowIfDisposed();
        project.ThrowIfNull();
        onChangeset.ThrowIfNull();
        return SubscribeToProjectChannel(NotificationChannel.ProjectChangesets, project, onChangeset);
    }

    public SubscriptionToken SubscribeToProjectBoardUpdates(DomainProject project, Action<DomainObject> onBoardUpdated)
    {
        ThrowIfDisposed();
        project.ThrowIfNull();
        onBoardUpdated.ThrowIfNull();
        return SubscribeToProjectChannel(NotificationChannel.ProjectBoardUpdates, project, onBoardUpdated);
    }

    public SubscriptionToken SubscribeToProjectCommentUpdates(DomainProject project, Action<DomainProject, DomainComment> onCommentUpdated)
    {
        ThrowIfDisposed();
        project.ThrowIfNull();
        onCommentUpdated.ThrowIfNull();
        return SubscribeToProjectChannel(NotificationChannel.ProjectCommentUpdates, project, onCommentUpdated);
    }

    public SubscriptionToken SubscribeToProjectObjectDeleted(DomainProject project, Action<DomainDeletedObject> onObjectDeleted)
    {
        ThrowIfDisposed();
        project.ThrowIfNull();
        onObjectDeleted.ThrowIfNull();
        return SubscribeToProjectChannel(NotificationChannel.ProjectObjectDeleted, project, onObjectDeleted);
    }

    public SubscriptionToken SubscribeToProjectModelsChanges(DomainProject project, Action<ModelsChange> onModelsChanged)
    {
        ThrowIfDisposed();
        project.ThrowIfNull();
        onModelsChanged.ThrowIfNull();
        return SubscribeToProjectChannel(NotificationChannel.ProjectModelsChanged, project, onModelsChanged);
    }

    /// <summary>
    /// The registry needs a handler so it can count ProjectMembers subscribers. No dispatch method
    /// here invokes ProjectMembers handlers, so one shared no-op fills the slot.
    /// </summary>
    private static readonly Action NoProjectAccessHandler = () => { };

    public SubscriptionToken SubscribeToProjectAccessChanges(DomainProject project)
    {
        ThrowIfDisposed();
        project.ThrowIfNull();
        // Registers the ProjectMembers channel for the project. It is opened now if this is the
        // first subscriber and replayed after reconnects.
        return SubscribeToProjectChannel(NotificationChannel.ProjectMembers, project, NoProjectAccessHandler);
    }

    /// <summary>
    ///     Fans a single notification out to all subscribers of the given organization.
    ///     Called directly from the hub event dispatch.
    /// </summary>
    private void DispatchNotification(ProjectsChange notification)
    {
        // Access changes aimed at another user are dropped before any organization lookup.
        if (ShouldIgnoreAccessChange(notification))
            return;

        // Usually yields one organization. When the owner cannot be resolved, it yields every
        // organization that has subscribers.
        foreach (var orgId in ResolveOrganizationIds(notification.Project))
            DispatchToOrg(orgId, notification);
    }

    private void DispatchToOrg(Guid organizationId, ProjectsChange notification)
    {
        // The callbacks are copied under the lock and invoked outside it. A callback can therefore
        // subscribe or unsubscribe without altering the list being walked, and a callback that
        // throws is logged without stopping the rest.
        List<Action<ProjectsChange>>? snapshot;
        lock (stateLock)
        {
            if (!orgSubscribers.TryGetValue(organizationId, out var list))
                return;

            snapshot = [.. list];
        }

        foreach (var cb in snapshot)
        {
            try
            {
                cb(notification);
            }
            catch (Exception e)
            {
                logger.LogError(
                    e,
                    "Error notifying project subscriber for org {OrgId}.",
                    organizationId);
            }
        }
    }

    /// <summary>
    /// Returns true only when the change is AccessChanged, the subject user is known and non-empty,
    /// the cached user is known and non-empty, and the two differ. Example: subject A with cached
    /// user B is ignored. Subject A with no cached user yet is delivered.
    /// </summary>
    private bool ShouldIgnoreAccessChange(ProjectsChange notification)
    {
        // Only access changes that concern the signed-in user go through.

        if (notification.Type != ProjectsChangeType.AccessChanged)
            return false;

        if (!notification.SubjectUserId.HasValue ||
            notification.SubjectUserId.Value == Guid.Empty)
            return false;

        // Only compare when we know our user; otherwise fall through.
        if (!cachedUserId.HasValue || cachedUserId.Value == Guid.Empty)
            return false;

        if (notification.SubjectUserId.Value == cachedUserId.Value)
            return false;

        logger.LogDebug(
            "Ignoring project access change for user {SubjectUserId}. The signed-in user is {CurrentUserId}.",
            notification.SubjectUserId.Value,
            cachedUserId.Value);

        return true;
    }

    /// <summary>
    /// Tries, in order: the project's own organization ID, the GUID map, the project ID map, and
    /// finally a broadcast. Both maps are filled by SyncWatchedProjectsAsync. With no subscribers
    /// at all, the broadcast list is empty and nothing is dispatched.
    /// </summary>
    private IEnumerable<Guid> ResolveOrganizationIds(DomainProject project)
    {
        if (project.OrganizationId is { } orgId && orgId != Guid.Empty)
            return [orgId];

        if (project.ProjectGuid is { } projectGuid && projectGuid != Guid.Empty)
        {
            lock (stateLock)
            {
                if (projectToOrg.TryGetValue(projectGuid, out var resolvedOrg))
                    return [resolvedOrg];
            }
        }

        if (project.ProjectId > 0)
        {
            lock (stateLock)
            {
                if (projectIdToOrg.TryGetValue(project.ProjectId, out var resolvedOrg))
                    return [resolvedOrg];
            }
        }

        // We couldn't resolve the owning org — broadcast to every watched org rather than dropping the notification.
        lock (stateLock)
        {
            // The keys are copied so that the returned list does not change when subscriptions
            // change after the lock is released.
            var orgIds = orgSubscribers.Keys.ToList();
            logger.LogWarning(
                "Could not resolve owning org for {Project}; broadcasting to all {Count} watched org(s).",
                project,
                orgIds.Count);
            return orgIds;
        }
    }

    /// <summary>
    /// Does all of its work synchronously and returns a completed task. Organizations with no
    /// subscribers are ignored, so this has to follow SubscribeToOrganizationProjectsChanges for
    /// the same organization.
    /// </summary>
    public Task SyncWatchedProjectsAsync(IEnumerable<DomainProject> projects, Guid organizationId, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        projects.ThrowIfNull();
        cancellationToken.ThrowIfCancellationRequested();

        // The sequence is materialised once because it is enumerated twice below.
        var projectList = projects.ToList();

        lock (stateLock)
        {
            if (!orgSubscribers.ContainsKey(organizationId))
            {
                // No subscribers for this org; nothing to sync.
                return Task.CompletedTask;
            }

            // Mappings are upserted, so a project seen under another organization is reassigned to
            // this one.
            foreach (var project in projectList)
            {
                if (project.ProjectId > 0)
                    projectIdToOrg[project.ProjectId] = organizationId;

                if (project.ProjectGuid.HasValue && project.ProjectGuid.Value != Guid.Empty)
                    projectToOrg[project.ProjectGuid.Value] = organizationId;
            }

            // Example: an old set {g1, g2} and a new list with g2 and g3. g1 leaves projectToOrg,
            // g3 was added above, and the stored set becomes {g2, g3}. The project ID map is never
            // pruned here; only ClearSubscriptionState empties it.
            var newGuids = new HashSet<Guid>(
                projectList
                    .Where(p => p.ProjectGuid.HasValue && p.ProjectGuid.Value != Guid.Empty)
                    .Select(p => p.ProjectGuid!.Value));

            var oldGuids = projectGuidsByOrg.TryGetValue(organizationId, out var existing) ? existing : [];
            foreach (var removed in oldGuids.Except(newGuids))
                projectToOrg.Remove(removed);

            projectGuidsByOrg[organizationId] = newGuids;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    ///     Sends progress updates.
    /// </summary>
    public async Task SendPluginProgressUpdatesAsync(PluginProgressUpdatesEventArgs args, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // Progress is sent only through a connected, started V1 client, with a user signed in and
        // a changeset ID. In every other case the call does nothing and reports no error.
        if (clientStarted && userCredentialsProvider.IsUserLoggedIn &&
            args.ChangesetId is not null && State == NotificationsClientState.Connected &&
            notificationsClient is ZalsavexV1NotificationsClient v1Client)
        {
            await v1Client.SendPluginProgressUpdatesAsync(args, cancellationToken).ConfigureAwait(false);
        }
    }


    #region ZALSAVEX-95 Backend-agnostic channel helpers

    /// <summary>
    /// Subscribes <paramref name="handler"/> to the given project-scoped channel. The handler is
    /// tracked in <see cref="subscriptionRegistry"/> so it is replayed when the notifications client
    /// reconnects. The server subscription is opened for the first handler of a channel and closed
    /// once the last handler for that channel goes away.
    /// </summary>
    private SubscriptionToken SubscribeToProjectChannel(NotificationChannel channel, DomainProject project, Delegate handler)
    {
        var key = new ProjectChannelKey(channel, project);
        // The registry reports whether this is the first handler for the channel and project. Only
        // that first handler opens the server subscription.
        var entry = subscriptionRegistry.Add(key, handler, out var firstForChannel);

        // If there is no client yet, OpenProjectChannelAsync returns early, and the channel is
        // opened later when StartAsyncInner or OnStateChanged replays the registry.
        if (firstForChannel)
        {
            // Fire-and-forget: open the server subscription asynchronously without blocking the UI thread.
            _ = OpenProjectChannelAsync(key, CancellationToken.None);
        }

        return new SubscriptionToken(() => RemoveProjectChannelEntry(entry));
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(BackendNotificationService));
        }
    }

    /// <summary>
    /// The client object is reused across retry attempts until the retry failure callback disposes
    /// it. StateChanged is hooked exactly once, when the client is created.
    /// </summary>
    private INotificationsClient GetOrCreateNotificationsClient()
    {
        if (notificationsClient is not null)
            return notificationsClient;

        var client = CreateNotificationsClient();
        client.StateChanged += OnStateChanged;
        notificationsClient = client;
        return notificationsClient;
    }

    /// <summary>
    /// The backend is chosen from the options at creation time. A V1 client receives only the
    /// projects-change dispatcher. A V2 client also receives the models-change dispatcher and needs
    /// a notification endpoint.
    /// </summary>
    private INotificationsClient CreateNotificationsClient()
    {
        var opts = coreOptionsMonitor.CurrentValue;

        if (!opts.IsZalsavex2)
        {
            return new ZalsavexV1NotificationsClient(opts.DataServiceHub, authFlow, DispatchNotification, logger);
        }

        if (!string.IsNullOrWhiteSpace(opts.NotificationEndpoint))
        {
            return new ZalsavexV2NotificationsClient(
                opts.NotificationEndpoint,
                userCredentialsProvider,
                authFlow,
                DispatchNotification,
                DispatchModelsChange,
                logger);
        }

        // This exception is raised inside the retry-wrapped attempt in StartAsyncInner.
        throw new InvalidOperationException("NotificationEndpoint is required for Zalsavex 2.0 but is not configured.");
    }

    /// <summary>
    /// The field swap happens under the lock, so only one caller gets the client to dispose.
    /// StateChanged is unhooked before disposal, so any state the client raises while it shuts down
    /// never reaches OnStateChanged, and callers report the state themselves.
    /// </summary>
    private async Task<bool> DisposeNotificationsClientAsync()
    {
        INotificationsClient? client;
        lock (notificationsClientLock)
        {
            client = notificationsClient;
            notificationsClient = null;
            clientStarted = false;
        }

        if (client is null)
            return false;

        client.StateChanged -= OnStateChanged;
        await client.DisposeAsync().ConfigureAwait(false);

        return true;
    }

    /// <summary>
    /// Disposes the client and then reports the resulting state. If disposal throws, it still
    /// resets the fields and reports, so listeners always see the final state.
    /// </summary>
    private async Task DisposeCanceledClientAsync()
    {
        try
        {
            await DisposeNotificationsClientAsync().ConfigureAwait(false);

            OnStateChanged(State);
        }
        catch (Exception e)
        {
            logger.LogCritical(e, "Failed to dispose the notification client.");

            ResetClientState();

            OnStateChanged(State);
        }
    }

    /// <summary>
    /// Drops the reference without disposing the client. It is used only after a disposal attempt
    /// has thrown.
    /// </summary>
    private void ResetClientState()
    {
        lock (notificationsClientLock)
        {
            notificationsClient = null;
            clientStarted = false;
        }
    }

    /// <summary>
    /// Each attempt reuses or creates a client, starts it, and hooks the created and deleted
    /// callbacks. After a failed attempt the client is disposed so that the next attempt builds a
    /// new one from the options current at that time. clientStarted is set only after success, and
    /// then the organization channels and project channels are reopened in turn.
    /// </summary>
    private async Task StartAsyncInner(CancellationToken cancellationToken)
    {
        try
        {
            await retryPolicy.ExecuteAsync(async () =>
            {
                var client = GetOrCreateNotificationsClient();

                await StartClientAndSubscribeAsync(client, cancellationToken).ConfigureAwait(false);
            },
            async _ =>
            {
                logger.LogTrace("Now resets cached Notifications client.");
                // Force recreation of the notifications client on the next attempt.
                await DisposeNotificationsClientAsync().ConfigureAwait(false);
            },
            logger,
            cancellationToken).ConfigureAwait(false);

            lock (notificationsClientLock)
            {
                clientStarted = true;
            }

            // Re-subscribe any watched projects so they survive the reconnect.
            await ReopenWatchedChannelsAsync().ConfigureAwait(false);

            // Replay any project-channel subscriptions that survived the reconnect.
            await ReplayProjectChannelsAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (RetryPolicyException exception)
        {
            // The status shows how many attempts were made and offers the refresh command.
            // clientStarted stays false, so a later network change can trigger another start.
            syncStatusInfo.SyncError(coreOptionsMonitor.CurrentValue.EnvMode, exception.AttemptsCount,
                connectionRefreshCommand);

            logger.LogWarning(
                exception,
                "Failed to start the notification client after {RetryCount} attempts.",
                exception.AttemptsCount);
        }
    }

    private async Task SubscribeClientCallbacksAsync(INotificationsClient client, CancellationToken cancellationToken)
    {
        // Although named for V1, both callbacks are hooked on whichever client is in use. The two
        // server subscriptions run in parallel.
        await Task.WhenAll(client.SubscribeProjectCreatedAsync(OnV1ProjectCreated, cancellationToken),
                            client.SubscribeProjectDeletedAsync(OnV1ProjectDeleted, cancellationToken));
    }

    private async Task ReopenWatchedChannelsAsync()
    {
        // Capture all org IDs from the user projects registry
        List<Guid> orgIds;
        // The organization IDs are copied so the channels can be opened without holding the lock.
        // Each one is opened in turn, and EnsureUserProjectsChannelAsync logs its own failures.
        lock (stateLock)
        {
            orgIds = orgSubscribers.Keys.ToList();
        }

        // Reopen user projects channels for all watched orgs
        foreach (var orgId in orgIds)
        {
            await EnsureUserProjectsChannelAsync(orgId, CancellationToken.None).ConfigureAwait(false);
        }
    }

    // Called from the dispose and stop paths.
    private void ClearSubscriptionState()
    {
        // The project-channel registry is cleared under the same lock as the organization maps.
        lock (stateLock)
        {
            orgSubscribers.Clear();
            projectGuidsByOrg.Clear();
            projectToOrg.Clear();
            projectIdToOrg.Clear();
            subscriptionRegistry.Clear();
        }
    }
    #endregion

    #region ZALSAVEX-95 Reopen bookkeeping helpers

    /// <summary>
    /// Opens the user projects notification channel for the given org.
    /// The user projects channel delivers all project notifications for the current user
    /// that the user has access to.
    /// </summary>
    private async Task EnsureUserProjectsChannelAsync(Guid organizationId, CancellationToken cancellationToken)
    {
        // Does nothing with no client or a V1 client; the channel is then opened once a V2 client
        // reaches Connected. Exceptions are logged, not thrown, because most callers discard the
        // task.
        if (disposed)
            return;

        // Only supported on ZALSAVEX 2.0 (v2) client.
        if (notificationsClient is not ZalsavexV2NotificationsClient v2Client)
            return;

        var userId = await GetOrFetchUserIdAsync().ConfigureAwait(false);
        // Without a user ID the channel is skipped silently apart from the warning logged in
        // GetOrFetchUserIdAsync. A later reconnect tries again.
        if (userId is null)
            return;

        try
        {
            await v2Client.SubscribeUserProjectsAsync(userId.Value, organizationId, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Opened project notification channel for user {UserId} / org {OrgId}.",
                userId.Value, organizationId);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to open project notification channel for org {OrgId}.", organizationId);
        }
    }

    /// <summary>
    /// The ID is cached until OnStateChanged sees a state other than Connected or Reconnecting. A
    /// missing or empty user, or a failed request, returns null and caches nothing, so the next
    /// call fetches again.
    /// </summary>
    private async Task<Guid?> GetOrFetchUserIdAsync()
    {
        if (cachedUserId is not null)
            return cachedUserId;

        try
        {
            var user = await transport.GetUser(CancellationToken.None).ConfigureAwait(false);
            if (user?.UserId is not null && user.UserId != Guid.Empty)
            {
                cachedUserId = user.UserId;
                return cachedUserId;
            }

            logger.LogWarning("Could not resolve user ID for project notification channel.");
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to fetch user ID for project notification channel.");
        }

        return null;
    }

    /// <summary>
    /// The GUID mappings for the organization are removed first. Its project ID mappings are left
    /// as they are.
    /// </summary>
    private async Task CloseOrgChannelsAsync(Guid organizationId)
    {
        // Close the user projects channel for this org.
        lock (stateLock)
        {
            RemoveProjectGuidsForOrg(organizationId);
        }

        // With a V1 client, or no known user, there is no server channel to close, and only the
        // local mappings are dropped.
        if (notificationsClient is ZalsavexV2NotificationsClient v2Client && cachedUserId is not null)
        {
            try
            {
                await v2Client.UnsubscribeUserProjectsAsync(cachedUserId.Value, organizationId).ConfigureAwait(false);
                logger.LogDebug("Closed project notification channel for org {OrgId}.", organizationId);
            }
            catch (OperationCanceledException)
            {
                logger.LogDebug("Close of project notification channel for org {OrgId} was canceled.", organizationId);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Failed to close project notification channel for org {OrgId}.", organizationId);
            }
        }

        // If the org was re-subscribed while we were closing its channel, the user projects channel
        // we just closed shouldn't be treated as gone, so reopen it.
        bool stillSubscribed;
        // Example: the last subscriber leaves and the close begins; a new subscriber arrives, sees
        // an empty entry and opens the channel, and then the unsubscribe above closes it again.
        // This check opens it once more.
        lock (stateLock)
        {
            stillSubscribed = orgSubscribers.ContainsKey(organizationId);
        }

        if (stillSubscribed)
        {
            logger.LogDebug("Org {OrgId} was re-subscribed during channel close; reopening.", organizationId);
            await EnsureUserProjectsChannelAsync(organizationId, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The caller must hold stateLock. An organization with no recorded GUIDs is a no-op.
    /// </summary>
    private void RemoveProjectGuidsForOrg(Guid organizationId)
    {
        if (!projectGuidsByOrg.TryGetValue(organizationId, out var guids))
            return;

        projectGuidsByOrg.Remove(organizationId);
        foreach (var guid in guids)
            projectToOrg.Remove(guid);
    }

    private void UnsubscribeOrg(Guid organizationId, Action<ProjectsChange> callback)
    {
        bool shouldClose;
        lock (stateLock)
        {
            // A token disposed after the organization's list has already gone, for example after
            // ClearSubscriptionState, returns here.
            if (!orgSubscribers.TryGetValue(organizationId, out var list))
                return;

            list.Remove(callback);
            shouldClose = list.Count == 0;
            if (shouldClose)
            {
                // The entry is removed before the close starts. A new subscriber therefore counts
                // as the first and opens the channel, and CloseOrgChannelsAsync checks for that
                // race.
                orgSubscribers.Remove(organizationId);
            }
        }

        if (shouldClose)
        {
            _ = CloseOrgChannelsAsync(organizationId);
        }
    }

    /// <summary>
    /// Opens the per-project channel for a project-scoped subscription on the current client.
    /// The handler is already registered in <see cref="subscriptionRegistry"/>, so it's replayed
    /// automatically if this notifications client drops.
    /// </summary>
    private async Task OpenProjectChannelAsync(ProjectChannelKey key, CancellationToken cancellationToken)
    {
        // Returns when there is no client. The handler is still in the registry, so the next
        // replay opens the channel.
        if (disposed || notificationsClient is null)
            return;

        try
        {
            switch (key.Channel)
            {
                case NotificationChannel.ProjectChangesets:
                    await notificationsClient.SubscribeProjectChangesetsAsync(
                            key.Project, DispatchChangeset, cancellationToken)
                        .ConfigureAwait(false);
                    break;

                case NotificationChannel.ProjectBoardUpdates:
                    await notificationsClient.SubscribeProjectBoardUpdatesAsync(
                            key.Project, DispatchBoardUpdated, cancellationToken)
                        .ConfigureAwait(false);
                    break;

                case NotificationChannel.ProjectCommentUpdates:
                    await notificationsClient.SubscribeProjectCommentUpdatesAsync(
                            key.Project, DispatchCommentUpdated, cancellationToken)
                        .ConfigureAwait(false);
                    break;

                case NotificationChannel.ProjectObjectDeleted:
                    await notificationsClient.SubscribeProjectObjectDeletedAsync(
                            key.Project, DispatchObjectDeleted, cancellationToken)
                        .ConfigureAwait(false);
                    break;

                // Both V2-only helpers return without a subscription when their preconditions
                // fail. The success line below is logged in that case too.
                case NotificationChannel.ProjectModelsChanged:
                    await OpenProjectModelsChannelAsync(key.Project, cancellationToken).ConfigureAwait(false);
                    break;

                case NotificationChannel.ProjectMembers:
                    await OpenProjectMembersChannelAsync(key.Project, cancellationToken).ConfigureAwait(false);
                    break;
            }

            logger.LogDebug("Opened {Channel} channel for project {Project}.", key.Channel, key.Project);
        }
        catch (OperationCanceledException)
        {
            logger.LogDebug("Open of {Channel} channel for project {Project} was canceled.", key.Channel, key.Project);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to open {Channel} channel for project {Project}.", key.Channel, key.Project);
        }
    }

    // Subscribes the current user to the models channel for the project. Bails if the user or the
    // project GUID aren't known yet.
    private async Task OpenProjectModelsChannelAsync(DomainProject project, CancellationToken cancellationToken)
    {
        // The user ID is not fetched here. It must already be cached, and only the organization
        // channel path fetches and caches it.
        if (notificationsClient is not ZalsavexV2NotificationsClient v2Client
            || cachedUserId is null
            || project.ProjectGuid is not { } projectId || projectId == Guid.Empty)
        {
            return;
        }

        await v2Client.SubscribeUserModelsAsync(cachedUserId.Value, projectId, cancellationToken).ConfigureAwait(false);
    }

    // Subscribes the current user to the project members channel for the project. Bails if the user
    // or the project GUID aren't known yet.
    private async Task OpenProjectMembersChannelAsync(DomainProject project, CancellationToken cancellationToken)
    {
        // Requires a cached user ID even though the subscribe call takes only the project GUID.
        if (notificationsClient is not ZalsavexV2NotificationsClient v2Client
            || cachedUserId is null
            || project.ProjectGuid is not { } projectId || projectId == Guid.Empty)
        {
            return;
        }

        await v2Client.SubscribeProjectMembersAsync(projectId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Closes the server-side subscription for a project channel that has just become unused.
    /// </summary>
    private async Task CloseProjectChannelAsync(ProjectChannelKey key)
    {
        // Returns without a server call when there is no client. The registry entry has already
        // been removed by then.
        if (disposed || notificationsClient is null)
            return;

        try
        {
            switch (key.Channel)
            {
                case NotificationChannel.ProjectChangesets:
                    await notificationsClient.UnsubscribeProjectChangesetsAsync(key.Project)
                        .ConfigureAwait(false);
                    break;

                case NotificationChannel.ProjectBoardUpdates:
                    await notificationsClient.UnsubscribeProjectBoardUpdatesAsync(key.Project)
                        .ConfigureAwait(false);
                    break;

                case NotificationChannel.ProjectCommentUpdates:
                    await notificationsClient.UnsubscribeProjectCommentUpdatesAsync(key.Project)
                        .ConfigureAwait(false);
                    break;

                case NotificationChannel.ProjectObjectDeleted:
                    await notificationsClient.UnsubscribeProjectObjectDeletedAsync(key.Project)
                        .ConfigureAwait(false);
                    break;

                case NotificationChannel.ProjectModelsChanged:
                    await CloseProjectModelsChannelAsync(key.Project).ConfigureAwait(false);
                    break;

                case NotificationChannel.ProjectMembers:
                    await CloseProjectMembersChannelAsync(key.Project).ConfigureAwait(false);
                    break;
            }

            logger.LogDebug("Closed {Channel} channel for project {Project}.", key.Channel, key.Project);
        }
        catch (OperationCanceledException)
        {
            logger.LogDebug("Close of {Channel} channel for project {Project} was canceled.", key.Channel, key.Project);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to close {Channel} channel for project {Project}.", key.Channel, key.Project);
        }
    }

    // Unsubscribes the current user from the models channel for the project. No-op if the user or
    // the project GUID are unknown.
    private async Task CloseProjectModelsChannelAsync(DomainProject project)
    {
        if (notificationsClient is ZalsavexV2NotificationsClient v2Client
            && cachedUserId is not null
            && project.ProjectGuid is { } projectId && projectId != Guid.Empty)
        {
            try
            {
                await v2Client.UnsubscribeUserModelsAsync(cachedUserId.Value, projectId).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                logger.LogDebug("Close of user-models channel for project {Project} was canceled.", project);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Failed to close user-models channel for project {Project}.", project);
            }
        }
    }

    // Unsubscribes the current user from the project members channel for the project. No-op if the
    // user or the project GUID are unknown.
    private async Task CloseProjectMembersChannelAsync(DomainProject project)
    {
        // Unlike the open path, closing the members channel does not require a cached user ID.
        if (notificationsClient is ZalsavexV2NotificationsClient v2Client
            && project.ProjectGuid is { } projectId && projectId != Guid.Empty)
        {
            await CloseProjectMembersChannelAsync(v2Client, projectId).ConfigureAwait(false);
        }
    }

    // Closes the project members channel by GUID. Used when tearing a channel down.
    private async Task CloseProjectMembersChannelAsync(ZalsavexV2NotificationsClient client, Guid projectId)
    {
        try
        {
            await client.UnsubscribeProjectMembersAsync(projectId).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            logger.LogDebug("Close of project-members channel for project {ProjectId} was canceled.", projectId);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to close project-members channel for project {ProjectId}.", projectId);
        }
    }

    /// <summary>
    /// Removes a subscription entry on disposal, closing the channel if it was the last one.
    /// No-op once this service has been disposed.
    /// </summary>
    private void RemoveProjectChannelEntry(SubscriptionEntry entry)
    {
        // After dispose the registry has been cleared, so token disposals are ignored.
        if (disposed)
            return;

        // Returns false when the entry is already gone, for example when a token is disposed twice
        // or the registry was cleared. Nothing is closed then.
        if (!subscriptionRegistry.Remove(entry, out var lastForChannel))
            return;

        if (lastForChannel)
        {
            // Fire-and-forget: close the server subscription asynchronously without blocking.
            _ = CloseProjectChannelAsync(entry.Key);
        }
    }

    /// <summary>
    /// Re-opens every remembered project channel after a reconnect. Failures for individual
    /// channels are logged but don't abort the rest.
    /// </summary>
    private async Task ReplayProjectChannelsAsync(CancellationToken cancellationToken)
    {
        // Opens each channel and project pair once, however many handlers it has, one after
        // another. Each failure is logged inside OpenProjectChannelAsync.
        foreach (var key in subscriptionRegistry.DistinctKeys())
        {
            await OpenProjectChannelAsync(key, cancellationToken).ConfigureAwait(false);
        }
    }
    #endregion

    #region Backwards-compat

    /// <summary>
    /// The changeset ID is passed through unchanged to every changeset handler registered for the
    /// project.
    /// </summary>
    private void DispatchChangeset(DomainProject project, Guid changesetId)
    {
        DispatchToProjectHandlers<Action<DomainProject, Guid>>(
            NotificationChannel.ProjectChangesets, project,
            handler => handler(project, changesetId));
    }

    private void DispatchBoardUpdated(DomainProject project, DomainObject board)
    {
        logger.LogDebug("Dispatching board update for {Object}.", board.ObjectId);

        DispatchToProjectHandlers<Action<DomainObject>>(
            NotificationChannel.ProjectBoardUpdates, project,
            handler => handler(board));
    }

    private void DispatchCommentUpdated(DomainProject project, DomainComment comment)
    {
        logger.LogDebug("Dispatching comment update for {CommentId}.", comment.ObjectId);

        DispatchToProjectHandlers<Action<DomainProject, DomainComment>>(
            NotificationChannel.ProjectCommentUpdates, project,
            handler => handler(project, comment));
    }

    private void DispatchObjectDeleted(DomainProject project, DomainDeletedObject deleted)
    {
        logger.LogDebug("Dispatching object-deleted for {Object}.", deleted.ObjectId);

        DispatchToProjectHandlers<Action<DomainDeletedObject>>(
            NotificationChannel.ProjectObjectDeleted, project,
            handler => handler(deleted));
    }

    // Dispatches an incoming model-list change (ZALSAVEX-128) to the current user's models channel for
    // the project, targeting the handlers whose project GUID matches the change's project.
    private void DispatchModelsChange(ModelsChange change)
    {
        logger.LogDebug("Dispatching model-list change {Type} for model {ModelId}.", change.Type, change.ModelId);

        // The key is built only for its Project. The lookup receives a project that carries just
        // the GUID from the change, so matching depends on how the registry compares projects.
        var key = new ProjectChannelKey(NotificationChannel.ProjectModelsChanged,
            new DomainProject { ProjectGuid = change.ProjectId });

        DispatchToProjectHandlers<Action<ModelsChange>>(
            NotificationChannel.ProjectModelsChanged, key.Project,
            handler => handler(change));
    }

    /// <summary>
    /// Handlers are looked up by channel and project, and any whose delegate type does not match
    /// THandler are skipped. One handler that throws is logged and does not stop the others.
    /// </summary>
    private void DispatchToProjectHandlers<THandler>(
        NotificationChannel channel, DomainProject project, Action<THandler> invoke)
        where THandler : Delegate
    {
        foreach (var handler in subscriptionRegistry.GetHandlers(channel, project))
        {
            if (handler is not THandler typed)
                continue;

            try
            {
                invoke(typed);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error notifying {Channel} subscriber for project {Project}.", channel, project);
            }
        }
    }
    #endregion

    #region Event handlers

    /// <summary>
    /// Every state the service sees, whether raised by the client or by this class, passes through
    /// here.
    /// </summary>
    private void OnStateChanged(NotificationsClientState state)
    {
        switch (state)
        {
            case NotificationsClientState.Connected:
                syncStatusInfo.Connected(coreOptionsMonitor.CurrentValue.EnvMode, null);

                // Reopen the watched channels when the connection is established
                _ = Task.Run(async () =>
                {
                    await ReopenWatchedChannelsAsync().ConfigureAwait(false);

                    // Replay any project-channel subscriptions that survived the reconnect.
                    await ReplayProjectChannelsAsync(CancellationToken.None).ConfigureAwait(false);
                });
                break;

            case NotificationsClientState.Reconnecting:
                syncStatusInfo.Connecting(coreOptionsMonitor.CurrentValue.EnvMode, true);
                break;

            default:
                // Covers Disconnected and any other state apart from Connected and Reconnecting.
                // The refresh command is offered, and the user ID is dropped so the next open
                // fetches it again.
                syncStatusInfo.Disconnected(coreOptionsMonitor.CurrentValue.EnvMode, connectionRefreshCommand);

                // Invalidate cached user ID on disconnect; it will be re-fetched on reconnect.
                cachedUserId = null;
                break;
        }

        // Raised after the sync status update for every state, including those reported during
        // StartAsync, StopAsync and DisposeAsync.
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Restarts the notification client when the backend flips between V1 and V2.
    /// </summary>
    private void OnCoreOptionsChanged(CorePluginOptions options, string? listenerName)
    {
        // Changes made before the client has started are picked up on the next start, because
        // CreateNotificationsClient reads the current options.
        if (!clientStarted)
            return;

        // `is` binds tighter than `==`, so this compares the kind of the running client with the
        // new flag. Example: a V1 client with IsZalsavex2 now true gives false == true, which
        // leads to a restart. Other option changes do not restart the client.
        if (notificationsClient is ZalsavexV2NotificationsClient == options.IsZalsavex2)
            return;

        logger.LogInformation(
            "Backend type changed (IsZalsavex2={IsZalsavex2}); restarting notification client.",
            options.IsZalsavex2);

        // The stop keeps subscriptions while a user is signed in, so the new client replays them.
        // With nobody signed in, the client stays stopped.
        _ = Task.Run(async () =>
        {
            await StopAsync().ConfigureAwait(false);

            if (!userCredentialsProvider.IsUserLoggedIn)
                return;

            await StartAsync().ConfigureAwait(false);
        });
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // Applies only while no start has succeeded and a user is signed in, so a connected client
        // ignores address changes.
        if (clientStarted || !userCredentialsProvider.IsUserLoggedIn)
            return;

        // Wait(0) only probes the slot. If a start holds it, the change is ignored; otherwise the
        // slot is given back at once and the debounced start is armed.
        if (!startSemaphore.Wait(0))
            return;

        startSemaphore.Release();

        networkChangedTimer.Change(debounceDelay, Timeout.InfiniteTimeSpan);
    }

    private async Task StartClientAndSubscribeAsync(INotificationsClient client, CancellationToken cancellationToken)
    {
        await client.StartAsync(cancellationToken).ConfigureAwait(false);
        // Checked after the client starts, so a stop or dispose during the start ends the attempt
        // before the callbacks are hooked.
        cancellationToken.ThrowIfCancellationRequested();

        await SubscribeClientCallbacksAsync(client, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The project is wrapped as an Added change and goes through the same access filter and
    /// organization routing as any other notification.
    /// </summary>
    private void OnV1ProjectCreated(DomainProject project)
    {
        if (disposed)
            return;

        DispatchNotification(new ProjectsChange(ProjectsChangeType.Added, project));
    }

    /// <summary>
    /// Mirrors OnV1ProjectCreated, wrapping the project as a Removed change.
    /// </summary>
    private void OnV1ProjectDeleted(DomainProject project)
    {
        if (disposed)
            return;

        DispatchNotification(new ProjectsChange(ProjectsChangeType.Removed, project));
    }
    #endregion
}
