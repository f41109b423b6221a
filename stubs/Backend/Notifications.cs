// Stand-in for the product's backend: change notifications. Backend 1 has a SignalR hub at /v1/hub whose clients
// join groups by invocation (objects of a type in a project, a project's changesets, created and deleted projects,
// their own permission changes). Backend 2 has web socket channels (/ws/user/{userId}/projects/{orgId},
// /ws/user/{userId}/models/{projectId}, /ws/projectMembers/{projectId}) carrying NotificationEnvelope frames.
// Notifier sends each change to both.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using Google.Protobuf;
using Microsoft.AspNetCore.SignalR;
using Zalsavex.Events.V1;

namespace Backend.StandIn;

public sealed class NotificationHub(BackendState state) : Hub
{
    public static string ObjectsGroup(long projectId, long type) => $"objects:{projectId}:{type}";

    public static string ChangesetsGroup(long projectId) => $"changesets:{projectId}";

    public static string CreatedGroup(Guid userId) => $"created:{userId}";

    public static string DeletedGroup(Guid userId) => $"deleted:{userId}";

    public static string PermissionsGroup(Guid userId) => $"permissions:{userId}";

    public Task SubscribeToObjectsOfTypeModified(long projectId, long objectType) =>
        Groups.AddToGroupAsync(Context.ConnectionId, ObjectsGroup(RequireProject(projectId), objectType));

    public Task UnsubscribeFromObjectsOfTypeModified(long projectId, long objectType) =>
        Groups.RemoveFromGroupAsync(Context.ConnectionId, ObjectsGroup(projectId, objectType));

    public Task SubscribeToChangesetUpdates(long projectId) =>
        Groups.AddToGroupAsync(Context.ConnectionId, ChangesetsGroup(RequireProject(projectId)));

    public Task UnsubscribeFromChangesetUpdates(long projectId) =>
        Groups.RemoveFromGroupAsync(Context.ConnectionId, ChangesetsGroup(projectId));

    public Task SubscribeToProjectCreationUpdates() => Groups.AddToGroupAsync(Context.ConnectionId, CreatedGroup(Caller));

    public Task UnsubscribeFromProjectCreationUpdates() => Groups.RemoveFromGroupAsync(Context.ConnectionId, CreatedGroup(Caller));

    public Task SubscribeToProjectDeletionUpdates() => Groups.AddToGroupAsync(Context.ConnectionId, DeletedGroup(Caller));

    public Task UnsubscribeFromProjectDeletionUpdates() => Groups.RemoveFromGroupAsync(Context.ConnectionId, DeletedGroup(Caller));

    public Task SubscribeToUserPermissionChanged() => Groups.AddToGroupAsync(Context.ConnectionId, PermissionsGroup(Caller));

    /// <summary>Passes a plug-in's publishing progress on to the other viewers of the project.</summary>
    public Task SendPluginProgressUpdates(long projectId, System.Text.Json.JsonElement payload) =>
        Clients.OthersInGroup(ChangesetsGroup(RequireProject(projectId))).SendAsync("PluginProgressUpdates", projectId, payload);

    private Guid Caller => Context.User!.UserId();

    private long RequireProject(long projectId)
    {
        lock (state.Gate)
        {
            state.EnsureUser(Context.User!);
            if (!state.Projects.TryGetValue(projectId, out var project) || state.ProjectRole(project, Caller) == null)
            {
                throw new HubException($"Project {projectId} is not found.");
            }
        }

        return projectId;
    }
}

/// <summary>The open web sockets of backend 2, by channel path.</summary>
public sealed class NotificationSockets
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, (WebSocket Socket, SemaphoreSlim Sending)>> channels = new(StringComparer.OrdinalIgnoreCase);

    public async Task RunAsync(string channel, WebSocket socket, CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid();
        var sockets = channels.GetOrAdd(channel, _ => new ConcurrentDictionary<Guid, (WebSocket, SemaphoreSlim)>());
        using var sending = new SemaphoreSlim(1, 1);
        sockets[id] = (socket, sending);
        try
        {
            // The channel only sends; reading keeps the close handshake going.
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException)
        {
        }
        finally
        {
            sockets.TryRemove(id, out _);
        }
    }

    public async Task SendAsync(string channel, NotificationEnvelope envelope)
    {
        if (!channels.TryGetValue(channel, out var sockets))
        {
            return;
        }

        var frame = envelope.ToByteArray();
        foreach (var (socket, sending) in sockets.Values)
        {
            try
            {
                // A web socket takes one send at a time.
                await sending.WaitAsync();
                try
                {
                    await socket.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, CancellationToken.None);
                }
                finally
                {
                    sending.Release();
                }
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException)
            {
                // A socket closing meanwhile misses the frame.
            }
        }
    }
}

public static class NotificationSocketEndpoints
{
    public static void MapNotificationSockets(this WebApplication app)
    {
        app.Map("/ws/user/{userId:guid}/projects/{organizationId:guid}", (HttpContext context, Guid userId, Guid organizationId, BackendState state) =>
            Accept(context, state, userId, s => s.Organizations.TryGetValue(organizationId, out var o) && o.Members.ContainsKey(userId)));
        app.Map("/ws/user/{userId:guid}/models/{projectId:guid}", (HttpContext context, Guid userId, Guid projectId, BackendState state) =>
            Accept(context, state, userId, s => s.FindProject(projectId) is { } p && s.ProjectRole(p, userId) != null));
        app.Map("/ws/projectMembers/{projectId:guid}", (HttpContext context, Guid projectId, BackendState state) =>
            Accept(context, state, context.User.UserId(), s => s.FindProject(projectId) is { } p && s.ProjectRole(p, context.User.UserId()) != null));
    }

