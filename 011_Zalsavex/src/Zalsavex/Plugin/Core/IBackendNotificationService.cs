using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Notifications;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Owns the realtime notification connection. Dispose it asynchronously so the connection can be
/// stopped. Every Subscribe method returns a token; disposing the token removes that subscription.
/// </summary>
public interface IBackendNotificationService : IAsyncDisposable
{
    INotificationsClient Client { get; }
    NotificationsClientState State { get; }
    /// <summary>
    /// Raised whenever State changes.
    /// </summary>
    event Action<NotificationsClientState> StateChanged;

    /// <summary>
    /// Start and stop the connection; disposal goes through the async dispose path.
    /// </summary>
    Task StartAsync();
    Task StopAsync();

    /// <summary>
    /// Requests a background refresh of the notification connection.
    /// </summary>
    Task RequestConnectionRefreshAsync();

    /// <summary>
    /// Subscribes to changes (creation, update, deletion) of projects within a specific organization.
    /// </summary>
    /// <param name="organizationId">The organization workspace ID to monitor.</param>
    /// <param name="onProjectChanged">Callback executed when a project change notification is received.</param>
    /// <returns>A subscription token that can be disposed to remove the subscription.</returns>
    SubscriptionToken SubscribeToOrganizationProjectsChanges(Guid organizationId, Action<ProjectsChange> onProjectChanged);

    /// <summary>
    /// Subscribes to notifications for new changesets (versions) added to a specific project.
    /// </summary>
    /// <param name="project">The target project to monitor.</param>
    /// <param name="onChangeset">Callback executed when a new changeset is added, providing the target project and the changeset ID.</param>
    /// <returns>A subscription token that can be disposed to remove the subscription.</returns>
    SubscriptionToken SubscribeToProjectChangesets(
        DomainProject project,
        Action<DomainProject, System.Guid> onChangeset);

    /// <summary>
    /// Subscribes to updates of boards within a specific project.
    /// </summary>
    /// <param name="project">The target project to monitor.</param>
    /// <param name="onBoardUpdated">Callback executed when a board is updated, providing the domain object representing the individual board.</param>
    /// <returns>A subscription token that can be disposed to remove the subscription.</returns>
    SubscriptionToken SubscribeToProjectBoardUpdates(
        DomainProject project,
        Action<DomainObject> onBoardUpdated);

    /// <summary>
    /// Subscribes to updates of comments within a specific project.
    /// </summary>
    /// <param name="project">The target project to monitor.</param>
    /// <param name="onCommentUpdated">Callback executed when a comment is updated, providing the project and the individual comment.</param>
    /// <returns>A subscription token that can be disposed to remove the subscription.</returns>
    SubscriptionToken SubscribeToProjectCommentUpdates(DomainProject project, Action<DomainProject, DomainComment> onCommentUpdated);

    /// <summary>
    /// Subscribes to notifications when an object is deleted within a specific project scope.
    /// </summary>
    /// <param name="project">The target project to monitor.</param>
    /// <param name="onObjectDeleted">Callback executed when an object is deleted, providing the deleted object.</param>
    /// <returns>A subscription token that can be disposed to remove the subscription.</returns>
    SubscriptionToken SubscribeToProjectObjectDeleted(DomainProject project, Action<DomainDeletedObject> onObjectDeleted);

    /// <summary>
    /// Subscribes to changes (additions, removals, component updates) of models within a specific project.
    /// </summary>
    /// <param name="project">The target project to monitor.</param>
    /// <param name="onModelsChanged">Callback executed when a model change is received.</param>
    /// <returns>A subscription token that can be disposed to remove the subscription.</returns>
    SubscriptionToken SubscribeToProjectModelsChanges(DomainProject project, Action<ModelsChange> onModelsChanged);

    /// <summary>
    /// Subscribes to notifications indicating membership/access changes within a specific project.
    /// </summary>
    SubscriptionToken SubscribeToProjectAccessChanges(DomainProject project);

    /// <summary>
    /// Synchronizes the watched projects with the notification backend.
    /// </summary>
    /// <param name="projects">List of projects that SHOULD be subscribed.</param>
    /// <param name="organizationId">The active organization workspace ID.</param>
    /// <param name="cancellationToken">Token to cancel the request.</param>
    Task SyncWatchedProjectsAsync(IEnumerable<DomainProject> projects, Guid organizationId, CancellationToken cancellationToken);

    /// <summary>
    /// Sends progress updates for plugin operations to the backend notification service.
    /// </summary>
    Task SendPluginProgressUpdatesAsync(PluginProgressUpdatesEventArgs args, CancellationToken cancellationToken);
}
