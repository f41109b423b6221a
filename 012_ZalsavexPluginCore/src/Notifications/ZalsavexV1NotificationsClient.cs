/*
 * Keeps a SignalR hub connection to the Zalsavex 1.0 server and fans incoming hub events out to
 * callbacks registered per project or globally. Subscribe methods first record a callback under
 * the shared lock, and ask the hub to subscribe only when the list for that project or event was
 * empty. Unsubscribe methods drop the whole list and then tell the hub. Hub calls are skipped
 * while the connection is down, so ResubscribeAsync replays every non-empty list after StartAsync
 * and after each automatic reconnect. Incoming events are converted to domain objects and
 * dispatched to a copied snapshot of the matching list, with each callback's exceptions logged,
 * while connection lifecycle events drive State and StateChanged.
 */
namespace Zalsavex.Plugin.Core.Notifications;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using global::Almetia.Core.Serialization.Json;
using global::Almetia.Core.Serialization.Json.Model;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Models.Domain;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Transport.Converters;
using AlmetiaDeletedObject = global::Almetia.Core.Model.AlmetiaDeletedObject;
using AlmetiaObjectType = global::Almetia.Core.Model.AlmetiaObjectType;

/// <summary>
/// SignalR-backed real-time channel for Zalsavex 1.0 notifications.
/// Routes the 1.0 hub complex object-of-type and changeset events into per-project subscriber
/// lists, plus the global ProjectCreated and ProjectDeleted events.
/// </summary>
public sealed class ZalsavexV1NotificationsClient : INotificationsClient
{
    /// <summary>
    /// Applied in the constructor: the client treats the connection as lost when the server sends
    /// nothing for five minutes, pings the server every fifteen seconds, and gives the initial
    /// handshake two minutes.
    /// </summary>
    private static readonly TimeSpan ServerTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Built once in the constructor and disposed in DisposeAsync; its own State, not currentState,
    /// decides whether the InvokeAsync overloads reach the hub.
    /// </summary>
    private readonly HubConnection hubConnection;
    private readonly ILogger logger;
    /// <summary>
    /// Receives UserPermissionChanged as AccessChanged and ProjectReset as FullRefresh; when it is
    /// null, those hub events arrive and are dropped.
    /// </summary>
    private readonly Action<ProjectsChange>? onProjectChanged;
    /// <summary>
    /// Guards every callback dictionary and list plus projectById, since hub handlers run on
    /// connection threads while callers subscribe and unsubscribe from others. Callbacks themselves
    /// are never invoked while it is held.
    /// </summary>
    private readonly object sync = new object();

    /// <summary>
    /// Per-project callback lists keyed by ProjectId, one dictionary per event kind; a key is added
    /// by the first subscribe for that project and removed as a whole by the matching unsubscribe.
    /// </summary>
    private readonly Dictionary<long, List<Action<DomainProject, DomainObject>>> boardCallbacks = new Dictionary<long, List<Action<DomainProject, DomainObject>>>();
    private readonly Dictionary<long, List<Action<DomainProject, DomainComment>>> commentCallbacks = new Dictionary<long, List<Action<DomainProject, DomainComment>>>();
    private readonly Dictionary<long, List<Action<DomainProject, DomainDeletedObject>>> deletedCallbacks = new Dictionary<long, List<Action<DomainProject, DomainDeletedObject>>>();
    private readonly Dictionary<long, List<Action<DomainProject, Guid>>> changesetCallbacks = new Dictionary<long, List<Action<DomainProject, Guid>>>();

    /// <summary>
    /// Holds the last DomainProject passed to any per-project subscribe for that id, so board,
    /// comment and deleted-object callbacks receive the caller's project object rather than one
    /// with only ProjectId set. Entries are overwritten on each subscribe and are not removed on
    /// unsubscribe.
    /// </summary>
    private readonly Dictionary<long, DomainProject> projectById = new Dictionary<long, DomainProject>();

    /// <summary>
    /// Global lists for ProjectCreated and ProjectDeleted; unlike the per-project lists, they
    /// accept the same delegate more than once, so a delegate added twice runs twice.
    /// </summary>
    private readonly List<Action<DomainProject>> projectCreatedCallbacks = new List<Action<DomainProject>>();
    private readonly List<Action<DomainProject>> projectDeletedCallbacks = new List<Action<DomainProject>>();