    private static async Task<IResult> Accept(HttpContext context, BackendState state, Guid userId, Func<BackendState, bool> allowed)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            return Results.BadRequest("A web socket request is expected.");
        }

        lock (state.Gate)
        {
            state.EnsureUser(context.User);
            if (userId != context.User.UserId() || !allowed(state))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        await context.RequestServices.GetRequiredService<NotificationSockets>()
            .RunAsync(context.Request.Path.Value!, socket, context.RequestAborted);
        return Results.Empty;
    }
}

/// <summary>Sends each change to the hub's groups and the web socket channels that follow it.</summary>
public sealed class Notifier(IHubContext<NotificationHub> hub, NotificationSockets sockets)
{
    public static NotificationEnvelope Envelope(ContentNotification content) => new()
    {
        EventId = Guid.NewGuid().ToString(),
        OccurredAt = ModelStore.Time(DateTime.UtcNow),
        Content = content,
    };

    public Task ProjectAddedAsync(JsonObject projectJson, Guid projectGuid, Guid organizationId, IEnumerable<Guid> viewers, Guid actor) =>
        ProjectListChangedAsync(viewers, organizationId, NotificationHub.CreatedGroup, "ProjectCreated", projectJson,
            p => p.ProjectAdded = new ProjectAdded { ProjectId = ModelStore.ToBytes(projectGuid), ActorUserId = ModelStore.ToBytes(actor) });

    public Task ProjectRemovedAsync(long projectId, Guid projectGuid, Guid organizationId, IEnumerable<Guid> viewers, Guid actor) =>
        ProjectListChangedAsync(viewers, organizationId, NotificationHub.DeletedGroup, "ProjectDeleted", projectId,
            p => p.ProjectRemoved = new ProjectRemoved { ProjectId = ModelStore.ToBytes(projectGuid), ActorUserId = ModelStore.ToBytes(actor) });

    public async Task ChangesetAsync(long projectId, JsonObject metadata, IEnumerable<JsonObject> touched)
    {
        await hub.Clients.Group(NotificationHub.ChangesetsGroup(projectId)).SendAsync("ChangesetCreated", projectId, metadata);
        foreach (var json in touched)
        {
            await hub.Clients.Group(NotificationHub.ObjectsGroup(projectId, json.ObjectType() ?? 0))
                .SendAsync("ObjectsOfTypeUpdates", projectId, json);
        }
    }

    public async Task MemberChangedAsync(long projectId, Guid projectGuid, Guid subject, int role, int? previousRole, Guid actor)
    {
        await hub.Clients.Group(NotificationHub.PermissionsGroup(subject)).SendAsync("UserPermissionChanged", projectId);
        var access = new ProjectAccessControl { ProjectId = ModelStore.ToBytes(projectGuid) };
        if (previousRole is { } previous)
        {
            access.RoleChanged = new ProjectRoleChanged
            {
                SubjectUserId = ModelStore.ToBytes(subject),
                NewRole = Roles.ToEventRole(role),
                PreviousRole = Roles.ToEventRole(previous),
                ActorUserId = ModelStore.ToBytes(actor),
            };
        }
        else
        {
            access.MemberAdded = new ProjectMemberAdded
            {
                SubjectUserId = ModelStore.ToBytes(subject),
                Role = Roles.ToEventRole(role),
                ActorUserId = ModelStore.ToBytes(actor),
            };
        }

        await sockets.SendAsync($"/ws/projectMembers/{projectGuid}", new NotificationEnvelope
        {
            EventId = Guid.NewGuid().ToString(),
            OccurredAt = ModelStore.Time(DateTime.UtcNow),
            AccessControl = new AccessControlNotification { Project = access },
        });
    }

    private async Task ProjectListChangedAsync(IEnumerable<Guid> viewers, Guid organizationId, Func<Guid, string> hubGroup,
        string hubMethod, object hubArgument, Action<UserProjects> setAction)
    {
        foreach (var user in viewers)
        {
            await hub.Clients.Group(hubGroup(user)).SendAsync(hubMethod, hubArgument);
            var projects = new UserProjects { UserId = ModelStore.ToBytes(user), OrganizationId = ModelStore.ToBytes(organizationId) };
            setAction(projects);
            await sockets.SendAsync($"/ws/user/{user}/projects/{organizationId}", Envelope(new ContentNotification { UserProjects = projects }));
        }
    }

    /// <summary>A model was added or changed (with the component tags its version touched).</summary>
    public async Task ModelChangedAsync(Guid projectGuid, Guid modelId, IEnumerable<Guid> viewers, bool added, IEnumerable<int> componentTags)
    {
        foreach (var user in viewers)
        {
            var models = new UserModels { UserId = ModelStore.ToBytes(user), ProjectId = ModelStore.ToBytes(projectGuid) };
            if (added)
            {
                models.ModelAdded = new ModelAdded { ModelId = ModelStore.ToBytes(modelId) };
            }
            else
            {
                models.ModelComponentsChanged = new ModelComponentsChanged { ModelId = ModelStore.ToBytes(modelId) };
                models.ModelComponentsChanged.ComponentIds.Add(componentTags.Distinct().Order());
            }

            await sockets.SendAsync($"/ws/user/{user}/models/{projectGuid}", Envelope(new ContentNotification { UserModels = models }));
        }
    }
}
