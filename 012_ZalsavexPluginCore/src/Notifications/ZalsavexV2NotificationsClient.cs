using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Events.V1;

namespace Zalsavex.Plugin.Core.Notifications;

/// <summary>
/// Notification client that connects to the event-gateway's WebSocket
/// channels and receives <see cref="NotificationEnvelope"/> payloads.
/// </summary>
/// <remarks>
/// <para>
/// The following channels are routed:
/// </para>
/// <list type="bullet">
///     <item>
///         <description>
///         <c>/ws/user/{userId}/projects/{orgId}</c> reports projects being
///         added, removed or renamed through the project-change callback when
///         <see cref="DispatchUserProjects"/> handles content notifications.
///         </description>
///     </item>
///     <item>
///         <description>
///         <c>/ws/user/{userId}/models/{projectId}</c> reports models being
///         added, removed or having their components changed through the
///         model-change callback when <see cref="DispatchUserModels"/>
///         handles content notifications.
///         </description>
///     </item>
/// </list>
/// <para>
/// Project membership and access notifications arrive through
/// <c>/ws/projectMembers/{projectId}</c>, and
/// <see cref="DispatchAccessControl"/> reports the access changes through the
/// project-change callback.
/// </para>
/// <para>
/// The remaining domain-object operations (board updates, comments,
/// deleted objects, changesets, created and deleted projects) are not
/// wired; the related <c>Subscribe*</c> / <c>Unsubscribe*</c> methods
/// return immediately.
/// </para>
/// </remarks>
public sealed class ZalsavexV2NotificationsClient : INotificationsClient
{
    /// <summary>
    /// Wait between connection attempts on one channel, applied after graceful closes, dropped
    /// connections and missing tokens alike; a 401 or other 4xx rejection ends the loop instead.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Messages larger than this buffer are still accepted; ReceiveLoopAsync joins the fragments in
    /// a MemoryStream.
    /// </summary>
    private const int ReceiveBufferSize = 16 * 1024; // 16 KB receive buffer
    /// <summary>
    /// Upper bound on waiting for one channel task to finish after cancellation. DisposeAsync stops
    /// all channels in parallel, so this also bounds its total wait.
    /// </summary>
    private static readonly TimeSpan ChannelStopTimeout = TimeSpan.FromSeconds(10);

    private readonly string baseUrl;
    private readonly IUserCredentialsProvider credentialsProvider;
    private readonly IAuthFlow authFlow;
    private readonly ILogger logger;
    private readonly Action<ProjectsChange>? onProjectChanged;
    private readonly Action<ModelsChange>? onModelsChanged;
    private readonly Dictionary<string, ChannelHandle> channels = new Dictionary<string, ChannelHandle>();
    /// <summary>
    /// Guards the channels map and each handle's State, so the aggregate state is computed from a
    /// consistent snapshot.
    /// </summary>
    private readonly object channelsLock = new object();
    /// <summary>
    /// Guards only currentState. StateChanged is raised after this lock is released.
    /// </summary>
    private readonly object stateLock = new object();
    private NotificationsClientState currentState;
    private CancellationTokenSource? disposeCts;
    private bool disposed;

    /// <summary>
    /// Creates a notification client for the event gateway.
    /// </summary>
    /// <param name="baseUrl">The event-gateway base URL (HTTP or HTTPS).</param>
    /// <param name="credentialsProvider">
    /// Provides the current access token used to authenticate WebSocket connections.
    /// </param>
    /// <param name="authFlow">
    /// Triggers a token refresh when the current token is close to expiring.
    /// </param>
    /// <param name="onProjectChanged">
    /// Callback raised when a project added, removed, renamed or access changed
    /// notification arrives.
    /// </param>
    /// <param name="onModelsChanged">
    /// Callback raised when a model added, removed or components changed
    /// notification arrives in a project.
    /// </param>
    /// <param name="logger">Optional logger.</param>
    public ZalsavexV2NotificationsClient(
        string baseUrl,
        IUserCredentialsProvider credentialsProvider,
        IAuthFlow authFlow,
        Action<ProjectsChange>? onProjectChanged = null,
        Action<ModelsChange>? onModelsChanged = null,
        ILogger? logger = null)
    {
        this.baseUrl = baseUrl.ThrowIfNullOrWhiteSpace(nameof(baseUrl));
        this.credentialsProvider = credentialsProvider.ThrowIfNull(nameof(credentialsProvider));
        this.authFlow = authFlow.ThrowIfNull(nameof(authFlow));
        this.logger = logger ?? NullLogger.Instance;
        this.onProjectChanged = onProjectChanged;
        this.onModelsChanged = onModelsChanged;
    }