    /// <summary>
    /// Changed only through SetState, which raises StateChanged when the value actually changes.
    /// </summary>
    private NotificationsClientState currentState;
    /// <summary>
    /// Set by DisposeAsync; after that, StartAsync throws and every InvokeAsync overload returns
    /// without a hub call.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="ZalsavexV1NotificationsClient"/> class.
    /// </summary>
    /// <param name="hubUri">Full SignalR hub endpoint URI.</param>
    /// <param name="authFlow">The authentication flow used to obtain a bearer token.</param>
    /// <param name="onProjectChanged">
    /// Optional callback fired when a project's membership or access has changed (the 1.0
    /// <c>UserPermissionChanged</c> hub event) or when a project has been reset (the 1.0
    /// <c>ProjectReset</c> hub event).
    /// </param>
    /// <param name="logger">The logger.</param>
    public ZalsavexV1NotificationsClient(string hubUri, IAuthFlow authFlow, Action<ProjectsChange>? onProjectChanged = null, ILogger? logger = null)
    {
        hubUri.ThrowIfNullOrWhiteSpace(nameof(hubUri));
        authFlow.ThrowIfNull(nameof(authFlow));

        this.logger = logger ?? NullLogger.Instance;
        this.onProjectChanged = onProjectChanged;

        this.hubConnection = new HubConnectionBuilder()
            .WithUrl(hubUri, options =>
            {
                // The provider is called for each connection attempt, including automatic
                // reconnects, so each attempt asks authFlow for a token; token requests ignore any
                // caller cancellation.
                options.AccessTokenProvider = () => authFlow.GetAccessTokenAsync(CancellationToken.None);
                // Skipping the negotiate request is only allowed when WebSockets is the sole
                // transport, which the next line enforces.
                options.SkipNegotiation = true;
                options.Transports = HttpTransportType.WebSockets;
            })
            .AddJsonProtocol(builder =>
            {
                // The same serializer options decode incoming event arguments such as
                // IAlmetiaObject and Project and encode outgoing payloads such as
                // PluginProgressHubPayload.
                AlmetiaJsonSerializerOptions.ApplyClientJsonSerializerOptions(builder.PayloadSerializerOptions);
            })
            .WithAutomaticReconnect(new ExponentialBackoffRetryPolicy())
            .Build();

        this.hubConnection.ServerTimeout = ServerTimeout;
        this.hubConnection.KeepAliveInterval = KeepAliveInterval;
        this.hubConnection.HandshakeTimeout = HandshakeTimeout;

        // These handlers map connection lifecycle events onto NotificationsClientState;
        // DisposeAsync detaches them again.
        this.hubConnection.Closed += this.OnClosed;
        this.hubConnection.Reconnecting += this.OnReconnecting;
        this.hubConnection.Reconnected += this.OnReconnected;

        // Handlers are registered in the constructor, before any StartAsync, so events arriving
        // right after connecting already have a handler.
        this.ConfigureEventBindings();
    }

    /// <inheritdoc />
    public NotificationsClientState State => this.currentState;

    /// <inheritdoc />
    public event Action<NotificationsClientState>? StateChanged;

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Calling StartAsync after DisposeAsync throws ObjectDisposedException.
        this.ThrowIfDisposed();
        try
        {
            // Start failures that are not recognised as 401, including cancellation, propagate to
            // the caller and leave State unchanged.
            await this.hubConnection.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsUnauthorizedError(ex))
        {
            // An unauthorized start does not throw: State becomes ConnectionClosedError and no
            // subscriptions are sent, so callers notice only through State or StateChanged.
            this.logger.LogWarning(ex, "Zalsavex 1.0 hub start unauthorized; stopping notification client.");
            this.SetState(NotificationsClientState.ConnectionClosedError);
            return;
        }

        // Connected is set before the replay, so StateChanged reports the connection as up even if
        // a replay call fails below.
        this.SetState(NotificationsClientState.Connected);
        // Project and global callbacks registered before start are stored locally, so they are
        // sent to the hub here together with the permission-change subscription.
        try
        {
            await this.ResubscribeAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed replay is only logged; StartAsync still completes, and lists left
            // unreplayed reach the hub only on the next reconnect.
            this.logger.LogError(ex, "Failed to subscribe Zalsavex 1.0 events after start.");
        }

