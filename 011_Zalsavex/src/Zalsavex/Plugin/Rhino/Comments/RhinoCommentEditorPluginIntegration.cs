/*
 * Connects Rhino comment objects to the comment editor UI. When exactly one comment object is
 * selected, the active comment observer calls back, and this code anchors the display conduit at
 * the comment point and raises the parent window, boards, comment, visibility and location events.
 * Editor text is mirrored through ReplyTextChanged and CommentTextChanged, so unsaved input can
 * block placing or dismissing a comment, with a shake and a focus restore. The send, edit and
 * delete methods build DomainComment values from the selected object and its repository entry and
 * hand them to the operations scheduler. Closing the editor clears its state, and comment objects
 * without a root comment are purged.
 */
using System;
using System.Drawing;
using System.Linq;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Text.Tiptap;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.Rhino.Utilities;
using Zalsavex.Plugin.Rhino.UI;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Animations;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Comments;

internal partial class RhinoCommentEditorPluginIntegration : ICommentEditorPluginIntegration
{
    /// <summary>
    /// The observer's callbacks are assigned in SubscribeEvents, and it is disposed in
    /// UnsubscribeEvents.
    /// </summary>
    private readonly ActiveCommentObserver activeCommentObserver = new ActiveCommentObserver();
    private readonly ILogger<RhinoCommentEditorPluginIntegration> logger;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly RhinoCommentsRepository commentsRepository;
    private readonly CommentManager commentManager;
    private readonly RhinoCommentOperationsScheduler commentOperationScheduler;
    private readonly CommentEditorDisplayConduit displayConduit;
    private readonly CommentEditorShakeAnimation shakeAnimation;

    /// <summary>
    /// Read from PluginFacade on every access rather than cached, so each use sees the current
    /// streaming state.
    /// </summary>
    private static RhinoStreamingState streamingState => PluginFacade.StreamingState;

    /// <summary>
    /// False when there is no project view model.
    /// </summary>
    public bool ShowResolvedComments => streamingState.ProjectViewModel?.ShowResolvedComments ?? false;

    /// <summary>
    /// Zero until SetHostHandle is called, and RestoreEditorFocus does nothing while it stays zero.
    /// </summary>
    private nint hostHandle;
    private bool commentEditorVisible;
    /// <summary>
    /// Set by SelectCommentFromNoodle so that HandleSingleSelectedComment skips its "Cad" open log
    /// once and then resets the flag.
    /// </summary>
    private bool openingFromNoodle;
    /// <summary>
    /// Repository entry of the comment shown in the editor. CloseEditor clears it, and Close uses
    /// it to find which object to unselect.
    /// </summary>
    private RhinoComment pluginComment;
    /// <summary>
    /// Raw editor text mirrored from the UI, with null stored as empty; HasUnsavedEditorInput reads
    /// both fields.
    /// </summary>
    private string currentReplyText = string.Empty;
    private string currentCommentText = string.Empty;

    public RhinoCommentEditorPluginIntegration(
        IUserCredentialsProvider userCredentialsProvider,
        RhinoCommentsRepository commentsRepository,
        CommentManager commentManager,
        RhinoCommentOperationsScheduler commentOperationScheduler,
        ILogger<RhinoCommentEditorPluginIntegration> logger)
    {
        this.userCredentialsProvider = userCredentialsProvider;
        this.commentsRepository = commentsRepository;
        this.commentManager = commentManager;
        this.commentOperationScheduler = commentOperationScheduler;
        this.logger = logger;
        // The conduit stays disabled until a comment is selected. The offset moves the editor
        // right by the icon size plus 5 DPI-scaled pixels and up by the icon size. For example,
        // with a 24 px icon and ScaleInt(5)=5 the offset is (29, -24).
        this.displayConduit = new CommentEditorDisplayConduit {
            Enabled = false,
            Offset = new Size(
                CommentRhinoObject.ScaledIconSize + RhinoWindows.Forms.Dpi.ScaleInt(5),
                -CommentRhinoObject.ScaledIconSize)
        };
        // Each animation frame position is reported through LocationChanged with z fixed at 0, so
        // the editor window moves with the shake.
        this.shakeAnimation = new CommentEditorShakeAnimation
        {
            PositionUpdater = (loc => LocationChanged?.Invoke(new DomainPoint3D(loc.X, loc.Y, 0)))
        };
        // The subscriptions last until Dispose.
        SubscribeEvents();
    }