    /// <inheritdoc />
    public NotificationsClientState State => currentState;

    /// <inheritdoc />
    public event Action<NotificationsClientState>? StateChanged;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // A repeated start replaces the source. Channels started earlier stay linked to the old
        // token, so they stop only through their own handles.
        disposeCts?.Dispose();
        disposeCts = new CancellationTokenSource();

        logger.LogInformation(
            "Zalsavex 2.0 notification client started; awaiting channel connection.");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task DisposeAsync()
    {
        if (disposed)
        {
            return;
        }

        // Set first so that Subscribe* calls made while disposal is running throw instead of
        // adding channels that would never be stopped.
        disposed = true;
        // Reported before the channels stop. After channels.Clear() the aggregate is also
        // Disconnected, so later recomputes from finishing loops raise no further event.
        SetState(NotificationsClientState.Disconnected);

        // Cancels every channel started after StartAsync through its linked token, before each
        // handle is also cancelled individually.
        disposeCts?.Cancel();

        List<ChannelHandle> handles;
        lock (channelsLock)
        {
            // The handles are copied and the map cleared under the lock. The stop waits then run
            // outside it, because each loop's continuation needs the same lock.
            handles = new List<ChannelHandle>(channels.Values);
            channels.Clear();
        }

        // Stop the channels concurrently so a single slow socket cannot stretch
        // DisposeAsync indefinitely; per-channel timeouts are bounded inside.
        await Task.WhenAll(handles.Select(h => StopChannelAsync(h)))
            .ConfigureAwait(false);

        disposeCts?.Dispose();
        disposeCts = null;

        logger.LogInformation("Zalsavex 2.0 notification client disposed.");
    }

