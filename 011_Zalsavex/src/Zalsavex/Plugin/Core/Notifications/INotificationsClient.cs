/*
 * Defines a client for live project notifications that exposes a connection state, raises
 * StateChanged with the new state, and is started and disposed asynchronously. Each per-project
 * subscription (board objects, comments, deleted objects, changesets) takes a project, a callback
 * and a cancellation token. Each is paired with an unsubscribe method that takes only the project.
 * The project-created and project-deleted subscriptions are not tied to a project, so their
 * unsubscribe methods take no arguments.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Notifications;

public interface INotificationsClient
{
    NotificationsClientState State { get; }

    event Action<NotificationsClientState> StateChanged;

    Task StartAsync(CancellationToken cancellationToken);

    Task DisposeAsync();

    Task SubscribeProjectBoardUpdatesAsync(
        DomainProject project,
        Action<DomainProject, DomainObject> callback,
        CancellationToken cancellationToken
    );

    Task UnsubscribeProjectBoardUpdatesAsync(DomainProject project);

    Task SubscribeProjectCommentUpdatesAsync(
        DomainProject project,
        Action<DomainProject, DomainComment> callback,
        CancellationToken cancellationToken
    );

    Task UnsubscribeProjectCommentUpdatesAsync(DomainProject project);

    Task SubscribeProjectObjectDeletedAsync(
        DomainProject project,
        Action<DomainProject, DomainDeletedObject> callback,
        CancellationToken cancellationToken
    );

    Task UnsubscribeProjectObjectDeletedAsync(DomainProject project);

    /// <summary>
    /// The callback gets the changeset as a bare Guid, not as a domain object.
    /// </summary>
    Task SubscribeProjectChangesetsAsync(
        DomainProject project,
        Action<DomainProject, Guid> callback,
        CancellationToken cancellationToken
    );

    Task UnsubscribeProjectChangesetsAsync(DomainProject project);

    Task SubscribeProjectCreatedAsync(
        Action<DomainProject> callback,
        CancellationToken cancellationToken
    );

    Task UnsubscribeProjectCreatedAsync();

    Task SubscribeProjectDeletedAsync(
        Action<DomainProject> callback,
        CancellationToken cancellationToken
    );

    Task UnsubscribeProjectDeletedAsync();
}
