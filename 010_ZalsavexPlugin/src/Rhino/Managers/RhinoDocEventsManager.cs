/*
 * Keeps the plugin's streaming state in step with the Rhino document lifecycle: open, new, close
 * and save. The handlers attach to static RhinoDoc events, which keep this instance reachable
 * until UnsubscribeEvents removes them. For a non-merge open by a logged-in user, event collection
 * is paused from BeginOpenDocument until the initial view update. After an open or a new document,
 * HandleDocument removes comment objects, resets the panel, notifies listeners, runs the publish
 * command and may request metadata. Close clears storage and resets the state inside an IsClosing
 * window.
 */
using System;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.UI.Commands;
using Rhino;

namespace Zalsavex.Plugin.Rhino.Managers
{
    internal class RhinoDocEventsManager
    {
        public RhinoDocEventsManager(CommentManager commentManager, MetadataManager metadataManager,
            IUserCredentialsProvider userCredentialsProvider, ILogger<RhinoDocEventsManager> logger)
        {
            this.commentManager = commentManager;
            this.metadataManager = metadataManager;
            this.userCredentialsProvider = userCredentialsProvider;
            this.logger = logger;
        }

        /// <summary>
        /// Read from PluginFacade on every access rather than injected, so it always reflects the
        /// instance the facade currently holds.
        /// </summary>
        private static RhinoStreamingState streamingState => PluginFacade.StreamingState;

        /// <summary>
        /// Set on a non-merge open and cleared to null on close and on a new document.
        /// </summary>
        public string? LastOpenedFilePath { get; private set; }
        /// <summary>
        /// Optional callback invoked by HandleDocument after the panel reset and before the publish
        /// command.
        /// </summary>
        public Action? DocumentHandled { get; set; }

        public void SubscribeEvents()
        {
            RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            RhinoDoc.EndOpenDocumentInitialViewUpdate += OnEndOpenDocumentFinal;
            RhinoDoc.CloseDocument += OnCloseDocument;
            RhinoDoc.BeginSaveDocument += OnBeginSaveDocument;
            RhinoDoc.NewDocument += OnNewDocument;
        }

        public void UnsubscribeEvents()
        {
            RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
            RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
            RhinoDoc.EndOpenDocumentInitialViewUpdate -= OnEndOpenDocumentFinal;
            RhinoDoc.CloseDocument -= OnCloseDocument;
            RhinoDoc.BeginSaveDocument -= OnBeginSaveDocument;
            RhinoDoc.NewDocument -= OnNewDocument;
        }

        private void OnBeginOpenDocument(object? sender, DocumentOpenEventArgs args)
        {
            // When logged out, CollectEvents is left unchanged. A merge open also leaves it as is,
            // so only a full document open pauses collection.
            if (!userCredentialsProvider.IsUserLoggedIn)
            {
                return;
            }

            if (args.Merge == false)
            {
                streamingState.CollectEvents = false;
            }
        }

        private void OnEndOpenDocument(object? sender, DocumentOpenEventArgs args)
        {
            // Merges are ignored, so importing into the current document neither reruns
            // HandleDocument nor changes LastOpenedFilePath.
            if (args.Merge)
            {
                return;
            }

            logger.LogInformation("{HandlerName}, \"{DocumentPath}\" is opened.", nameof(OnEndOpenDocument),
                args.FileName);
            LastOpenedFilePath = args.FileName;
            try
            {
                // Failures are logged as critical and swallowed so they do not propagate out of
                // Rhino's event dispatch.
                HandleDocument();
            }
            catch (Exception e)
            {
                logger.LogCritical(e, "{HandlerName} exception.", nameof(OnEndOpenDocument));
            }
        }

        private void OnEndOpenDocumentFinal(object? sender, DocumentOpenEventArgs args)
        {
            // Re-enables collection unconditionally, including opens where BeginOpenDocument did
            // not disable it.
            streamingState.CollectEvents = true;
        }

        private void OnCloseDocument(object? sender, DocumentEventArgs e)
        {
            logger.LogInformation("{HandlerName}, the document is closed.", nameof(OnCloseDocument));
            LastOpenedFilePath = null;
            try
            {
                // IsClosing stays true while storage and state are cleared; the finally block
                // resets it to false even if one of these steps throws.
                streamingState.IsClosing = true;
                streamingState.SetStorageData(null);
                streamingState.Reset();
                streamingState.ProjectViewModel.IsShowSaveRecommendedStatus = false;
            }
            finally
            {
                streamingState.IsClosing = false;
            }
        }

        /// <summary>
        /// Subscribed and unsubscribed like the other handlers, but takes no action on save.
        /// </summary>
        private void OnBeginSaveDocument(object? sender, DocumentSaveEventArgs e)
        {
        }

        private void OnNewDocument(object? sender, DocumentEventArgs e)
        {
            logger.LogInformation("{HandlerName}, a new document is created.", nameof(OnNewDocument));
            LastOpenedFilePath = null;
            try
            {
                HandleDocument();
            }
            catch (Exception exception)
            {
                logger.LogCritical(exception, "{HandlerName} exception.", nameof(OnNewDocument));
            }
        }

        private void HandleDocument()
        {
            // Comment objects are stripped from the newly active document before the panel reset
            // and the publish command run.
            commentManager.DeleteCommentObjectsFromDocument(RhinoDoc.ActiveDoc);
            streamingState.ProjectViewModel.ResetToDefaultPanel();
            DocumentHandled?.Invoke();
            // The null-conditional operator skips this step when no command is assigned.
            streamingState.ProjectViewModel.PublishNewGeometryAssetCommand?.ExecuteIfCan();
            logger.LogInformation("Project loaded - {ProjectName} ({ProjectId}), asset {AssetId}, board {BoardId}.",
                streamingState.ProjectName,
                streamingState.ProjectId, streamingState.GeometryAsset.Id, streamingState.ProjectBoardId);
            // Metadata is requested only when the document has both an id and storage data;
            // otherwise the project shown stays as the earlier steps left it.
            if (streamingState.DocumentId != null && streamingState.HasStorageData)
            {
                metadataManager.Request(streamingState.DocumentId.Value);
            }
        }

        private readonly CommentManager commentManager;
        private readonly MetadataManager metadataManager;
        private readonly IUserCredentialsProvider userCredentialsProvider;
        private readonly ILogger<RhinoDocEventsManager> logger;
    }
}