    /// <inheritdoc />
    public Task SubscribeProjectBoardUpdatesAsync(
        DomainProject project,
        Action<DomainProject, DomainObject> callback,
        CancellationToken cancellationToken)
    {
        project.ThrowIfNull(nameof(project));
        callback.ThrowIfNull(nameof(callback));

        logger.LogDebug(
            "SubscribeProjectBoardUpdatesAsync is not implemented for Zalsavex 2.0.");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task UnsubscribeProjectBoardUpdatesAsync(DomainProject project)
        => Task.CompletedTask;

    /// <inheritdoc />
    public Task SubscribeProjectCommentUpdatesAsync(
        DomainProject project,
        Action<DomainProject, DomainComment> callback,
        CancellationToken cancellationToken)
    {
        project.ThrowIfNull(nameof(project));
        callback.ThrowIfNull(nameof(callback));

        logger.LogDebug(
            "SubscribeProjectCommentUpdatesAsync is not implemented for Zalsavex 2.0.");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task UnsubscribeProjectCommentUpdatesAsync(DomainProject project)
        => Task.CompletedTask;

    /// <inheritdoc />
    public Task SubscribeProjectObjectDeletedAsync(
        DomainProject project,
        Action<DomainProject, DomainDeletedObject> callback,
        CancellationToken cancellationToken)
    {
        project.ThrowIfNull(nameof(project));
        callback.ThrowIfNull(nameof(callback));

        logger.LogDebug(
            "SubscribeProjectObjectDeletedAsync is not implemented for Zalsavex 2.0.");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task UnsubscribeProjectObjectDeletedAsync(DomainProject project)
        => Task.CompletedTask;

    /// <inheritdoc />
    public Task SubscribeProjectChangesetsAsync(
        DomainProject project,
        Action<DomainProject, Guid> callback,
        CancellationToken cancellationToken)
    {
        project.ThrowIfNull(nameof(project));
        callback.ThrowIfNull(nameof(callback));

        logger.LogDebug(
            "SubscribeProjectChangesetsAsync is not implemented for Zalsavex 2.0.");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task UnsubscribeProjectChangesetsAsync(DomainProject project)
        => Task.CompletedTask;

    /// <inheritdoc />
    public Task SubscribeProjectCreatedAsync(
        Action<DomainProject> callback,
        CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <inheritdoc />
    public Task UnsubscribeProjectCreatedAsync()
        => Task.CompletedTask;

    /// <inheritdoc />
    public Task SubscribeProjectDeletedAsync(
        Action<DomainProject> callback,
        CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <inheritdoc />
    public Task UnsubscribeProjectDeletedAsync()
        => Task.CompletedTask;

    /// <inheritdoc />
    public async Task CheckHealthAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A separate short-lived client with a 10-second timeout. A timeout shows up as an
            // exception and is handled as a failed check, not as a caller cancellation.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var response = await http.GetAsync(
                $"{baseUrl}/health",
                cancellationToken).ConfigureAwait(false);

            // A 401 is treated as final and mirrors the channel loop, which also stops on 401.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                logger.LogError(
                    "Notification server health check returned 401 Unauthorized. Disconnecting.");
                SetState(NotificationsClientState.Disconnected);
                return;
            }

            // Any other non-success status is treated as transient.
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning(
                    "Notification server health check returned {StatusCode}.",
                    (int)response.StatusCode);
                SetState(NotificationsClientState.Reconnecting);
                return;
            }

            // A healthy response leaves the state unchanged; only the channels move the state to
            // Connected.
            logger.LogInformation(
                "Notification server health check OK ({StatusCode}).",
                (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Caller cancelled; nothing to do.
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Notification server health check failed.");
            SetState(NotificationsClientState.Reconnecting);
        }
    }

    /// <inheritdoc />
    public Task SubscribeUserProjectsAsync(
        Guid userId,
        Guid orgId,
        CancellationToken cancellationToken)
    {
        // The key carries both ids, e.g. "user-projects:{userId}/{orgId}". Unsubscribe must build
        // exactly the same string to find the handle.
        var channelKey = $"user-projects:{userId}/{orgId}";
        var path = $"/ws/user/{userId}/projects/{orgId}";
        return SubscribeChannelAsync(channelKey, path, channelKey, cancellationToken);
    }

    /// <inheritdoc />
    public Task UnsubscribeUserProjectsAsync(Guid userId, Guid orgId)
    {
        var channelKey = $"user-projects:{userId}/{orgId}";
        return UnsubscribeChannelAsync(channelKey, channelKey);
    }

    /// <inheritdoc />
    public Task SubscribeUserModelsAsync(
        Guid userId,
        Guid projectId,
        CancellationToken cancellationToken)
    {
        var channelKey = $"user-models:{userId}/{projectId}";
        var path = $"/ws/user/{userId}/models/{projectId}";
        return SubscribeChannelAsync(channelKey, path, channelKey, cancellationToken);
    }

    /// <inheritdoc />
    public Task UnsubscribeUserModelsAsync(Guid userId, Guid projectId)
    {
        var channelKey = $"user-models:{userId}/{projectId}";
        return UnsubscribeChannelAsync(channelKey, channelKey);
    }

    /// <inheritdoc />
    public Task SubscribeProjectMembersAsync(
        Guid projectId,
        CancellationToken cancellationToken)
    {
        var channelKey = $"project-members:{projectId}";
        var path = $"/ws/projectMembers/{projectId}";
        return SubscribeChannelAsync(channelKey, path, channelKey, cancellationToken);
    }

    /// <inheritdoc />
    public Task UnsubscribeProjectMembersAsync(Guid projectId)
    {
        var channelKey = $"project-members:{projectId}";
        return UnsubscribeChannelAsync(channelKey, channelKey);
    }

    /// <summary>
    /// Starts a background loop for the named WebSocket channel. The caller is
    /// responsible for registering the handle in <see cref="channels"/>.
    /// </summary>
    private ChannelHandle StartChannel(
        string channelKey,
        string channelPath,
        CancellationToken cancellationToken)
    {
        // Stops on either the subscriber's token or disposal. If StartAsync was never called, only
        // the subscriber's token applies.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            disposeCts?.Token ?? CancellationToken.None);

        // If the token is already cancelled, Task.Run never runs the loop. The continuation still
        // runs and removes the entry.
        ChannelHandle? handle = null;
        var task = Task.Run(
                async () => await RunChannelAsync(channelKey, channelPath, cts.Token),
                cts.Token)
            .ContinueWith(
                _ =>
                {
                    lock (channelsLock)
                    {
                        if (channels.TryGetValue(channelKey, out var current) &&
                            ReferenceEquals(current, handle))
                        {
                            channels.Remove(channelKey);
                        }
                    }

                    // Dropping a finished channel can change the aggregate, e.g. from Reconnecting
                    // to Disconnected when it was the last one.
                    RecomputeAggregateState();
                },
                TaskScheduler.Default);

        handle = new ChannelHandle(cts, task);
        return handle;
    }

    private async Task StopChannelAsync(ChannelHandle handle)
    {
        // Cancel comes before the wait. Without it the reconnect loop would never finish and every
        // stop would run into the timeout.
        handle.Cancel();
        try
        {
            // Bound the wait so a handler or socket that does not honour the
            // cancellation token cannot hang the caller (notably DisposeAsync).
            if (await Task.WhenAny(handle.Task, Task.Delay(ChannelStopTimeout))
                    .ConfigureAwait(false) != handle.Task)
            {
                logger.LogWarning(
                    "Notification channel task did not stop within {Timeout}.",
                    ChannelStopTimeout);
                // On timeout the task is not awaited further. The finally block still releases the
                // handle.
                return;
            }

            // Awaited again only to observe its outcome. An exception from the loop surfaces here
            // and is logged.
            await handle.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Graceful cancellation is the expected path.
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Notification channel task faulted while stopping.");
        }
        finally
        {
            handle.Dispose();
        }
    }

    /// <summary>
    /// Connect/reconnect loop for one WebSocket channel. Cancellation completes
    /// the task. Call this from a background task.
    /// </summary>
    private async Task RunChannelAsync(
        string channelKey,
        string channelPath,
        CancellationToken ct)
    {
        // The loop ends only through cancellation, a 401, or a 4xx rejection. Every other outcome
        // waits ReconnectDelay and tries again.
        while (true)
        {
            try
            {
                await ConnectAndReceiveAsync(channelKey, channelPath, ct);
                // Server closed gracefully; reconnect after a short delay.
                if (!ct.IsCancellationRequested)
                {
                    // A graceful close counts the same as a drop: the channel stays Reconnecting
                    // until the next connect succeeds.
                    SetChannelState(channelKey, NotificationsClientState.Reconnecting);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (IsUnauthorizedError(ex))
            {
                logger.LogError(
                    ex,
                    "Notification channel {Path} unauthorized (401). Disconnecting.",
                    channelPath);
                SetChannelState(channelKey, NotificationsClientState.Disconnected);
                break;
            }
            catch (Exception ex) when (IsNonRecoverableWebSocketError(ex))
            {
                logger.LogError(
                    ex,
                    "Notification channel {Path} rejected by server. Disconnecting.",
                    channelPath);
                SetChannelState(channelKey, NotificationsClientState.Disconnected);
                break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(
                    ex,
                    "Notification channel {Path} disconnected, reconnecting in {Delay}.",
                    channelPath,
                    ReconnectDelay);
                SetChannelState(channelKey, NotificationsClientState.Reconnecting);
            }

            try
            {
                // The delay also honours ct, so a stop during the back-off ends the loop right
                // away.
                await Task.Delay(ReconnectDelay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Opens a single WebSocket connection, waits for close/fatal error,
    /// and returns when the connection is closed gracefully. The channel's
    /// <see cref="ChannelHandle"/> is only flipped to
    /// <see cref="NotificationsClientState.Connected"/> after the socket
    /// has been opened.
    /// </summary>
    private async Task ConnectAndReceiveAsync(
        string channelKey,
        string channelPath,
        CancellationToken ct)
    {
        var token = await GetAccessTokenAsync(ct);
        // A missing token returns normally instead of throwing. The outer loop then waits
        // ReconnectDelay and retries, so a signed-out user keeps being polled rather than
        // disconnected.
        if (string.IsNullOrEmpty(token))
        {
            logger.LogWarning(
                "Cannot connect to {Path}: no access token available.",
                channelPath);
            SetChannelState(channelKey, NotificationsClientState.Reconnecting);
            return;
        }

        var uri = BuildWebSocketUri(channelPath);

        using var ws = new ClientWebSocket();
        // The token is read once per connection attempt. A refreshed token is picked up only on
        // the next reconnect.
        ws.Options.SetRequestHeader("Authorization", $"Bearer {token}");

        logger.LogDebug("Connecting to notification channel {Uri}.", uri);
        await ws.ConnectAsync(uri, ct);

        // Set only after ConnectAsync succeeds. A failed handshake leaves the channel
        // Reconnecting, its initial state.
        SetChannelState(channelKey, NotificationsClientState.Connected);
        logger.LogInformation(
            "Connected to notification channel {Path}.",
            channelPath);

        // ── Receive loop ─────────────────────────────────────────────────

        await ReceiveLoopAsync(ws, ct);
    }

    private async Task ReceiveLoopAsync(
        ClientWebSocket ws,
        CancellationToken ct)
    {
        var buffer = new byte[ReceiveBufferSize];

        // The loop ends when the socket leaves the Open state or ct is cancelled. ReceiveAsync
        // throws on an abrupt drop, and RunChannelAsync handles that as a reconnect.
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // A new stream per message so fragments from different messages never mix.
            using var messageStream = new MemoryStream();
            WebSocketReceiveResult result;

            do
            {
                result = await ws.ReceiveAsync(
                    new ArraySegment<byte>(buffer),
                    ct);

                // The close handshake is answered and the method returns normally, which the
                // caller treats as a graceful close.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    logger.LogDebug("WebSocket close frame received.");
                    await ws.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        string.Empty,
                        ct);
                    return;
                }

                // Only result.Count bytes are valid; the rest of the buffer may hold data from an
                // earlier read.
                messageStream.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // Text frames are read in full and then dropped, so the stream stays in step.
            if (result.MessageType != WebSocketMessageType.Binary)
            {
                // Channel is Zalsavex.Events.V1.NotificationEnvelope frames over binary transport.
                continue;
            }

            // Rewound because the writes left the position at the end; parsing would otherwise see
            // no bytes.
            messageStream.Position = 0;
            try
            {
                var envelope = NotificationEnvelope.Parser
                    .ParseFrom(messageStream);
                DispatchEnvelope(envelope);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(
                    ex,
                    "Failed to parse NotificationEnvelope — skipping frame.");
            }
        }
    }

    /// <summary>
    /// Routes the parsed envelope to the matching payload handler. Frames that
    /// do not belong to a wired channel are ignored.
    /// </summary>
    private void DispatchEnvelope(NotificationEnvelope envelope)
    {
        // Payloads other than Content and AccessControl are logged at debug level and dropped, so
        // new server-side event kinds do not break the client.
        switch (envelope.PayloadCase)
        {
            case NotificationEnvelope.PayloadOneofCase.Content:
                DispatchContent(envelope.Content);
                break;

            case NotificationEnvelope.PayloadOneofCase.AccessControl:
                DispatchAccessControl(envelope.AccessControl);
                break;

            default:
                logger.LogDebug(
                    "Ignoring NotificationEnvelope payload {Payload}, event_id={EventId}.",
                    envelope.PayloadCase,
                    envelope.EventId);
                break;
        }
    }

    private void DispatchContent(ContentNotification content)
    {
        switch (content.ScopeCase)
        {
            case ContentNotification.ScopeOneofCase.UserProjects:
                DispatchUserProjects(content.UserProjects);
                break;

            case ContentNotification.ScopeOneofCase.UserModels:
                DispatchUserModels(content.UserModels);
                break;

            default:
                logger.LogDebug(
                    "Ignoring ContentNotification scope {Scope}.",
                    content.ScopeCase);
                break;
        }
    }

    private void DispatchAccessControl(
        AccessControlNotification accessControl)
    {
        if (accessControl.ScopeCase ==
            AccessControlNotification.ScopeOneofCase.Project)
        {
            DispatchProjectAccessControl(accessControl.Project);
            return;
        }

        logger.LogDebug(
            "Ignoring AccessControlNotification scope {Scope}.",
            accessControl.ScopeCase);
    }

    /// <summary>
    /// Handles project access-control events. A removed member or a changed
    /// role notifies <see cref="onProjectChanged"/>; other actions are only
    /// logged.
    /// </summary>
    private void DispatchProjectAccessControl(
        ProjectAccessControl project)
    {
        // Ids arrive as big-endian byte fields and are converted with the shared helper. All GUID
        // fields in this class go through the same conversion.
        var projectId = GuidSerializationHelper.FromBigEndianBytes(project.ProjectId);

        switch (project.ActionCase)
        {
            case ProjectAccessControl.ActionOneofCase.MemberRemoved:
                var removedSubject = GuidSerializationHelper.FromBigEndianBytes(
                    project.MemberRemoved.SubjectUserId);
                logger.LogInformation(
                    "Project access removed for user {UserId} on project {ProjectId}.",
                    removedSubject, projectId);
                // Raised for any subject user, not only the signed-in one. The receiver compares
                // the subject id itself.
                NotifyAccessChanged(projectId, removedSubject);
                break;

            case ProjectAccessControl.ActionOneofCase.RoleChanged:
                var roleChange = project.RoleChanged;
                var roleSubject = GuidSerializationHelper.FromBigEndianBytes(
                    roleChange.SubjectUserId);
                // The previous role is optional in the message, so it is logged only when present.
                if (roleChange.HasPreviousRole)
                {
                    logger.LogInformation(
                        "Project role changed for user {UserId} on project {ProjectId}. Previous role is {PreviousRole}. New role is {NewRole}.",
                        roleSubject,
                        projectId,
                        roleChange.PreviousRole,
                        roleChange.NewRole);
                }
                else
                {
                    logger.LogInformation(
                        "Project role changed for user {UserId} on project {ProjectId}. New role is {NewRole}.",
                        roleSubject,
                        projectId,
                        roleChange.NewRole);
                }

                NotifyAccessChanged(projectId, roleSubject);
                break;

            default:
                logger.LogDebug(
                    "Ignoring ProjectAccessControl action {Action} for project {ProjectId}.",
                    project.ActionCase,
                    projectId);
                break;
        }
    }

    /// <summary>
    /// Raises the access-change update for a project whose membership or role
    /// has changed for <paramref name="subjectUserId"/>.
    /// </summary>
    private void NotifyAccessChanged(
        Guid projectId,
        Guid subjectUserId)
    {
        // The project carries only its id. Organization and name are not known from an
        // access-control event.
        onProjectChanged?.Invoke(
            new ProjectsChange(
                    ProjectsChangeType.AccessChanged,
                    new DomainProject { ProjectGuid = projectId },
                    subjectUserId));
    }

    private void DispatchUserProjects(UserProjects userProjects)
    {
        switch (userProjects.ActionCase)
        {
            case UserProjects.ActionOneofCase.ProjectAdded:
                OnProjectAdded(userProjects);
                break;

            case UserProjects.ActionOneofCase.ProjectRemoved:
                OnProjectRemoved(userProjects);
                break;

            case UserProjects.ActionOneofCase.ProjectRenamed:
                var renamedProjectId = GuidSerializationHelper.FromBigEndianBytes(
                    userProjects.ProjectRenamed.ProjectId);
                var renamedOrgId = GuidSerializationHelper.FromBigEndianBytes(
                    userProjects.OrganizationId);

                logger.LogInformation(
                    "Project renamed: {ProjectId} in org {OrgId}.",
                    renamedProjectId,
                    renamedOrgId);

                // Only the id and organization are filled in. ProjectName is left at its default,
                // so a receiver needs another source for the new name.
                onProjectChanged?.Invoke(
                    new ProjectsChange(
                        ProjectsChangeType.Renamed,
                        new DomainProject
                        {
                            ProjectGuid = renamedProjectId,
                            OrganizationId = renamedOrgId
                        }));
                break;

            default:
                // Other actions are ignored.
                break;
        }
    }

    private void DispatchUserModels(UserModels userModels)
    {
        var projectId = GuidSerializationHelper.FromBigEndianBytes(
            userModels.ProjectId);

        // The check skips building the log arguments when debug logging is off, since this path
        // runs for every model event.
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug(
                "Model {Action} in project {ProjectId}.",
                userModels.ActionCase,
                projectId);
        }

        switch (userModels.ActionCase)
        {
            case UserModels.ActionOneofCase.ModelAdded:
                var addedModelId = GuidSerializationHelper.FromBigEndianBytes(
                    userModels.ModelAdded.ModelId);
                // Each model action becomes one ModelsChange holding the project id and the model
                // id.
                onModelsChanged?.Invoke(
                    new ModelsChange(
                        ModelsChangeType.Added,
                        projectId,
                        addedModelId));
                break;

            case UserModels.ActionOneofCase.ModelRemoved:
                var removedModelId = GuidSerializationHelper.FromBigEndianBytes(
                    userModels.ModelRemoved.ModelId);
                onModelsChanged?.Invoke(
                    new ModelsChange(
                        ModelsChangeType.Removed,
                        projectId,
                        removedModelId));
                break;

            case UserModels.ActionOneofCase.ModelComponentsChanged:
                var changedModelId = GuidSerializationHelper.FromBigEndianBytes(
                    userModels.ModelComponentsChanged.ModelId);
                onModelsChanged?.Invoke(
                    new ModelsChange(
                        ModelsChangeType.ComponentsChanged,
                        projectId,
                        changedModelId));
                break;

            default:
                break;
        }
    }

    private void OnProjectAdded(UserProjects userProjects)
    {
        var projectId = GuidSerializationHelper.FromBigEndianBytes(
            userProjects.ProjectAdded.ProjectId);
        var orgId = GuidSerializationHelper.FromBigEndianBytes(
            userProjects.OrganizationId);

        logger.LogInformation(
            "Project added: {ProjectId} in org {OrgId}.",
            projectId,
            orgId);

        onProjectChanged?.Invoke(
            new ProjectsChange(
                ProjectsChangeType.Added,
                new DomainProject
                {
                    ProjectGuid = projectId,
                    OrganizationId = orgId,
                    ProjectName = string.Empty
                }));
    }

    private void OnProjectRemoved(UserProjects userProjects)
    {
        var projectId = GuidSerializationHelper.FromBigEndianBytes(
            userProjects.ProjectRemoved.ProjectId);
        var orgId = GuidSerializationHelper.FromBigEndianBytes(
            userProjects.OrganizationId);

        logger.LogInformation(
            "Project removed: {ProjectId} in org {OrgId}.",
            projectId,
            orgId);

        onProjectChanged?.Invoke(
            new ProjectsChange(
                ProjectsChangeType.Removed,
                new DomainProject
                {
                    ProjectGuid = projectId,
                    OrganizationId = orgId,
                    ProjectName = string.Empty
                }));
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(ZalsavexV2NotificationsClient));
        }
    }

    private Task SubscribeChannelAsync(
        string channelKey,
        string channelPath,
        string channelName,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // The check and the insert happen under one lock, so two concurrent subscribes to the same
        // key start only one loop.
        if (TryStartChannel(channelKey, channelPath, cancellationToken))
        {
            logger.LogInformation(
                "Subscribed to notification channel {Channel}.",
                channelName);
            // The new handle starts in Reconnecting, so the first subscription moves the aggregate
            // from Disconnected to Reconnecting until the socket opens.
            RecomputeAggregateState();
        }
        else
        {
            logger.LogDebug(
                "Already subscribed to notification channel {Channel}.",
                channelName);
        }

        // Returns before the socket connects. Connection progress is reported only through
        // StateChanged.
        return Task.CompletedTask;
    }

    private async Task UnsubscribeChannelAsync(
        string channelKey,
        string channelName)
    {
        ChannelHandle? handle;
        lock (channelsLock)
        {
            // Removed under the same lock as the lookup, so two concurrent unsubscribes stop a
            // channel only once. The later Remove in the loop's continuation then finds nothing.
            if (!channels.TryGetValue(channelKey, out handle))
            {
                return;
            }

            channels.Remove(channelKey);
        }

        await StopChannelAsync(handle).ConfigureAwait(false);
        RecomputeAggregateState();
        logger.LogInformation(
            "Unsubscribed from notification channel {Channel}.",
            channelName);
    }

    private bool TryStartChannel(
        string channelKey,
        string channelPath,
        CancellationToken cancellationToken)
    {
        lock (channelsLock)
        {
            if (channels.ContainsKey(channelKey))
            {
                return false;
            }

            // StartChannel runs while the lock is held. It only schedules the loop, and the
            // continuation takes this lock again later, never inline.
            channels[channelKey] = StartChannel(channelKey, channelPath, cancellationToken);
            return true;
        }
    }

    /// <summary>
    /// Updates the aggregate client state and raises
    /// <see cref="StateChanged"/> only when it differs from the
    /// previously-reported state.
    /// </summary>
    private void SetState(NotificationsClientState newState)
    {
        lock (stateLock)
        {
            if (currentState == newState)
            {
                return;
            }

            currentState = newState;
        }

        // Raised outside the lock so a handler may read State or call back into the client without
        // a deadlock. Duplicate states raise no event.
        StateChanged?.Invoke(newState);
    }

    /// <summary>
    /// Updates the state for a single named WebSocket channel, then recomputes
    /// the aggregate state and raises the state event if it changed.
    /// </summary>
    private void SetChannelState(string channelKey, NotificationsClientState channelState)
    {
        lock (channelsLock)
        {
            // A key that is already gone is ignored. This happens when a loop reports after
            // unsubscribe or dispose has removed its handle.
            if (channels.TryGetValue(channelKey, out var handle))
            {
                handle.State = channelState;
            }
        }

        RecomputeAggregateState();
    }

    /// <summary>
    /// Recomputes <see cref="currentState"/> from the per-channel states and
    /// fires <see cref="StateChanged"/> if the aggregate state changed.
    /// </summary>
    private void RecomputeAggregateState()
    {
        NotificationsClientState aggregated;
        lock (channelsLock)
        {
            aggregated = AggregateChannelStateNoLock();
        }

        SetState(aggregated);
    }

    /// <summary>
    /// Returns the aggregate state based on the per-channel states.
    /// <see cref="NotificationsClientState.Connected"/> when any channel is
    /// connected, <see cref="NotificationsClientState.Reconnecting"/> when at
    /// least one channel is reconnecting (and none are connected), and
    /// <see cref="NotificationsClientState.Disconnected"/> when no channels
    /// are connected and none are reconnecting.
    /// </summary>
    private NotificationsClientState AggregateChannelStateNoLock()
    {
        var anyReconnecting = false;
        // Example: {Connected, Disconnected} gives Connected; {Reconnecting, Disconnected} gives
        // Reconnecting; an empty map gives Disconnected.
        foreach (var handle in channels.Values)
        {
            if (handle.State == NotificationsClientState.Connected)
            {
                return NotificationsClientState.Connected;
            }

            if (handle.State == NotificationsClientState.Reconnecting)
            {
                anyReconnecting = true;
            }
        }

        return anyReconnecting
            ? NotificationsClientState.Reconnecting
            : NotificationsClientState.Disconnected;
    }

    /// <summary>
    /// Distinguishes recoverable connectivity failures (network blips,
    /// gateway restarts) from non-recoverable protocol-level rejections
    /// (4xx HTTP status from the WebSocket upgrade handshake). The latter
    /// indicate the same URI/params/auth will fail on every retry.
    /// </summary>
    private static bool IsNonRecoverableWebSocketError(Exception ex)
    {
        // Matches the status text in the exception message, e.g. "status code '403'". Any 4xx
        // counts, so the channel stops instead of retrying.
        return ex is WebSocketException wsException &&
               wsException.Message.IndexOf(
                   "status code '4",
                   StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Detects an authentication failure anywhere in the exception chain.
    /// The reconnect loop retries every other failure on a short interval; a
    /// 401 stops the channel permanently so a revoked or expired session
    /// cannot hammer the WebSocket endpoint.
    /// </summary>
    private static bool IsUnauthorizedError(Exception exception)
    {
        // Walk the inner-exception chain so a 401 surfaced through a wrapping
        // ConnectAsync exception is still detected. ClientWebSocket does not
        // expose the HTTP status of a failed upgrade as a structured property,
        // so the status is matched from the exception message text.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is WebSocketException wsException &&
                wsException.Message.IndexOf(
                    "status code '401",
                    StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            // Fallback for wrapped exceptions whose message mentions the status without the
            // WebSocket wording. Both "401" and "Unauthorized" must appear, which lowers the
            // chance of matching an unrelated number.
            if (!string.IsNullOrEmpty(current.Message) &&
                current.Message.IndexOf("401", StringComparison.Ordinal) >= 0 &&
                current.Message.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Refreshes the access token if it's close to expiring and returns the
    /// current value. Returns <see langword="null"/> when there is no
    /// authenticated user (the caller should back off and retry).
    /// </summary>
    private async Task<string?> GetAccessTokenAsync(CancellationToken ct)
    {
        try
        {
            // Refresh happens before reading credentials, so a reconnect after a long drop does
            // not present a token that has already expired.
            await authFlow.CheckAndRefreshAuthToken(ct);

            var credentials = credentialsProvider.GetUserCredentials();
            return credentials?.AccessToken;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Failed to refresh access token for notification channel.");
            return null;
        }
    }

    /// <summary>
    /// Builds the WebSocket URI for the given channel path. The
    /// <see cref="baseUrl"/> may be configured as <c>http://</c> /
    /// <c>https://</c> — we swap in <c>ws://</c> / <c>wss://</c> so the
    /// caller can reuse a single Zalsavex configuration key for both transports.
    /// </summary>
    private Uri BuildWebSocketUri(string channelPath)
    {
        var builder = new UriBuilder(baseUrl)
        {
            Path = channelPath
        };

        // Scheme names from UriBuilder are lower-case, so the match does not depend on how the
        // configured URL was written.
        builder.Scheme = builder.Scheme switch
        {
            "http" or "ws" => "ws",
            "https" or "wss" => "wss",
            _ => throw new InvalidOperationException(
                $"Unsupported base URL scheme '{builder.Scheme}'. Expected http, https, ws, or wss.")
        };

        return builder.Uri;
    }

    /// <summary>
    /// Pairs a channel's <see cref="Task"/> with its <see cref="CancellationTokenSource"/>
    /// so subscribers can be torn down independently.
    /// </summary>
    private sealed class ChannelHandle : IDisposable
    {
        private readonly CancellationTokenSource cts;

        /// <summary>
        /// Message loop for a single named channel.
        /// </summary>
        public Task Task { get; }

        public ChannelHandle(CancellationTokenSource cts, Task task)
        {
            this.cts = cts.ThrowIfNull(nameof(cts));
            Task = task.ThrowIfNull(nameof(task));
        }

        /// <summary>
        /// Current connection state for this channel. Mutated under
        /// <see cref="channelsLock"/> by <see cref="ZalsavexV2NotificationsClient.SetChannelState(string, NotificationsClientState)"/>.
        /// </summary>
        public NotificationsClientState State { get; set; } = NotificationsClientState.Reconnecting;

        public void Dispose()
        {
            cts.Dispose();
        }

        /// <summary>
        /// Cancel the channel loop without disposing. The inner loop drains
        /// gracefully after cancellation.
        /// </summary>
        public void Cancel()
        {
            cts.Cancel();
        }
    }
}
