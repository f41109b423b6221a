/*
 * Routes sign-in, sign-out, backend switches, streaming-state property changes and received
 * project configuration to the streaming, publishing, comment and metadata services.
 * SubscribeEvents attaches the handlers and UnsubscribeEvents detaches the same set, so the two
 * must be kept paired. Sign-in starts backend notifications and requests metadata for the current
 * project and document. The metadata manager answers through OnProjectConfigReceived, which writes
 * the organization and project back into the shared RhinoStreamingState. Changes to StreamEnabled
 * or PublishEnabled on that state then start or stop streaming and publishing, but starting needs
 * an active Rhino document.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using Microsoft.Extensions.Logging;

using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.UI.Commands;

using Rhino;
using Rhino.Commands;

namespace Zalsavex.Plugin.Rhino.Managers;

internal class PluginEventsManager
{
    private readonly RhinoStreamingState streamingState;
    private readonly GeometryPublishingService geometryPublishingService;
    private readonly CommentManager commentManager;
    private readonly MetadataManager metadataManager;
    private readonly IBackendNotificationService notifications;
    private readonly ILogger<PluginEventsManager> logger;
    private readonly IAuthFlow authFlow;

    public PluginEventsManager(RhinoStreamingState streamingState, GeometryPublishingService geometryPublishingService,
        CommentManager commentManager, MetadataManager metadataManager, IBackendNotificationService notifications,
        IAuthFlow authFlow, ILogger<PluginEventsManager> logger)
    {
        this.streamingState = streamingState.ThrowIfNull();
        this.geometryPublishingService = geometryPublishingService.ThrowIfNull();
        this.commentManager = commentManager.ThrowIfNull();
        this.metadataManager = metadataManager.ThrowIfNull();
        this.notifications = notifications.ThrowIfNull();
        this.logger = logger.ThrowIfNull();
        this.authFlow = authFlow;
    }

    public void SubscribeEvents()
    {
        authFlow.OnLoggedIn += OnLoggedIn;
        authFlow.OnLoggedOut += OnLoggedOut;

        // The recipient is this instance, which is also the key that Unregister uses in
        // UnsubscribeEvents; the message itself is discarded.
        Messenger.Register<BackendChangedMessage>(this, _ => OnBackendChanged());

        streamingState.PropertyChanged += OnStreamingStatePropertyChanged;
        metadataManager.OnProjectConfigReceived += OnProjectConfigReceived;
    }

    public void UnsubscribeEvents()
    {
        authFlow.OnLoggedIn -= OnLoggedIn;
        authFlow.OnLoggedOut -= OnLoggedOut;
        Messenger.Unregister<BackendChangedMessage>(this);

        streamingState.PropertyChanged -= OnStreamingStatePropertyChanged;
        metadataManager.OnProjectConfigReceived -= OnProjectConfigReceived;
    }

    private void OnLoggedIn()
    {
        notifications.StartAsync();

        // The answer comes back through OnLoggedIn's partner, OnProjectConfigReceived, once the
        // metadata manager raises OnProjectConfigReceived.
        metadataManager.Request(streamingState.Project, streamingState.DocumentId);
    }

    private void OnBackendChanged()
    {
        // Reset runs before Request, so the request is built from whatever Project and DocumentId
        // are left after the reset.
        streamingState.Reset();

        metadataManager.Request(streamingState.Project, streamingState.DocumentId);
    }

    private async void OnLoggedOut()
    {
        // State is cleared synchronously before awaiting StopAsync, so it is already reset while
        // notifications are still stopping.
        streamingState.Reset();
        await notifications.StopAsync();
    }

    private void OnStreamingStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The sender is checked rather than the field, and events from any sender that is not a
        // StreamingState are ignored.
        if (sender is not StreamingState state) return;

        switch (e.PropertyName)
        {
            case nameof(StreamingState.StreamEnabled):
                OnStreamingChanged(state.StreamEnabled);
                break;
            case nameof(StreamingState.PublishEnabled):
                OnPublishingChanged(state.PublishEnabled);
                break;
        }
    }

    private void OnStreamingChanged(bool streaming)
    {
        logger.LogInformation("Streaming changed - {Streaming}. Project {ProjectId}, board {BoardId}.", streaming,
            streamingState.ProjectId, streamingState.ProjectBoardId);

        // Stopping happens before the active-document check, so streaming stops even when no
        // document is open.
        if (!streaming)
        {
            streamingState.IsConnectionLostDuringStreaming = false;
            geometryPublishingService.StopStream();
        }

        // With no active document, comments are reset and the method returns. An enable request in
        // that case is therefore dropped rather than deferred.
        if (RhinoDoc.ActiveDoc == null)
        {
            commentManager.Reset();
            return;
        }

        if (streaming) geometryPublishingService.StartStream();
    }

    private void OnPublishingChanged(bool publishing)
    {
        logger.LogInformation("Publishing changed - {Publishing}. Project {ProjectId}, board {BoardId}.", publishing,
            streamingState.ProjectId, streamingState.ProjectBoardId);

        // Cancellation happens before the document check, so a cancel runs regardless, while
        // Publish needs an active document.
        if (!publishing) geometryPublishingService.CancelPublish();

        if (RhinoDoc.ActiveDoc == null) return;

        if (publishing) geometryPublishingService.Publish();
    }

    private void OnProjectConfigReceived(DomainProject project, Guid documentId)
    {
        // Config rejected by the view model is logged and dropped without touching the
        // organization, project or comment monitor.
        if (streamingState.ProjectViewModel.ShouldIgnoreProjectConfig(project))
        {
            logger.LogInformation(
                "Ignored project {ProjectId} config. " +
                "Organization {ProjectOrganizationId} does not match selected organization {OrganizationId}.",
                project.ProjectId, project.OrganizationId, streamingState.OrganizationId);
            return;
        }

        streamingState.OrganizationId = project.OrganizationId;

        // When the received project equals the current one, the assignment is skipped, along with
        // anything its setter triggers.
        if (!project.Equals(streamingState.Project))
            streamingState.Project = project;

        // Comment monitoring starts only for a non-zero project id. The organization and project
        // are still stored when the id is zero.
        if(project.ProjectId != 0)
            streamingState.BackendCommentMonitor.StartMonitoring(project);
        
        logger.LogDebug("Project \"{ProjectName}\"({ProjectId} id, {OrgId} organization) is set for {DocumentId} document.",
            project.ProjectName, project.ProjectId, project.OrganizationId, documentId);
    }
}
