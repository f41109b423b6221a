/*
 * Turns plugin-level events (login, logout, backend switch, streaming-state property changes and
 * incoming project config) into calls on the streaming state, geometry publishing service, comment
 * manager, notification service and metadata manager. Nothing is wired until SubscribeEvents runs,
 * and UnsubscribeEvents detaches the same handlers. Login starts notifications and requests
 * metadata for the current project and document. Backend switch and logout reset the streaming
 * state first. Flipping StreamEnabled or PublishEnabled stops or cancels work at once, but starts
 * it only when Rhino has an active document. Accepted project config is written into the streaming
 * state and starts backend comment monitoring.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.Streaming;
using Rhino;

namespace Zalsavex.Plugin.Rhino.Managers
{
    internal class PluginEventsManager
    {
        /// <summary>
        /// Only stores dependencies; no handler is attached until SubscribeEvents is called.
        /// </summary>
        public PluginEventsManager(RhinoStreamingState streamingState,
            GeometryPublishingService geometryPublishingService, CommentManager commentManager,
            MetadataManager metadataManager, IBackendNotificationService notifications, IAuthFlow authFlow,
            ILogger<PluginEventsManager> logger)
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
            // The registration is keyed by this instance, which is what lets UnsubscribeEvents
            // remove it with Unregister(this).
            Messenger.Register<BackendChangedMessage>(this, _ => OnBackendChanged());
            streamingState.PropertyChanged += OnStreamingStatePropertyChanged;
            metadataManager.OnProjectConfigReceived += OnProjectConfigReceived;
        }

        /// <summary>
        /// Uses the same method-group handlers as SubscribeEvents, so each -= removes exactly the
        /// delegate that was added.
        /// </summary>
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
            // The task from StartAsync is not awaited, so the metadata request below runs without
            // waiting for notifications to start.
            notifications.StartAsync();
            metadataManager.Request(streamingState.Project, streamingState.DocumentId);
        }

        private void OnBackendChanged()
        {
            // Reset runs before Request, so the request reads whatever Project and DocumentId the
            // reset leaves in place.
            streamingState.Reset();
            metadataManager.Request(streamingState.Project, streamingState.DocumentId);
        }

        [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods",
            Justification = "Blocking UI event handler. Task should not be awaited.")]
        private async void OnLoggedOut()
        {
            // Reset completes synchronously before the first await, so the state is cleared by the
            // time control returns to the auth flow; stopping notifications finishes later.
            streamingState.Reset();
            await notifications.StopAsync();
        }

        private void OnStreamingStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only StreamingState senders are handled, and only the StreamEnabled and
            // PublishEnabled properties; every other property change is ignored.
            if (sender is not StreamingState state)
            {
                return;
            }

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
                streamingState.ProjectId,
                streamingState.ProjectBoardId);
            // Stopping does not depend on an open document, and clearing the connection-lost flag
            // means a later start does not inherit it.
            if (!streaming)
            {
                streamingState.IsConnectionLostDuringStreaming = false;
                geometryPublishingService.StopStream();
            }

            // With no active document, comments are reset and starting is skipped. Enabling
            // streaming with no document therefore only resets comments, while disabling it both
            // stops the stream and resets comments.
            if (RhinoDoc.ActiveDoc == null)
            {
                commentManager.Reset();
                return;
            }

            if (streaming)
            {
                geometryPublishingService.StartStream();
            }
        }

        private void OnPublishingChanged(bool publishing)
        {
            logger.LogInformation("Publishing changed - {Publishing}. Project {ProjectId}, board {BoardId}.",
                publishing,
                streamingState.ProjectId, streamingState.ProjectBoardId);
            // Same pattern as streaming: cancel always runs on disable, and Publish runs only when
            // a document is open.
            if (!publishing)
            {
                geometryPublishingService.CancelPublish();
            }

            if (RhinoDoc.ActiveDoc == null)
            {
                return;
            }

            if (publishing)
            {
                geometryPublishingService.Publish();
            }
        }

        private void OnProjectConfigReceived(Core.Models.Domain.DomainProject project, Guid documentId)
        {
            // Skip processing if project doesn't belong to the selected organization
            if (streamingState.ProjectViewModel.ShouldIgnoreProjectConfig(project))
            {
                logger.LogInformation(
                    "Ignored project {ProjectId} config. Organization {ProjectOrganizationId} does not match selected organization {OrganizationId}.",
                    project.ProjectId, project.OrganizationId, streamingState.OrganizationId);
                return;
            }

            // The accepted project's organization becomes the selected one, so later configs are
            // checked against it.
            streamingState.OrganizationId = project.OrganizationId;

            // The project is assigned only when Equals reports a difference, so an equal project
            // keeps the instance already held.
            if (!project.Equals(streamingState.Project))
            {
                streamingState.Project = project;
            }

            // Start monitoring using current project
            if (project.ProjectId != 0)
            {
                streamingState.BackendCommentMonitor.StartMonitoring(project);
            }

            // documentId is used only in this log line; the project is applied to the streaming
            // state regardless of which document it names.
            logger.LogDebug(
                "Project \"{ProjectName}\"({ProjectId} id, {OrgId} organization) is set for {DocumentId} document.",
                project.ProjectName, project.ProjectId, project.OrganizationId, documentId);
        }

        private readonly RhinoStreamingState streamingState;
        private readonly GeometryPublishingService geometryPublishingService;
        private readonly CommentManager commentManager;
        private readonly MetadataManager metadataManager;
        private readonly IBackendNotificationService notifications;
        private readonly ILogger<PluginEventsManager> logger;
        private readonly IAuthFlow authFlow;
    }
}