    public void Dispose()
    {
        UnsubscribeEvents();
    }

    public event ICommentEditorPluginIntegration.BoardsChangedDelegate BoardsChanged;

    /// <summary>
    /// Pans the active viewport so the resized editor fits on screen. SizeChanged is raised exactly
    /// once on every path, including early exits and after a logged exception.
    /// </summary>
    public void ContentHeightChanged(Size newContentSize)
    {
        // When the conduit isn't drawing, don't try to pan; just forward the
        // new size.
        if (!commentEditorVisible || !displayConduit.Enabled)
        {
            SizeChanged?.Invoke(newContentSize);
            return;
        }

        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                SizeChanged?.Invoke(newContentSize);
                return;
            }

            var view = doc.Views.ActiveView;
            if (view is null)
            {
                SizeChanged?.Invoke(newContentSize);
                return;
            }

            var viewport = view.ActiveViewport;

            var anchor = displayConduit.Anchor;
            // The top-left comes from the conduit in screen pixels, and the bounds combine it with
            // the new content size.
            var topLeft = displayConduit.GetTopLeft(viewport);
            var commentBounds = new Rectangle(topLeft.X, topLeft.Y, newContentSize.Width, newContentSize.Height);

            if (PanViewportToShowComment(doc, viewport, anchor, commentBounds))
            {
                logger.LogTrace("ContentHeightChanged: panned viewport for commentBounds={Bounds}.", commentBounds);
                // The camera moved, so any drag waiting in the comment manager is cancelled.
                commentManager.CancelPendingDragForPan();
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to pan viewport to show comment editor.");
        }