        this.logger.LogInformation("Zalsavex 1.0 notification client connected.");
    }

    /// <inheritdoc />
    public async Task DisposeAsync()
    {
        if (this.disposed)
        {
            return;
        }

        this.disposed = true;
        // Handlers are detached before disposing, so a close raised during disposal does not move
        // State to ConnectionClosed or ConnectionClosedError; State ends as Disconnected instead.
        this.hubConnection.Closed -= this.OnClosed;
        this.hubConnection.Reconnecting -= this.OnReconnecting;
        this.hubConnection.Reconnected -= this.OnReconnected;
        await this.hubConnection.DisposeAsync().ConfigureAwait(false);
        this.SetState(NotificationsClientState.Disconnected);
        this.logger.LogInformation("Zalsavex 1.0 notification client disposed.");
    }

    /// <inheritdoc />
    public async Task SubscribeProjectBoardUpdatesAsync(DomainProject project, Action<DomainProject, DomainObject> callback, CancellationToken cancellationToken)
    {
        project.ThrowIfNull(nameof(project));
        callback.ThrowIfNull(nameof(callback));

        // Returns true only when this project had no board callbacks yet; later callbacks are
        // stored locally without another hub call, and a delegate already in the list is not added
        // again.
        if (!this.RegisterProjectCallback(project, callback, this.boardCallbacks))
        {
            return;
        }

        // Board updates share the objects-of-type hub subscription with comments and deleted
        // objects; the AlmetiaObjectType argument selects which stream the hub sends for this
        // project.
        await this.InvokeAsync(HubMethodNames.SubscribeToObjectsOfTypeModifiedEventName, project.ProjectId, AlmetiaObjectType.Board, cancellationToken);
    }

    /// <inheritdoc />
    public async Task UnsubscribeProjectBoardUpdatesAsync(DomainProject project)
    {
        // Removes every board callback for the project, not just one, and tells the hub only if at
        // least one existed; CancellationToken.None means the hub call cannot be cancelled.
        if (!this.RemoveProjectCallbacks(project.ProjectId, this.boardCallbacks))
        {
            return;
        }

        await this.InvokeAsync(HubMethodNames.UnsubscribeFromObjectsOfTypeModifiedEventName, project.ProjectId, AlmetiaObjectType.Board, CancellationToken.None);
    }

    /// <inheritdoc />
    public async Task SubscribeProjectCommentUpdatesAsync(DomainProject project, Action<DomainProject, DomainComment> callback, CancellationToken cancellationToken)
    {
        project.ThrowIfNull(nameof(project));
        callback.ThrowIfNull(nameof(callback));

        if (!this.RegisterProjectCallback(project, callback, this.commentCallbacks))
        {
            return;
        }

        // Same first-subscriber rule as boards, but keyed in commentCallbacks and requested with
        // the Comment object type.
        await this.InvokeAsync(HubMethodNames.SubscribeToObjectsOfTypeModifiedEventName, project.ProjectId, AlmetiaObjectType.Comment, cancellationToken);
    }

    /// <inheritdoc />
    public async Task UnsubscribeProjectCommentUpdatesAsync(DomainProject project)
    {
        if (!this.RemoveProjectCallbacks(project.ProjectId, this.commentCallbacks))
        {
            return;
        }

        await this.InvokeAsync(HubMethodNames.UnsubscribeFromObjectsOfTypeModifiedEventName, project.ProjectId, AlmetiaObjectType.Comment, CancellationToken.None);
    }

    /// <inheritdoc />
    public async Task SubscribeProjectObjectDeletedAsync(DomainProject project, Action<DomainProject, DomainDeletedObject> callback, CancellationToken cancellationToken)
    {
        project.ThrowIfNull(nameof(project));
        callback.ThrowIfNull(nameof(callback));

        if (!this.RegisterProjectCallback(project, callback, this.deletedCallbacks))
        {
            return;
        }

        // Deleted objects arrive on the same ObjectsOfTypeUpdates event and are told apart in
        // DispatchObjectOfType by their object type.
        await this.InvokeAsync(HubMethodNames.SubscribeToObjectsOfTypeModifiedEventName, project.ProjectId, AlmetiaObjectType.DeletedObject, cancellationToken);
    }

    /// <inheritdoc />
    public async Task UnsubscribeProjectObjectDeletedAsync(DomainProject project)
    {
        if (!this.RemoveProjectCallbacks(project.ProjectId, this.deletedCallbacks))
        {
            return;
        }

        await this.InvokeAsync(HubMethodNames.UnsubscribeFromObjectsOfTypeModifiedEventName, project.ProjectId, AlmetiaObjectType.DeletedObject, CancellationToken.None);
    }

    /// <inheritdoc />
    public async Task SubscribeProjectChangesetsAsync(DomainProject project, Action<DomainProject, Guid> callback, CancellationToken cancellationToken)
    {
        project.ThrowIfNull(nameof(project));
        callback.ThrowIfNull(nameof(callback));

        if (!this.RegisterProjectCallback(project, callback, this.changesetCallbacks))
        {
            return;
        }

        // Changesets use a separate hub method that takes only the project id; notifications come
        // back as ChangesetCreated.
        await this.InvokeAsync(HubMethodNames.SubscribeToChangesetUpdatesEventName, project.ProjectId, cancellationToken);
    }

    /// <inheritdoc />
    public async Task UnsubscribeProjectChangesetsAsync(DomainProject project)
    {
        if (!this.RemoveProjectCallbacks(project.ProjectId, this.changesetCallbacks))
        {
            return;
        }

        await this.InvokeAsync(HubMethodNames.UnsubscribeFromChangesetUpdatesEventName, project.ProjectId, CancellationToken.None);
    }

    /// <inheritdoc />
    public async Task SendPluginProgressUpdatesAsync(PluginProgressUpdatesEventArgs args, CancellationToken cancellationToken)
    {
        args.ThrowIfNull(nameof(args));

        // Progress without a changeset is dropped without sending; BuildPluginUpdate relies on
        // this check when it reads ChangesetId.Value.
        if (args.ChangesetId == null)
        {
            return;
        }

        PluginProgressHubPayload payload = BuildPluginUpdate(args);
        // The project id and the payload are sent as two separate hub arguments.
        await this.InvokeAsync(HubMethodNames.SendPluginProgressUpdatesEventName, args.ProjectId, payload, cancellationToken);
    }

    /// <inheritdoc />
    public async Task SubscribeProjectCreatedAsync(Action<DomainProject> callback, CancellationToken cancellationToken)
    {
        bool firstSubscriber;
        lock (this.sync)
        {
            // Only the move from zero to one subscriber triggers the hub call; the count is read
            // and the callback added in one locked step, so two concurrent first subscribers
            // cannot both see zero.
            firstSubscriber = this.projectCreatedCallbacks.Count == 0;
            this.projectCreatedCallbacks.Add(callback);
        }

        if (firstSubscriber)
        {
            await this.InvokeAsync(HubMethodNames.SubscribeToProjectCreationUpdatesEventName, cancellationToken);
        }
    }

    /// <inheritdoc />
    public async Task UnsubscribeProjectCreatedAsync()
    {
        bool hadSubscribers;
        lock (this.sync)
        {
            hadSubscribers = this.projectCreatedCallbacks.Count > 0;
            // Clears every ProjectCreated callback at once; no method removes a single one.
            this.projectCreatedCallbacks.Clear();
        }

        if (hadSubscribers)
        {
            await this.InvokeAsync(HubMethodNames.UnsubscribeFromProjectCreationUpdatesEventName, CancellationToken.None);
        }
    }

    /// <inheritdoc />
    public async Task SubscribeProjectDeletedAsync(Action<DomainProject> callback, CancellationToken cancellationToken)
    {
        bool firstSubscriber;
        lock (this.sync)
        {
            firstSubscriber = this.projectDeletedCallbacks.Count == 0;
            this.projectDeletedCallbacks.Add(callback);
        }

        if (firstSubscriber)
        {
            await this.InvokeAsync(HubMethodNames.SubscribeToProjectDeletionUpdatesEventName, cancellationToken);
        }
    }

    /// <inheritdoc />
    public async Task UnsubscribeProjectDeletedAsync()
    {
        bool hadSubscribers;
        lock (this.sync)
        {
            hadSubscribers = this.projectDeletedCallbacks.Count > 0;
            this.projectDeletedCallbacks.Clear();
        }

        if (hadSubscribers)
        {
            await this.InvokeAsync(HubMethodNames.UnsubscribeFromProjectDeletionUpdatesEventName, CancellationToken.None);
        }
    }

    /// <summary>
    /// Event names here are literals matched against what the server sends; each generic argument
    /// list fixes how that event's payload is deserialized.
    /// </summary>
    private void ConfigureEventBindings()
    {
        // Board, comment and deleted-object updates all arrive through this one event and are
        // split by type in DispatchObjectOfType.
        this.hubConnection.On<long, IAlmetiaObject>(
            "ObjectsOfTypeUpdates",
            (projectId, almetiaObject) => this.DispatchObjectOfType(projectId, almetiaObject));

        this.hubConnection.On<long, ChangesetMetadata>(
            "ChangesetCreated",
            (projectId, changeset) =>
            {
                // A null changeset, or one without an id, is dropped silently.
                if (changeset?.ChangesetId is not { } changesetId)
                {
                    return;
                }

                // Changeset callbacks get a project carrying only ProjectId, not the cached
                // project from projectById.
                DomainProject project = new Models.Domain.DomainProject { ProjectId = projectId };
                this.DispatchProjectLevel(project, changesetId, this.changesetCallbacks);
            });

        this.hubConnection.On<Project>(
            "ProjectCreated",
            (json) =>
            {
                // Two conversions run: the wire Project to the Almetia model, then to the domain
                // project; a null result skips dispatch without logging.
                Models.Domain.DomainProject? domain = ProjectConverter.ToDomain(global::Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(json));
                if (domain != null)
                {
                    this.DispatchGlobal(domain, this.projectCreatedCallbacks);
                }
            });

        this.hubConnection.On<long>(
            "ProjectDeleted",
            (projectId) =>
            {
                // ProjectDeleted carries only the id, so callbacks receive a project with just
                // ProjectId set.
                this.DispatchGlobal(new Models.Domain.DomainProject { ProjectId = projectId }, this.projectDeletedCallbacks);
            });

        this.hubConnection.On<long>(
            "UserPermissionChanged",
            (projectId) =>
            {
                // These two events bypass the callback lists and go straight to onProjectChanged;
                // UserPermissionChanged is requested by SubscribeToUserPermissionChangedAsync,
                // while ProjectReset is handled whenever the server sends it.
                this.onProjectChanged?.Invoke(
                    new ProjectsChange(
                        ProjectsChangeType.AccessChanged,
                        new Models.Domain.DomainProject { ProjectId = projectId }));
            });

        this.hubConnection.On<long>(
            "ProjectReset",
            (projectId) =>
            {
                this.onProjectChanged?.Invoke(
                    new ProjectsChange(
                        ProjectsChangeType.FullRefresh,
                        new Models.Domain.DomainProject { ProjectId = projectId }));
            });
    }

    /// <summary>
    /// Maps one object-of-type update to the comment, board or deleted-object lists; a null object
    /// returns at once, and types other than these three are ignored without logging.
    /// </summary>
    private void DispatchObjectOfType(long projectId, IAlmetiaObject? almetiaObject)
    {
        if (almetiaObject == null)
        {
            return;
        }

        DomainProject project;
        lock (this.sync)
        {
            // Uses the cached project when one was registered for this id, otherwise a new project
            // with only ProjectId set.
            project = this.projectById.TryGetValue(projectId, out DomainProject? cached)
                ? cached
                : new Models.Domain.DomainProject { ProjectId = projectId };
        }

        // The object's type number is cast to the enum, and the switch has no default branch.
        switch ((AlmetiaObjectType)almetiaObject.AlmetiaObjectType)
        {
            case AlmetiaObjectType.Comment:
                // All three steps must succeed: the object must be the Comment wire type, convert
                // to an AlmetiaComment, and then to a DomainComment; a failure at any step ends in
                // the warning below.
                if (almetiaObject is Comment commentJson
                    && PluginAlmetiaObjectConverter.ConvertFromJson(commentJson) is global::Almetia.Core.Model.AlmetiaComment comment
                    && CommentConverter.ToDomain(comment) is Models.Domain.DomainComment domainComment)
                {
                    this.DispatchProjectLevel(project, domainComment, this.commentCallbacks);
                }
                else
                {
                    // The AlmetiaObjectId is logged for comments that fail any of the three
                    // conversion steps.
                    this.logger.LogWarning("Failed to convert {Object} to DomainComment for comment-update dispatch.", almetiaObject.AlmetiaObjectId);
                }

                break;

            case AlmetiaObjectType.Board:
                {
                    // Board updates accept any wire object whose conversion succeeds, unlike the
                    // comment branch, which first requires the Comment wire type.
                    global::Almetia.Core.Model.IAlmetiaObject? converted = PluginAlmetiaObjectConverter.ConvertFromJson(almetiaObject);
                    if (converted != null
                        && ObjectConverter.ToDomain(converted) is Models.Domain.DomainObject domainObject)
                    {
                        this.DispatchProjectLevel(project, domainObject, this.boardCallbacks);
                    }
                    else
                    {
                        this.logger.LogWarning("Failed to convert {Object} to DomainObject for board-update dispatch.", almetiaObject.AlmetiaObjectId);
                    }

                    break;
                }

            case AlmetiaObjectType.DeletedObject:
                if (PluginAlmetiaObjectConverter.ConvertFromJson(almetiaObject) is AlmetiaDeletedObject deletedObject)
                {
                    // A missing DeletedAlmetiaObjectType becomes the enum's default value rather
                    // than skipping dispatch.
                    var domainDeleted = new Models.Domain.DomainDeletedObject(
                        deletedObject.ObjectId,
                        deletedObject.DeletedAlmetiaObjectType.GetValueOrDefault());
                    this.DispatchProjectLevel(project, domainDeleted, this.deletedCallbacks);
                }
                else
                {
                    this.logger.LogWarning("Failed to convert {Object} to DomainDeletedObject for object-deleted dispatch.", almetiaObject.AlmetiaObjectId);
                }

                break;
        }
    }

    /// <summary>
    /// Copies the project's list under the lock and invokes the copy outside it, so callbacks can
    /// subscribe or unsubscribe without blocking on the lock or changing the list being enumerated.
    /// A project with no entry gets no calls.
    /// </summary>
    private void DispatchProjectLevel<T>(DomainProject project, T data, Dictionary<long, List<Action<DomainProject, T>>> callbacks)
    {
        List<Action<DomainProject, T>> snapshot;
        lock (this.sync)
        {
            if (!callbacks.TryGetValue(project.ProjectId, out List<Action<DomainProject, T>>? current))
            {
                return;
            }

            snapshot = new List<Action<DomainProject, T>>(current);
        }

        foreach (Action<DomainProject, T> callback in snapshot)
        {
            // Each callback is isolated, so one that throws does not stop the rest.
            this.InvokeCallbackSafe(() => callback(project, data));
        }
    }

    /// <summary>
    /// Uses the same snapshot approach for the global lists; an empty list means no calls.
    /// </summary>
    private void DispatchGlobal<T>(T data, List<Action<T>> callbacks)
    {
        List<Action<T>> snapshot;
        lock (this.sync)
        {
            snapshot = new List<Action<T>>(callbacks);
        }

        foreach (Action<T> callback in snapshot)
        {
            this.InvokeCallbackSafe(() => callback(data));
        }
    }

    /// <summary>
    /// Also records the project in projectById, even when the callback is a duplicate. Returns
    /// whether the list was empty before this call: the first callback for project 42 returns true,
    /// a second, different one returns false, and re-adding the first also returns false and leaves
    /// the list at two.
    /// </summary>
    private bool RegisterProjectCallback<T>(DomainProject project, T callback, Dictionary<long, List<T>> store)
    {
        lock (this.sync)
        {
            this.projectById[project.ProjectId] = project;

            if (!store.TryGetValue(project.ProjectId, out List<T>? list))
            {
                list = new List<T>();
                store[project.ProjectId] = list;
            }

            bool firstSubscriber = list.Count == 0;
            if (!list.Contains(callback))
            {
                list.Add(callback);
            }

            return firstSubscriber;
        }
    }

    /// <summary>
    /// Removes the project's whole list; returns false for a missing or empty entry, so the caller
    /// skips the hub call.
    /// </summary>
    private bool RemoveProjectCallbacks<T>(long projectId, Dictionary<long, List<T>> store)
    {
        lock (this.sync)
        {
            if (!store.TryGetValue(projectId, out List<T>? list) || list.Count == 0)
            {
                return false;
            }

            store.Remove(projectId);
            return true;
        }
    }

    /// <summary>
    /// Exceptions from a callback are logged as warnings and swallowed, so one subscriber cannot
    /// break hub event handling.
    /// </summary>
    private void InvokeCallbackSafe(Action invoke)
    {
        try
        {
            invoke();
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "A Zalsavex 1.0 notification callback threw an exception.");
        }
    }

    /// <summary>
    /// Snapshots which lists are non-empty under the lock, then awaits hub calls outside it, since
    /// await is not allowed inside a lock statement. Calls run one at a time in a fixed order, and
    /// an exception from any call except the permission subscription stops the remaining ones and
    /// propagates to the caller.
    /// </summary>
    private async Task ResubscribeAsync(CancellationToken cancellationToken)
    {
        List<long> boardProjectIds;
        List<long> commentProjectIds;
        List<long> deletedProjectIds;
        List<long> changesetProjectIds;
        bool hasProjectCreated, hasProjectDeleted;

        lock (this.sync)
        {
            // Only projects whose list still has callbacks are replayed; the global lists are
            // tracked by the two flags instead.
            boardProjectIds = this.boardCallbacks.Where(p => p.Value.Count > 0).Select(p => p.Key).ToList();
            commentProjectIds = this.commentCallbacks.Where(p => p.Value.Count > 0).Select(p => p.Key).ToList();
            deletedProjectIds = this.deletedCallbacks.Where(p => p.Value.Count > 0).Select(p => p.Key).ToList();
            changesetProjectIds = this.changesetCallbacks.Where(p => p.Value.Count > 0).Select(p => p.Key).ToList();
            hasProjectCreated = this.projectCreatedCallbacks.Count > 0;
            hasProjectDeleted = this.projectDeletedCallbacks.Count > 0;
        }

        foreach (long projectId in boardProjectIds)
        {
            await this.InvokeAsync(HubMethodNames.SubscribeToObjectsOfTypeModifiedEventName, projectId, AlmetiaObjectType.Board, cancellationToken);
        }

        foreach (long projectId in commentProjectIds)
        {
            await this.InvokeAsync(HubMethodNames.SubscribeToObjectsOfTypeModifiedEventName, projectId, AlmetiaObjectType.Comment, cancellationToken);
        }

        foreach (long projectId in deletedProjectIds)
        {
            await this.InvokeAsync(HubMethodNames.SubscribeToObjectsOfTypeModifiedEventName, projectId, AlmetiaObjectType.DeletedObject, cancellationToken);
        }

        foreach (long projectId in changesetProjectIds)
        {
            await this.InvokeAsync(HubMethodNames.SubscribeToChangesetUpdatesEventName, projectId, cancellationToken);
        }

        if (hasProjectCreated)
        {
            await this.InvokeAsync(HubMethodNames.SubscribeToProjectCreationUpdatesEventName, cancellationToken);
        }

        if (hasProjectDeleted)
        {
            await this.InvokeAsync(HubMethodNames.SubscribeToProjectDeletionUpdatesEventName, cancellationToken);
        }

        // Permission-change subscription is always requested on start and after a reconnect,
        // whether or not anyone registered for it.
        await this.SubscribeToUserPermissionChangedAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Failure here is logged and swallowed, so a server without this hub method does not fail the
    /// rest of the replay.
    /// </summary>
    private async Task SubscribeToUserPermissionChangedAsync(CancellationToken cancellationToken)
    {
        try
        {
            await this.InvokeAsync(HubMethodNames.SubscribeToUserPermissionChangedEventName, cancellationToken);
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "Failed to subscribe to {Event}; server may not support it yet.", HubMethodNames.SubscribeToUserPermissionChangedEventName);
        }
    }

    /// <summary>
    /// Repeated identical states are filtered out; StateChanged runs synchronously on the calling
    /// thread, which may be a hub connection thread.
    /// </summary>
    private void SetState(NotificationsClientState newState)
    {
        if (this.currentState == newState)
        {
            return;
        }

        this.currentState = newState;
        this.StateChanged?.Invoke(newState);
    }

    private void ThrowIfDisposed()
    {
        if (this.disposed)
        {
            throw new ObjectDisposedException(nameof(ZalsavexV1NotificationsClient));
        }
    }

    /// <summary>
    /// Detects an unauthorized failure by text: some exception in the InnerException chain must
    /// contain both "401" and "Unauthorized", in any case, in one message. For example, "Response
    /// status code does not indicate success: 401 (Unauthorized)." matches, while a message with
    /// only "401" or only "unauthorized" does not.
    /// </summary>
    private static bool IsUnauthorizedError(Exception exception)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (!string.IsNullOrEmpty(current.Message)
                && current.Message.IndexOf("401", StringComparison.Ordinal) >= 0
                && current.Message.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    private async Task InvokeAsync(string method, CancellationToken cancellationToken)
    {
        // Hub calls made while not connected are skipped silently, without throwing. The local
        // callback lists still change. Subscriptions recorded while disconnected reach the hub
        // only when ResubscribeAsync replays them on start or after a reconnect.
        if (this.disposed || this.hubConnection.State != HubConnectionState.Connected)
        {
            return;
        }

        // The token cancels only the wait for the hub's reply to this call.
        await this.hubConnection.InvokeAsync(method, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same connected check as the overload above, with arg1 passed as a single hub
    /// argument.
    /// </summary>
    private async Task InvokeAsync(string method, object arg1, CancellationToken cancellationToken)
    {
        if (this.disposed || this.hubConnection.State != HubConnectionState.Connected)
        {
            return;
        }

        await this.hubConnection.InvokeAsync(method, arg1, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Used for per-project subscriptions (project id plus object type) and for progress updates
    /// (project id plus payload).
    /// </summary>
    private async Task InvokeAsync(string method, object arg1, object arg2, CancellationToken cancellationToken)
    {
        if (this.disposed || this.hubConnection.State != HubConnectionState.Connected)
        {
            return;
        }

        await this.hubConnection.InvokeAsync(method, arg1, arg2, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Picks the state from the close reason: an unauthorized error gives ConnectionClosedError and
    /// a stop request, a null error gives ConnectionClosed, and any other error gives
    /// ConnectionClosedError.
    /// </summary>
    private Task OnClosed(Exception? error)
    {
        if (error != null && IsUnauthorizedError(error))
        {
            this.logger.LogWarning(error, "Zalsavex 1.0 connection closed unauthorized; stopping notification client.");
            this.SetState(NotificationsClientState.ConnectionClosedError);
            this.hubConnection.StopAsync(CancellationToken.None);
        }
        else if (error == null)
        {
            this.logger.LogInformation("Zalsavex 1.0 connection closed.");
            this.SetState(NotificationsClientState.ConnectionClosed);
        }
        else
        {
            this.logger.LogWarning(error, "Zalsavex 1.0 connection closed with error.");
            this.SetState(NotificationsClientState.ConnectionClosedError);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Raised when the connection drops and automatic reconnect begins; error is the cause of the
    /// loss and may be null.
    /// </summary>
    private Task OnReconnecting(Exception? error)
    {
        this.logger.LogWarning(error, "Zalsavex 1.0 connection reconnecting.");
        this.SetState(NotificationsClientState.Reconnecting);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets Connected, then replays subscriptions on a background task so the handler returns at
    /// once; replay errors are only logged, so lists not replayed stay off the hub until the next
    /// reconnect or start.
    /// </summary>
    private Task OnReconnected(string? connectionId)
    {
        this.logger.LogInformation("Zalsavex 1.0 connection reconnected.");
        this.SetState(NotificationsClientState.Connected);
        _ = Task.Run(async () =>
        {
            try
            {
                await this.ResubscribeAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to resubscribe Zalsavex 1.0 events after reconnection.");
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called only after the ChangesetId null check in SendPluginProgressUpdatesAsync.
    /// TopLevelObjectType is 14 for ConversionType.Sheets and 11 for every other conversion type,
    /// and State carries the conversion type's enum name.
    /// </summary>
    private static PluginProgressHubPayload BuildPluginUpdate(PluginProgressUpdatesEventArgs args)
    {
        return new PluginProgressHubPayload
        {
            ChangesetId = args.ChangesetId!.Value,
            TotalObjectCount = args.TotalObjects,
            CompletedObjectCount = args.CompletedObjects,
            TopLevelObjectId = args.AssetId,
            TopLevelObjectType = args.ConversionType == ConversionType.Sheets ? 14 : 11,
            State = args.ConversionType.ToString(),
        };
    }

    /// <summary>
    /// The retry delay in seconds is 2^(PreviousRetryCount+1), capped at 60: retries 0, 1 and 2
    /// wait 2, 4 and 8 seconds, and retry 5 would be 64 and becomes 60. It never returns null, so
    /// automatic reconnect keeps trying indefinitely.
    /// </summary>
    private sealed class ExponentialBackoffRetryPolicy : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            return TimeSpan.FromSeconds(Math.Min(Math.Pow(2, retryContext.PreviousRetryCount + 1), 60));
        }
    }

    /// <summary>
    /// Property names and types form the payload the hub receives, serialized with the options
    /// applied in the constructor.
    /// </summary>
    private sealed class PluginProgressHubPayload
    {
        public Guid ChangesetId { get; set; }

        public int TotalObjectCount { get; set; }

        public int CompletedObjectCount { get; set; }

        public Guid TopLevelObjectId { get; set; }

        public int TopLevelObjectType { get; set; }

        public string State { get; set; } = string.Empty;
    }

    /// <summary>
    /// Hub method names sent to the server; every subscribe name except
    /// SubscribeToUserPermissionChanged has an unsubscribe counterpart used by this client.
    /// </summary>
    private static class HubMethodNames
    {
        public const string SubscribeToObjectsOfTypeModifiedEventName = "SubscribeToObjectsOfTypeModified";
        public const string UnsubscribeFromObjectsOfTypeModifiedEventName = "UnsubscribeFromObjectsOfTypeModified";
        public const string SubscribeToChangesetUpdatesEventName = "SubscribeToChangesetUpdates";
        public const string UnsubscribeFromChangesetUpdatesEventName = "UnsubscribeFromChangesetUpdates";
        public const string SubscribeToProjectCreationUpdatesEventName = "SubscribeToProjectCreationUpdates";
        public const string UnsubscribeFromProjectCreationUpdatesEventName = "UnsubscribeFromProjectCreationUpdates";
        public const string SubscribeToProjectDeletionUpdatesEventName = "SubscribeToProjectDeletionUpdates";
        public const string UnsubscribeFromProjectDeletionUpdatesEventName = "UnsubscribeFromProjectDeletionUpdates";
        public const string SubscribeToUserPermissionChangedEventName = "SubscribeToUserPermissionChanged";
        public const string SendPluginProgressUpdatesEventName = "SendPluginProgressUpdates";
    }
}
