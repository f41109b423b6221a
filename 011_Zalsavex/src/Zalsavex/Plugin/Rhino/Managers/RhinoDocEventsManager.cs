/*
 * Reacts to Rhino document open, new and close events by clearing comment objects, resetting the
 * shared streaming state and asking for project metadata. For a non-merge open, CollectEvents is
 * switched off at begin-open and back on after the initial view update. In between,
 * OnEndOpenDocument runs HandleDocument. A new document also runs HandleDocument. Exceptions from
 * HandleDocument are logged as critical and not passed back to Rhino.
 */
using System;

using Microsoft.Extensions.Logging;

using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Rhino.Comments;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.UI.Commands;

using Rhino;
using Rhino.Commands;

using Command = Rhino.Commands.Command;

namespace Zalsavex.Plugin.Rhino.Managers;

internal class RhinoDocEventsManager
{
    private readonly CommentManager commentManager;
    private readonly MetadataManager metadataManager;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly ILogger<RhinoDocEventsManager> logger;
    /// <summary>
    /// This is a static property read on each access, so it always returns the state PluginFacade
    /// holds at that moment, not an injected instance.
    /// </summary>
    private static RhinoStreamingState streamingState => PluginFacade.StreamingState;

    /// <summary>
    /// Holds the file name of the last non-merge open. It is reset to null on close and on new
    /// document.
    /// </summary>
    public string? LastOpenedFilePath { get; private set; }
    /// <summary>
    /// Invoked inside HandleDocument after the panel is reset and before the publish command runs.
    /// </summary>
    public Action? DocumentHandled { get; set; }

    public RhinoDocEventsManager(CommentManager commentManager, MetadataManager metadataManager,
        IUserCredentialsProvider userCredentialsProvider, ILogger<RhinoDocEventsManager> logger)
    {
        this.commentManager = commentManager;
        this.metadataManager = metadataManager;
        this.userCredentialsProvider = userCredentialsProvider;
        this.logger = logger;
    }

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
        // When nobody is logged in, CollectEvents is left unchanged, although
        // OnEndOpenDocumentFinal still sets it to true.
        if (!userCredentialsProvider.IsUserLoggedIn) return;

        if (!args.Merge)
        {
            streamingState.CollectEvents = false;
        }
    }

    private void OnEndOpenDocument(object? sender, DocumentOpenEventArgs args)
    {
        // A merge adds content into the current document, so the path, comments and panel are left
        // as they are.
        if (args.Merge) return;

        logger.LogInformation("{HandlerName}, \"{DocumentPath}\" is opened.", nameof(OnEndOpenDocument), args.FileName);
        LastOpenedFilePath = args.FileName;

        try
        {
            HandleDocument();
        }
        catch (Exception exception)
        {
            logger.LogCritical(exception, "{HandlerName} exception.", nameof(OnEndOpenDocument));
        }
    }

    private void OnEndOpenDocumentFinal(object? sender, DocumentOpenEventArgs args)
    {
        // Runs after every open, merges included, with no login check. Collection therefore
        // resumes once the first view is drawn.
        streamingState.CollectEvents = true;
    }

    private void OnCloseDocument(object? sender, DocumentEventArgs e)
    {
        logger.LogInformation("{HandlerName}, the document is closed.", nameof(OnCloseDocument));
        LastOpenedFilePath = null;

        try
        {
            // IsClosing marks the clearing steps below, and finally lowers it even if one of them
            // throws. Such an exception still reaches Rhino because there is no catch.
            streamingState.IsClosing = true;

            // Stored data is cleared before Reset runs.
            streamingState.SetStorageData(null);
            streamingState.Reset();
            streamingState.ProjectViewModel.IsShowSaveRecommendedStatus = false;
        }
        finally
        {
            streamingState.IsClosing = false;
        }
    }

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
        // Comment objects are removed from the newly active document before the panel and commands
        // act on it.
        commentManager.DeleteCommentObjectsFromDocument(RhinoDoc.ActiveDoc);

        streamingState.ProjectViewModel.ResetToDefaultPanel();
        DocumentHandled?.Invoke();

        // Runs only when the view model exposes a command, and ExecuteIfCan then decides whether
        // it executes.
        if (streamingState.ProjectViewModel.PublishNewGeometryAssetCommand is { } command)
        {
            command.ExecuteIfCan();
        }

        logger.LogInformation(
            "Project loaded - {ProjectName} ({ProjectId}), asset {AssetId}, board {BoardId}.",
            streamingState.ProjectName, streamingState.ProjectId, streamingState.GeometryAsset.Id,
            streamingState.ProjectBoardId);

        // The single-id Request is sent only when the document has an id and stored data;
        // otherwise no project config request leaves from here.
        if (streamingState.DocumentId is { } && streamingState.HasStorageData)
            metadataManager.Request(streamingState.DocumentId.Value);
    }
}