        SizeChanged?.Invoke(newContentSize);
    }

    /// <summary>
    /// Creates or modifies the root comment of the one selected object. The method exits with a log
    /// unless the text is non-blank, there is an active document, and exactly one object is
    /// selected and it is a CommentRhinoObject.
    /// </summary>
    public void SendComment(string commentText)
    {
        if (string.IsNullOrWhiteSpace(commentText))
        {
            logger.LogError("The comment content is empty.");
            return;
        }

        var rhinoDoc = RhinoDoc.ActiveDoc;
        if (rhinoDoc is null)
        {
            logger.LogError("Rhino document is null.");
            return;
        }

        var selectedComments = rhinoDoc.Objects.GetSelectedObjects(false, false).ToList();
        if (selectedComments.Count != 1 ||
            selectedComments[0] is not CommentRhinoObject commentObject)
        {
            logger.LogError("There is no selected comment.");
            return;
        }

        var editingComment = commentsRepository.PluginFind(commentObject.Id);
        // No repository entry means a new comment. An entry without RootCommentId cannot be
        // edited.
        if (editingComment is not null && !editingComment.RootCommentId.HasValue)
        {
            logger.LogError("Unable to edit comment, no Zalsavex object ID.");
            return;
        }

        // A new comment gets a fresh id and the current user as author; an edited one keeps its id
        // and original author.
        var commentId = editingComment?.RootCommentId ?? Guid.NewGuid();
        var createdBy = editingComment?.RootComment?.CreatedBy ?? GetCurrentUserDisplayNameString();
        var units = rhinoDoc.GetDocUnits();
        // The object location is scaled into domain units using the document units.
        var point = commentObject.PointGeometry.Location.ToScaledDomainPoint(units);

        var comment = new DomainComment
        {
            ObjectId = commentId,
            TargetPoint = point,
            Content = commentText,
            CreatedBy = createdBy,
            ParentObjectId = streamingState.GeometryAsset.Id
        };

        streamingState.ProjectViewModel.SetSelectedCommentId(commentId);

        var view = rhinoDoc.Views.ActiveView;
        if (view is not null)
        {
            // Camera information is stored on the comment only when there is an active view;
            // otherwise the comment is sent without it.
            view.ActiveViewport.CaptureCommentCameraInformation(point, comment, units, logger);
        }
        else
        {
            logger.LogWarning("No active view found in Rhino document.");
        }

        var documentId = rhinoDoc.RuntimeSerialNumber;
        var rhinoId = commentObject.Id;
        // Existing replies are copied into the new RhinoComment; for a new comment this argument
        // is null.
        var rhinoComment = new RhinoComment(documentId, rhinoId, comment, editingComment?.Replies?.ToList());

        if (editingComment is null)
        {
            logger.LogInformation(
                "Comment created - {CommentId}. Project {ProjectId}, asset {AssetId}.",
                comment.ObjectId,
                streamingState.ProjectId,
                streamingState.GeometryAsset.Id);

            commentOperationScheduler.CreateCommentOnBackend(
                rhinoComment,
                streamingState.Project,
                streamingState.GeometryAsset.Id);
            return;
        }

        // The edit path passes the old entry along with the rebuilt one.
        commentOperationScheduler.ModifyCommentOnBackend(
            rhinoComment,
            editingComment,
            streamingState.Project,
            streamingState.GeometryAsset.Id);
    }

    /// <summary>
    /// Adds a reply under the selected comment's root. It needs an existing repository entry, and
    /// the reply gets a new id targeting the root comment's ObjectId.
    /// </summary>
    public void SendReply(string replyText)
    {
        if (string.IsNullOrWhiteSpace(replyText))
        {
            logger.LogError("The reply content is empty.");
            return;
        }

        var rhinoDoc = RhinoDoc.ActiveDoc;
        if (rhinoDoc is null)
        {
            logger.LogError("Rhino document is null.");
            return;
        }

        var selectedComments = rhinoDoc.Objects.GetSelectedObjects(false, false).ToList();
        if (selectedComments.Count != 1 ||
            selectedComments[0] is not CommentRhinoObject commentObject)
        {
            logger.LogError("There is no selected comment.");
            return;
        }

        var existingComment = commentsRepository.PluginFind(commentObject.Id);
        if (existingComment is null)
        {
            logger.LogError("Sending relies without root comment is not allowed.");
            return;
        }

        var replyComment = new DomainComment
        {
            ObjectId = Guid.NewGuid(),
            TargetObjectId = existingComment.RootComment.ObjectId,
            Content = replyText,
            CreatedBy = GetCurrentUserDisplayNameString(),
        };

        commentOperationScheduler.CreateReplyOnBackend(
            existingComment,
            replyComment,
            streamingState.Project,
            streamingState.GeometryAsset.Id);
    }

    /// <summary>
    /// Rebuilds one reply with new text. It keeps the reply's id and timestamps, and ModifiedBy and
    /// CreatedBy fall back to the current user only when null.
    /// </summary>
    public void EditReply(Guid replyId, string replyText)
    {
        if (string.IsNullOrWhiteSpace(replyText))
        {
            logger.LogError("The reply content is empty.");
            return;
        }

        var rhinoDoc = RhinoDoc.ActiveDoc;
        if (rhinoDoc is null)
        {
            logger.LogError("Rhino document is null.");
            return;
        }

        var selectedComments = rhinoDoc.Objects.GetSelectedObjects(false, false).ToList();
        if (selectedComments.Count != 1 ||
            selectedComments[0] is not CommentRhinoObject commentObject)
        {
            logger.LogError("There is no selected comment.");
            return;
        }

        var existingComment = commentsRepository.PluginFind(commentObject.Id);
        if (existingComment is null)
        {
            logger.LogError("Sending relies without root comment is not allowed.");
            return;
        }

        var existingReply = existingComment.Replies.FirstOrDefault(r => r.ObjectId == replyId);
        if (existingReply is null)
        {
            logger.LogWarning("Unable to find reply for current comment.");
            return;
        }

        var replyComment = new DomainComment
        {
            ObjectId = existingReply.ObjectId,
            TargetObjectId = existingComment.RootComment.ObjectId,
            Content = replyText,
            CreatedTimestamp = existingReply.CreatedTimestamp,
            ModifiedTimestamp = existingReply.ModifiedTimestamp,
            ModifiedBy = existingReply.ModifiedBy ?? GetCurrentUserDisplayNameString(),
            CreatedBy = existingReply.CreatedBy ?? GetCurrentUserDisplayNameString(),
        };

        commentOperationScheduler.ModifyReplyOnBackend(
            existingComment,
            replyComment,
            streamingState.Project,
            streamingState.GeometryAsset.Id);
    }

    /// <summary>
    /// Removes the Rhino object for a comment. It only logs when the repository entry is not a
    /// RhinoComment with a RhinoId.
    /// </summary>
    public void DeleteComment(Guid commentId)
    {
        logger.LogInformation("Comment deleted - {CommentId}.", commentId);
        if (commentsRepository.Find(commentId) is RhinoComment rhinoComment
            && rhinoComment.RhinoId.HasValue)
        {
            var doc = RhinoDoc.FromRuntimeSerialNumber(rhinoComment.DocumentId);
            if (doc is null)
            {
                logger.LogError("Unable to delete comment, no document for comment.");
                return;
            }
            var rhinoObject = doc.Objects.FindId(rhinoComment.RhinoId.Value);
            if (rhinoObject is null)
            {
                logger.LogError("Unable to delete comment, no object for comment.");
                return;
            }
            // The object is deselected before deletion.
            if (rhinoObject.IsSelected(false) is not 0)
            {
                rhinoObject.Select(false);
            }
            doc.Objects.Delete(rhinoObject);
            doc.Views.Redraw();
        }
    }

    public void SetHostHandle(nint hostHandle)
    {
        this.hostHandle = hostHandle;
    }

    public event ICommentEditorPluginIntegration.CommentChangedDelegate CommentChanged;
    public event ICommentEditorPluginIntegration.LocationChangedDelegate LocationChanged;
    public event ICommentEditorPluginIntegration.SizeChangedDelegate SizeChanged;
    public event ICommentEditorPluginIntegration.ParentWindowChangedDelegate ParentWindowChanged;
    public event ICommentEditorPluginIntegration.VisibilityChangedDelegate VisibilityChanged;

    /// <summary>
    /// Null is stored as empty so IsCommentEmpty sees a string.
    /// </summary>
    public void ReplyTextChanged(string text)
    {
        currentReplyText = text ?? string.Empty;
    }

    public void CommentTextChanged(string text)
    {
        currentCommentText = text ?? string.Empty;
    }

    /// <summary>
    /// Invoked after PurgeEmptyComments removes at least one object.
    /// </summary>
    internal Action DeleteEmptyCommentsAction
    {
        get;
        set;
    }

    /// <summary>
    /// If the open comment's object was handled by TryUnselectCommentToCloseEditor, returns false.
    /// Otherwise deselects every selected comment object in the active document and returns true.
    /// </summary>
    public bool Close()
    {
        if (pluginComment is null ||
           !TryUnselectCommentToCloseEditor(RhinoDoc.FromRuntimeSerialNumber(pluginComment.DocumentId), pluginComment))
        {
            RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false)
                .OfType<CommentRhinoObject>()
                .ForEach(c => c.Select(false));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Opens a comment chosen in the Noodle list by selecting its Rhino object.
    /// </summary>
    public void SelectCommentFromNoodle(Guid commentId)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            logger.LogError("Rhino document is null.");
            return;
        }

        if (commentId == Guid.Empty)
        {
            logger.LogDebug("Empty comment id.");
            return;
        }
        logger.LogInformation("Comment opened - {CommentId}. Source {Source}.", commentId, "Noodle");
        // Set before the lookup and reset if the lookup fails, so a missing comment does not
        // mislabel the next open.
        openingFromNoodle = true;

        if (commentsRepository.Find(commentId) is not RhinoComment rhinoComment)
        {
            openingFromNoodle = false;
            logger.LogError("Comment with id {Id} doesn't exists in the document.", commentId);
            return;
        }

        Guid? rhinoId = rhinoComment.RhinoId;
        if (!rhinoId.HasValue) return;

        var table = doc.Objects;
        // Selects only when the object is not already selected, replacing any other selection, so
        // an already open comment is not selected again.
        if (table.Find(rhinoId.Value) is CommentRhinoObject commentObject &&
            commentObject.IsSelected(false) is 0)
        {
            table.UnselectAll();
            table.Select(commentObject.Id);
            doc.Views.Redraw();
        }
    }

    /// <summary>
    /// Returns false only when the editor holds non-empty input and the dismiss guard refuses,
    /// shaking the editor and refocusing it. Otherwise returns true.
    /// </summary>
    public bool CanPlaceComment()
    {
        if (HasUnsavedEditorInput())
        {
            if (!activeCommentObserver.DismissGuard.ShouldDismiss())
            {
                shakeAnimation.Play();
                RestoreEditorFocus();
                return false;
            }
        }
        return true;
    }

    public void RefreshForNewComment()
    {
        // Leftover empty placements are purged before the editor closes.
        PurgeEmptyComments();
        if (commentEditorVisible)
        {
            CloseEditor();
        }
    }


    private void SubscribeEvents()
    {
        displayConduit.CommentLocationChanged += OnDisplayConduitCommentLocationChanged;
        commentsRepository.CommentChanged += OnRepositoryCommentChanged;
        commentsRepository.CommentsCleared += OnRepositoryCommentsCleared;

        // The dismiss guard is active only while either editor field has non-empty content.
        activeCommentObserver.GuardOn = () => HasUnsavedEditorInput();
        activeCommentObserver.Reselected = () => PurgeEmptyComments();
        activeCommentObserver.DismissGuardTriggered = () =>
        {
            shakeAnimation.Play();
            RestoreEditorFocus();
        };
        // A null selection closes the editor and purges empty placements. A selection opens the
        // editor in that comment document's active view.
        activeCommentObserver.Changed = (selectedComment) =>
        {
            if (selectedComment is null)
            {
                CloseEditor();
                PurgeEmptyComments();
                return;
            }

            HandleSingleSelectedComment(selectedComment, selectedComment.Document.Views.ActiveView);
        };
        // Keeps the conduit anchored to the comment point when the selected object moves, but only
        // while the editor is shown.
        activeCommentObserver.Updated = (selectedComment) =>
        {
            if (selectedComment is null || !commentEditorVisible)
                return;
            displayConduit.Anchor = selectedComment.PointGeometry.Location;
            selectedComment.Document.Views.Redraw();
        };
    }

    private void UnsubscribeEvents()
    {
        // The observer is disposed first so no selection callbacks fire during unsubscription.
        activeCommentObserver.Dispose();
        displayConduit.CommentLocationChanged -= OnDisplayConduitCommentLocationChanged;
        commentsRepository.CommentChanged -= OnRepositoryCommentChanged;
        commentsRepository.CommentsCleared -= OnRepositoryCommentsCleared;
    }

    /// <summary>
    /// Opens the editor for a selected comment object. commentId stays Guid.Empty when there is no
    /// entry or no root id, which also clears the view model's selection. The anchor is set before
    /// the conduit is enabled, the events are raised, and then focus is restored through the UI
    /// thread queue.
    /// </summary>
    private void HandleSingleSelectedComment(CommentRhinoObject commentObject, global::Rhino.Display.RhinoView view)
    {
        Guid commentId = Guid.Empty;
        if (commentsRepository.PluginFind(commentObject.Id) is RhinoComment rhinoComment)
        {
            pluginComment = rhinoComment;
            commentId = rhinoComment.RootCommentId ?? Guid.Empty;
        }
        streamingState.ProjectViewModel.SetSelectedCommentId(commentId);
        if (commentId != Guid.Empty)
        {
            if (openingFromNoodle)
            {
                openingFromNoodle = false;
            }
            else
            {
                logger.LogInformation("Comment opened - {CommentId}. Source {Source}.", commentId, "Cad");
            }
        }
        streamingState.RequestMentionableUsersRefresh();
        commentEditorVisible = true;
        var handle = view.Handle;
        displayConduit.Anchor = commentObject.PointGeometry.Location;
        ParentWindowChanged?.Invoke(handle);
        BoardsChanged?.Invoke(streamingState.ProjectViewModel.Boards);
        CommentChanged?.Invoke(pluginComment);
        displayConduit.Enable(view.ActiveViewport);
        VisibilityChanged?.Invoke(commentEditorVisible);
        commentObject.Document.Views.Redraw();
        RhinoApp.InvokeOnUiThread(new Action(RestoreEditorFocus));
    }

    /// <summary>
    /// Conduit position updates are ignored while the editor is hidden.
    /// </summary>
    private void OnDisplayConduitCommentLocationChanged(System.Drawing.Point point)
    {
        if (!commentEditorVisible) return;
        UpdateLocation(point);
    }

    /// <summary>
    /// Refreshes the editor only when the changed comment's object is among the selected objects of
    /// its document. A resolved comment is hidden instead when resolved comments are not shown. The
    /// view model's comment lists are updated in every case.
    /// </summary>
    private void OnRepositoryCommentChanged(object sender, CommentChangedEventArgs args)
    {
        var comment = args.Comment;
        if (comment is not RhinoComment pluginComment)
        {
            logger.LogError("Unknown type of comment changed in the repository.");
            return;
        }

        var doc = RhinoDoc.FromRuntimeSerialNumber(pluginComment.DocumentId);
        var currentSelectedComments = doc?.Objects.GetSelectedObjects(false, false) ?? Enumerable.Empty<RhinoObject>();
        if (currentSelectedComments.Count(o => o is CommentRhinoObject c &&
                                               c.Id == pluginComment.RhinoId) == 1)
        {
            this.pluginComment = pluginComment;
            if (!ShowResolvedComments &&
                pluginComment.RootComment?.Status == DomainCommentStatus.Resolved.ToString())
            {
                // RhinoId has a value here because it just matched a selected object's Id.
                doc.Objects.Hide(pluginComment.RhinoId.Value, true);
                doc.Views.Redraw();
            }
            else
            {
                CommentChanged?.Invoke(pluginComment);
            }
        }

        streamingState.ProjectViewModel.Comments = commentsRepository.Comments;
        streamingState.ProjectViewModel.CommentSources = commentsRepository.CommentSources;
    }

    private void OnRepositoryCommentsCleared(object sender, EventArgs e)
    {
        // Only Comments is reset; CommentSources keeps its last value.
        streamingState.ProjectViewModel.Comments = Enumerable.Empty<DomainComment>();
    }

    /// <summary>
    /// Falls back to a fixed label when no credentials or display name are available.
    /// </summary>
    private string GetCurrentUserDisplayNameString()
    {
        return userCredentialsProvider.GetUserCredentials()?.UserDisplayName ?? "(Zalsavex) Unknown Author";
    }

    /// <summary>
    /// Moves the camera in two stages and returns true if either stage moved it. In perspective
    /// views, when the comment lies on or on the positive side of the camera frame plane, the
    /// camera is moved along the frame normal by that distance plus 10% of the camera-target
    /// distance. Then a centering transform is applied if it is not the identity.
    /// </summary>
    private static bool PanViewportToShowComment(
        RhinoDoc rhinoDoc,
        global::Rhino.Display.RhinoViewport activeViewport,
        Point3d commentLocation,
        Rectangle commentBounds)
    {
        var wasClamped = false;

        if (activeViewport.IsPerspectiveProjection)
        {
            var originalCameraLocation = activeViewport.CameraLocation;
            activeViewport.GetCameraFrame(out var frame);

            var distanceAlongCameraLookVector = frame.DistanceTo(commentLocation);
            if (RhinoMath.EpsilonEquals(distanceAlongCameraLookVector, 0, RhinoMath.ZeroTolerance) ||
                distanceAlongCameraLookVector > 0)
            {
                // Worked example: a signed distance of 2 and a camera-target distance of 50 give
                // an offset of 5, so the camera moves 7 units along a unit normal.
                var cameraZoomFrameOffset = Math.Abs(originalCameraLocation.DistanceTo(activeViewport.CameraTarget)) * 0.1;
                var normalScalar = distanceAlongCameraLookVector + cameraZoomFrameOffset;
                var normalLength = frame.Normal.Length;
                // A zero-length normal is treated as length 1 to avoid dividing by zero.
                if (RhinoMath.EpsilonEquals(normalLength, 0, RhinoMath.ZeroTolerance))
                {
                    normalLength = 1.0;
                }
                var scalar = normalScalar / normalLength;
                var normal = frame.Normal * scalar;
                var newCameraLocation = frame.Origin + normal;
                activeViewport.SetCameraLocation(newCameraLocation, true);
                rhinoDoc.Views.Redraw();
                wasClamped = true;
            }
        }

        var xform = ViewportCommentCameraCenteringUtility.CalculateCenteringTransform(
            activeViewport,
            commentLocation,
            commentBounds);

        if (xform != Transform.Identity)
        {
            var newCameraLocation = activeViewport.CameraLocation;
            newCameraLocation.Transform(xform);
            activeViewport.SetCameraLocation(newCameraLocation, true);
            rhinoDoc.Views.Redraw();
            wasClamped = true;
        }

        return wasClamped;
    }

    /// <summary>
    /// Resets all editor state, including the text fields, and then raises VisibilityChanged(false)
    /// and CommentChanged(null).
    /// </summary>
    private void CloseEditor()
    {
        shakeAnimation.Cancel();
        streamingState.ProjectViewModel.SetSelectedCommentId(Guid.Empty);
        displayConduit.Disable();
        pluginComment = null;
        commentEditorVisible = false;
        currentReplyText = string.Empty;
        currentCommentText = string.Empty;
        VisibilityChanged?.Invoke(commentEditorVisible);
        CommentChanged?.Invoke(pluginComment);
    }

    /// <summary>
    /// Content is Tiptap JSON, so the text also counts as empty when its parsed document holds only
    /// whitespace.
    /// </summary>
    private static bool IsCommentEmpty(string content)
    {
        return string.IsNullOrWhiteSpace(content) ||
               TiptapNode.IsNullOrWhiteSpace(TiptapDocumentSerializer.FromJson(content, null));
    }

    private bool HasUnsavedEditorInput()
        => !IsCommentEmpty(currentReplyText) || !IsCommentEmpty(currentCommentText);

    /// <summary>
    /// Purges comment objects that have no repository entry or no root comment, meaning placed but
    /// never sent. Objects being transformed or already purging are skipped, and nothing is purged
    /// while a Rhino delete command runs.
    /// </summary>
    private void PurgeEmptyComments()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return;

        var purged = false;
        // The snapshot is taken with ToList because Purge changes the object table during the
        // loop.
        foreach (var obj in doc.Objects.Where(o => o is CommentRhinoObject).ToList())
        {
            if (commentManager.IsInTransform(obj.Id) || CommentManager.IsPurging(obj.Id))
                continue;

            var pluginComment = commentsRepository.PluginFind(obj.Id);
            if (pluginComment is null or { RootComment: null })
            {
                if (!RhinoCommandsStateTracker.InDeleteCommand)
                {
                    // CommentManager event handling is turned off around Purge so it does not
                    // react to this removal.
                    CommentManager.DisableHandlingEvents();
                    doc.Objects.Purge(obj);
                    CommentManager.EnableHandlingEvents();
                    purged = true;
                }
            }
        }

        if (purged)
        {
            logger.LogInformation("Comment place dismissed.");
            doc.Views.Redraw();
            DeleteEmptyCommentsAction?.Invoke();
        }
    }

    /// <summary>
    /// Returns false when there is no RhinoId or no document. Otherwise returns true, clearing the
    /// document's whole selection if the object is selected, even when the object is not found.
    /// </summary>
    private bool TryUnselectCommentToCloseEditor(RhinoDoc document, RhinoComment rhinoComment)
    {
        if (!rhinoComment.RhinoId.HasValue) return false;

        if (document is null)
        {
            logger.LogError("Comment document is null");
            return false;
        }
        var obj = document.Objects.FindId(rhinoComment.RhinoId.Value);
        if (obj is not null && obj.IsSelected(false) is not 0)
        {
            document.Objects.UnselectAll();
        }
        return true;
    }

    private void UpdateLocation(System.Drawing.Point newLocation)
    {
        // Keeps the shake animation starting from the editor's current position.
        shakeAnimation.Position = newLocation;
        LocationChanged?.Invoke(new DomainPoint3D(newLocation.X, newLocation.Y, 0));
    }

    private void RestoreEditorFocus()
    {
        if (hostHandle == IntPtr.Zero)
        {
            return;
        }

        NativeMethods.SetFocus(hostHandle);
    }
}
