using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Notifications;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Long-lived owner of the desktop's backend SignalR connection.
///
/// One connection per process; multiple components (project / asset / event-panel
/// services) can subscribe to topics on it. The service applies a reference-counted
/// watch set so the server only fans out topics some local component currently
/// cares about.
///
/// Subscription tokens own the per-topic delegate; disposing a token removes the
/// handler and decrements the watch counter. The service automatically re-establishes
/// subscriptions on the live connection after reconnect.
/// </summary>
public interface IBackendNotificationService : IAsyncDisposable
{
    /// <summary>Underlying SignalR client. Exposed so lower-level transports (e.g.
    /// the event-panel comment SignalR path that still routes through the legacy
    /// notifications endpoint) can reuse the same connection.</summary>
    INotificationsClient Client { get; }

    /// <summary>Current connection state, surfaced for callers that want to react
    /// to reconnects (e.g. the asset cache's signals path).</summary>
    NotificationsClientState State { get; }

    /// <summary>Raised whenever <see cref="State"/> transitions. Listeners (the
    /// asset cache, the workspace push circuit, etc.) hook this to know when to
    /// refetch / re-subscribe. Raised on the SignalR callback thread, so handlers
    /// should hop the Dispatcher before touching UI.</summary>
    event Action<NotificationsClientState> StateChanged;

    /// <summary>Starts the connection (no-op if already negotiating or connected).</summary>
    Task StartAsync();

    /// <summary>Stops the connection; once the user has signed out, also clears all watch state.</summary>
    Task StopAsync();

    /// <summary>Tears the underlying connection down (revoking the old JWT) and starts a
    /// fresh negotiation so the next connection carries the current bearer token. Call this
    /// after the JWT has been refreshed - SignalR negotiation only embeds the token once, so
    /// a reconnect would otherwise be rejected with 401 once that token expires. No-op if the
    /// watch set is empty and no connection attempt is ongoing.</summary>
    Task RequestConnectionRefreshAsync();

    // ---------------------------------------------------------------
    // Subscription helpers - each tracks watch-count per topic and
    // wires up the inbound INotificationsClient handler.
    // ---------------------------------------------------------------

    SubscriptionToken SubscribeToOrganizationProjectsChanges(Guid organizationId,
        Action<ProjectsChange> onProjectChanged);

    /// <summary>
    /// The handler receives the project along with the changeset id.
    /// </summary>
    SubscriptionToken SubscribeToProjectChangesets(DomainProject project,
        Action<DomainProject, Guid> onChangeset);

    SubscriptionToken SubscribeToProjectBoardUpdates(DomainProject project,
        Action<DomainObject> onBoardUpdated);

    SubscriptionToken SubscribeToProjectCommentUpdates(DomainProject project,
        Action<DomainProject, DomainComment> onCommentUpdated);

    SubscriptionToken SubscribeToProjectObjectDeleted(DomainProject project,
        Action<DomainDeletedObject> onObjectDeleted);

    SubscriptionToken SubscribeToProjectModelsChanges(DomainProject project,
        Action<ModelsChange> onModelsChanged);

    /// <summary>
    /// Takes no handler; the subscription only adds the project's access topic to the watch set.
    /// </summary>
    SubscriptionToken SubscribeToProjectAccessChanges(DomainProject project);

    /// <summary>
    /// Reconciles the desired watch set with the current set, sending only
    /// the join/leave server invocations needed to converge. Used by
    /// <see cref="ProjectsService"/> so the workspace tree's per-row signals
    /// match the visible project set without forcing each project to hold
    /// its own subscription token.
    /// </summary>
    Task SyncWatchedProjectsAsync(IEnumerable<DomainProject> projects,
        Guid organizationId, CancellationToken cancellationToken);

    /// <summary>
    /// Broadcasts a plugin progress update over the notifications connection so the
    /// Hub Status Dashboard can show it as a live backend upload. Replaces
    /// the old HTTP endpoint call from the UI ViewModel. Does nothing if the connection
    /// isn't connected.
    /// </summary>
    Task SendPluginProgressUpdatesAsync(PluginProgressUpdatesEventArgs args, CancellationToken cancellationToken);
}
