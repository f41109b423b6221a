/*
 * Connects the shared comment editor to Rhino: it shows, positions and closes the editor as
 * comment point objects are selected, and it turns editor actions into backend operations. An
 * ActiveCommentObserver reports selection changes; a single selected comment opens the editor
 * through HandleSingleSelectedComment, and deselection closes it and purges comment objects that
 * never got a root comment. Editor actions such as send, reply, edit, status change and delete
 * read the selected CommentRhinoObject, find its RhinoComment in the repository and hand domain
 * objects to the operations scheduler. Repository change events flow back to the editor and the
 * project view model, and a display conduit anchors the editor to the comment point in the active
 * viewport.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Text.Tiptap;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.Proto;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Utilities;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Animations;
using Zalsavex.Plugin.Rhino.UI;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoWindows.Forms;
using Point = System.Drawing.Point;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
/// Implements ICommentEditorPluginIntegration by raising its events for position, size, parent
/// window, visibility, boards and the shown comment, and by translating calls from the editor into
/// document and backend changes.
/// </summary>
internal class RhinoCommentEditorPluginIntegration : ICommentEditorPluginIntegration
{
    /// <summary>
    /// Gets or sets the action that removes the empty comments from the document.
    /// </summary>
    internal Action? DeleteEmptyCommentsAction { get; set; }

    private readonly ILogger<RhinoCommentEditorPluginIntegration> logger;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly RhinoCommentsRepository commentsRepository;
    private readonly CommentManager commentManager;
    private readonly RhinoCommentOperationsScheduler commentOperationScheduler;
    private readonly CommentEditorDisplayConduit displayConduit;
    private readonly CommentEditorShakeAnimation shakeAnimation;
    private readonly ActiveCommentObserver activeCommentObserver = new();

    /// <summary>
    /// Native handle of the editor host window; while it is zero, RestoreEditorFocus does nothing.
    /// </summary>
    private nint hostHandle;
    /// <summary>
    /// True between HandleSingleSelectedComment and CloseEditor; it gates panning, conduit location
    /// updates and anchor updates on drag.
    /// </summary>
    private bool commentEditorVisible;
    /// <summary>
    /// Set when a comment is opened from the noodle so that HandleSingleSelectedComment skips its
    /// own "Cad" open log for that selection, then clears it.
    /// </summary>
    private bool openingFromNoodle;
    /// <summary>
    /// The comment currently shown in the editor, or null. It is set on selection and on repository
    /// updates for the selected comment, and cleared by CloseEditor; DeleteReply and Close work
    /// against it rather than against the current selection.
    /// </summary>
    private RhinoComment? pluginComment;
    /// <summary>
    /// Last reply text reported by the editor, kept so HasUnsavedEditorInput can tell whether
    /// closing would lose input; reset to empty on close.
    /// </summary>
    private string currentReplyText = string.Empty;
    private string currentCommentText = string.Empty;

    /// <summary>
    /// Read through PluginFacade on every access, so each use sees the current streaming state
    /// rather than a copy taken at construction.
    /// </summary>
    private static Streaming.RhinoStreamingState streamingState => PluginFacade.StreamingState;

    /// <inheritdoc />
    public bool ShowResolvedComments => streamingState.ProjectViewModel?.ShowResolvedComments ?? false;

    /// <inheritdoc />
    public event ICommentEditorPluginIntegration.BoardsChangedDelegate? BoardsChanged;

    /// <inheritdoc />
    public event ICommentEditorPluginIntegration.CommentChangedDelegate? CommentChanged;

    /// <inheritdoc />
    public event ICommentEditorPluginIntegration.LocationChangedDelegate? LocationChanged;

    /// <inheritdoc />
    public event ICommentEditorPluginIntegration.SizeChangedDelegate? SizeChanged;

    /// <inheritdoc />
    public event ICommentEditorPluginIntegration.ParentWindowChangedDelegate? ParentWindowChanged;

    /// <inheritdoc />
    public event ICommentEditorPluginIntegration.VisibilityChangedDelegate? VisibilityChanged;

    /// <summary>
    /// Wires up the conduit and the shake animation, then subscribes to conduit, repository and
    /// observer events; Dispose undoes those subscriptions.
    /// </summary>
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

        // The conduit starts disabled and is enabled only when a comment is selected. Its offset
        // places the editor to the right of the comment icon by the icon size plus five scaled
        // pixels, and raises it by one icon height.
        displayConduit = new CommentEditorDisplayConduit
        {
            Enabled = false,
            Offset = new Size(
                CommentRhinoObject.ScaledIconSize + Dpi.ScaleInt(5),
                -CommentRhinoObject.ScaledIconSize)
        };

        shakeAnimation = new CommentEditorShakeAnimation
        {
            PositionUpdater = p =>
            {
                // Each frame of the shake animation is forwarded as a screen position with Z set
                // to 0, so the editor moves with the animation.
                LocationChanged?.Invoke(new DomainPoint3D(p.X, p.Y, 0));
            }
        };

        SubscribeEvents();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        UnsubscribeEvents();
    }

    /// <inheritdoc />
    public void ContentHeightChanged(Size newContentSize)
    {
        // Panning is attempted only while the editor is open and anchored; in every case,
        // including errors and a missing document or view, SizeChanged is still raised exactly
        // once.
        if (commentEditorVisible && displayConduit.Enabled)
        {
            try
            {
                var rhinoDoc = RhinoDoc.ActiveDoc;
                if (rhinoDoc == null)
                {
                    SizeChanged?.Invoke(newContentSize);
                    return;
                }

                var activeView = rhinoDoc.Views.ActiveView;
                if (activeView == null)
                {
                    SizeChanged?.Invoke(newContentSize);
                    return;
                }

                var activeViewport = activeView.ActiveViewport;

                var anchor2D = displayConduit.Anchor;

                // TopLeft is relative to the anchor point in 2D viewport space
                var topLeft = displayConduit.GetTopLeft(activeViewport);

                // The comment's bounds in 2D viewport space
                var commentBounds = new Rectangle(topLeft.X, topLeft.Y, newContentSize.Width, newContentSize.Height);
                // The bounds use the new content size, so a taller editor that would run past the
                // viewport edge causes a pan.
                var panned = PanViewportToShowComment(rhinoDoc, activeViewport, anchor2D, commentBounds);
                if (panned)
                {
                    logger.LogTrace("ContentHeightChanged: panned viewport for commentBounds={Bounds}.", commentBounds);

                    // Panning mid-drag would shift the cursor's 3D world position under the
                    // existing drag offsets, producing 2D/3D mismatch. Cancel the pending drag
                    // so the next mouse-down starts fresh against the new viewport state.
                    commentManager.CancelPendingDragForPan();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to pan viewport to show comment editor.");
            }
        }

        SizeChanged?.Invoke(newContentSize);
    }

    /// <inheritdoc />
    public void SendComment(string commentText)
    {
        // Whitespace-only text is rejected before any lookup, so no object is created or modified
        // for it.
        if (string.IsNullOrWhiteSpace(commentText))
        {
            logger.LogError("The comment content is empty.");
            return;
        }

        var rhinoDoc = RhinoDoc.ActiveDoc;
        if (rhinoDoc == null)
        {
            logger.LogError("Rhino document is null.");
            return;
        }

        // Exactly one selected object, and it must be a comment point; a mixed or multiple
        // selection is treated as no comment.
        var selectedObjects = rhinoDoc.Objects.GetSelectedObjects(false, false).ToList();

        if (selectedObjects.Count != 1 || selectedObjects[0] is not CommentRhinoObject selectedCommentRhinoObject)
        {
            logger.LogError("There is no selected comment.");
            return;
        }

        var currentPluginComment = commentsRepository.PluginFind(selectedCommentRhinoObject.Id);
        // A repository entry without a RootCommentId cannot be modified because there is no
        // backend id to target.
        if (currentPluginComment != null && currentPluginComment.RootCommentId == null)
        {
            logger.LogError("Unable to edit comment, no Zalsavex object ID.");
            return;
        }

        // A comment with no repository entry is new and gets a fresh id; an existing one keeps its
        // root id and original author.
        var objectId = currentPluginComment?.RootCommentId ?? Guid.NewGuid();
        var currentUserDisplayName = currentPluginComment?.RootComment?.CreatedBy ?? GetCurrentUserDisplayNameString();
        var rhinoDocUnitSettings = rhinoDoc.GetDocUnits();
        // The point is converted with the document unit settings so the backend receives a scaled
        // location rather than raw model units.
        var targetScaledPoint =
            selectedCommentRhinoObject.PointGeometry.Location
                .ToScaledDomainPoint(rhinoDocUnitSettings);

        var commentZalsavexObject = new DomainComment
        {
            ObjectId = objectId,
            TargetPoint = targetScaledPoint,
            Content = commentText,
            CreatedBy = currentUserDisplayName,
            ParentObjectId = streamingState.GeometryAsset.Id,
        };
        // Marks the comment as selected in the project view model before the backend call is
        // queued.
        streamingState.ProjectViewModel.SetSelectedCommentId(objectId);

        var activeView = rhinoDoc.Views.ActiveView;
        if (activeView != null)
        {
            // Stores the active camera with the comment so the view can be associated with it;
            // when there is no active view, the comment is still sent without it.
            activeView.ActiveViewport.CaptureCommentCameraInformation(
                targetScaledPoint,
                commentZalsavexObject,
                rhinoDocUnitSettings,
                logger);
        }
        else
            logger.LogWarning("No active view found in Rhino document.");

        var rhinoDocId = rhinoDoc.RuntimeSerialNumber;

        // Any existing replies are copied into the new RhinoComment so a modification of the root
        // text does not drop them.
        var pluginCommentForRepository = new RhinoComment(
            rhinoDocId,
            selectedCommentRhinoObject.Id,
            commentZalsavexObject,
            currentPluginComment?.Replies?.ToList());
        // The absence of a repository entry decides between create and modify; modify also
        // receives the previous RhinoComment so the scheduler has both states.
        if (currentPluginComment == null)
        {
            logger.LogInformation("Comment created - {CommentId}. Project {ProjectId}, asset {AssetId}.",
                commentZalsavexObject.ObjectId, streamingState.ProjectId, streamingState.GeometryAsset.Id);
            commentOperationScheduler.CreateCommentOnBackend(
                pluginCommentForRepository,
                streamingState.Project,
                streamingState.GeometryAsset.Id);
        }
        else
        {
            commentOperationScheduler.ModifyCommentOnBackend(
                pluginCommentForRepository,
                currentPluginComment,
                streamingState.Project,
                streamingState.GeometryAsset.Id);
        }
    }

    /// <inheritdoc />
    public void SendReply(string replyText)
    {
        if (string.IsNullOrWhiteSpace(replyText))
        {
            this.logger.LogError("The reply content is empty.");
            return;
        }

        var rhinoDoc = RhinoDoc.ActiveDoc;
        if (rhinoDoc == null)
        {
            this.logger.LogError("Rhino document is null.");
            return;
        }

        var selectedObjects = rhinoDoc.Objects.GetSelectedObjects(false, false).ToList();

        if (selectedObjects.Count != 1 || selectedObjects[0] is not CommentRhinoObject selectedCommentRhinoObject)
        {
            this.logger.LogError("There is no selected comment.");
            return;
        }

        // Replies attach to the root comment's ObjectId, so a selected comment point with no
        // repository entry cannot take a reply.
        var currentPluginComment = this.commentsRepository.PluginFind(selectedCommentRhinoObject.Id);
        if (currentPluginComment == null)
        {
            this.logger.LogError("Sending relies without root comment is not allowed.");
            return;
        }

        // New replies always get a fresh id and the current user as author; timestamps are left
        // unset here.
        var newDomainReply = new DomainComment
        {
            ObjectId = Guid.NewGuid(),
            TargetObjectId = currentPluginComment.RootComment.ObjectId,
            Content = replyText,
            CreatedBy = this.GetCurrentUserDisplayNameString(),
        };

        this.commentOperationScheduler.CreateReplyOnBackend(
            currentPluginComment,
            newDomainReply,
            streamingState.Project,
            streamingState.GeometryAsset.Id);
    }

    /// <summary>
    /// Finds the reply by id among the selected comment's replies and schedules a modification that
    /// keeps its id and timestamps and replaces only its content.
    /// </summary>
    public void EditReply(Guid replyId, string replyText)
    {
        if (string.IsNullOrWhiteSpace(replyText))
        {
            logger.LogError("The reply content is empty.");
            return;
        }

        var rhinoDoc = RhinoDoc.ActiveDoc;
        if (rhinoDoc == null)
        {
            logger.LogError("Rhino document is null.");
            return;
        }

        var selectedObjects = rhinoDoc.Objects.GetSelectedObjects(false, false).ToList();

        if (selectedObjects.Count != 1 || selectedObjects[0] is not CommentRhinoObject selectedCommentRhinoObject)
        {
            logger.LogError("There is no selected comment.");
            return;
        }

        var currentPluginComment = commentsRepository.PluginFind(selectedCommentRhinoObject.Id);
        if (currentPluginComment == null)
        {
            logger.LogError("Sending relies without root comment is not allowed.");
            return;
        }

        // Get existing reply
        var currentReply = currentPluginComment
            .Replies
            .FirstOrDefault(r => r.ObjectId == replyId);
        if (currentReply == null)
        {
            logger.LogWarning("Unable to find reply for current comment.");
            return;
        }

        // Update existing reply
        var newDomainReply = new DomainComment
        {
            ObjectId = currentReply.ObjectId,
            TargetObjectId = currentPluginComment.RootComment.ObjectId,
            Content = replyText,
            CreatedTimestamp = currentReply.CreatedTimestamp,
            ModifiedTimestamp = currentReply.ModifiedTimestamp,
            ModifiedBy = currentReply.ModifiedBy ?? GetCurrentUserDisplayNameString(),
            CreatedBy = currentReply.CreatedBy ?? GetCurrentUserDisplayNameString(),
        };

        commentOperationScheduler.ModifyReplyOnBackend(
            currentPluginComment,
            newDomainReply,
            streamingState.Project,
            streamingState.GeometryAsset.Id);
    }

    /// <inheritdoc />
    public void SetCommentStatus(Guid commentId, DomainCommentStatus status)
    {
        // Looks the comment up by its backend id, not by its Rhino object id.
        var pluginComment = this.commentsRepository.Find(commentId);
        if (pluginComment != null)
        {
            if (pluginComment is RhinoComment rhinoComment)
            {
                // The clone is taken before the status is written, so the scheduler receives the
                // changed comment and a copy of its previous state.
                var newPluginComment = rhinoComment.Clone();
                pluginComment.RootComment.Status = status.ToString();

                // Falls back to the geometry asset as parent when the root comment has no parent
                // id.
                var parentId = pluginComment.RootComment?.ParentObjectId ?? streamingState.GeometryAsset.Id;
                this.commentOperationScheduler.ModifyCommentOnBackend(
                    pluginComment,
                    newPluginComment,
                    streamingState.Project,
                    parentId);

                // Works in the document the comment belongs to, which may differ from the active
                // document.
                var rhinoDoc = RhinoDoc.FromRuntimeSerialNumber(rhinoComment.DocumentId);
                if (rhinoComment.RhinoId != null)
                {
                    if (rhinoDoc.Objects.FindId(rhinoComment.RhinoId.Value) is CommentRhinoObject rhinoObject)
                    {
                        var isResolved = status == DomainCommentStatus.Resolved;
                        // The status is also stored on the point object so its display can reflect
                        // resolved state.
                        rhinoObject.IsResolved = isResolved;
                        rhinoObject.CommitChanges();

                        // A resolved comment is hidden when resolved comments are filtered out;
                        // the comment is first deselected so the editor closes instead of staying
                        // on a hidden point. Every other case shows the object.
                        if (isResolved && !ShowResolvedComments)
                        {
                            TryUnselectCommentToCloseEditor(rhinoDoc, rhinoComment);
                            rhinoDoc.Objects.Hide(rhinoComment.RhinoId.Value, true);
                        }
                        else
                        {
                            rhinoDoc.Objects.Show(rhinoComment.RhinoId.Value, true);
                        }

                        rhinoDoc.Views.Redraw();
                    }
                }

                logger.LogInformation(
                    "Comment status changed - {Status}. Comment {CommentId}.",
                    status, commentId);
                return;
            }
        }

        logger.LogError("Comment with id {Id} doesn't exist in the document.", commentId);
    }

    /// <inheritdoc />
    public void DeleteComment(Guid commentId)
    {
        // Only comments that have a Rhino object are removed from the document; for others, after
        // the log entry, the call does nothing.
        logger.LogInformation("Comment deleted - {CommentId}.", commentId);
        var pluginComment = this.commentsRepository.Find(commentId);

        if (pluginComment is RhinoComment rhinoComment && rhinoComment.RhinoId != null)
        {
            var rhinoDoc = RhinoDoc.FromRuntimeSerialNumber(rhinoComment.DocumentId);
            if (rhinoDoc == null)
            {
                this.logger.LogError("Unable to delete comment, no document for comment.");
                return;
            }

            var rhinoObject = rhinoDoc.Objects.FindId(rhinoComment.RhinoId.Value);
            if (rhinoObject == null)
            {
                this.logger.LogError("Unable to delete comment, no Rhino object for comment.");
                return;
            }

            // The object is deselected before deletion so selection-driven handlers close the
            // editor against a live object.
            if (rhinoObject.IsSelected(false) > 0)
                rhinoObject.Select(false);

            rhinoDoc.Objects.Delete(rhinoObject);
            rhinoDoc.Views.Redraw();
        }
    }

    /// <inheritdoc />
    public void DeleteReply(Guid replyId)
    {
        // Searches only the replies of the comment the editor is showing, so a reply id from
        // another comment is reported as missing.
        var replyToDelete = this.pluginComment?.Replies.FirstOrDefault(r => r.ObjectId == replyId);
        if (this.pluginComment != null && replyToDelete != null)
        {
            var parentId = this.pluginComment.RootComment?.ParentObjectId ?? streamingState.GeometryAsset.Id;
            this.commentOperationScheduler.DeleteReplyOnBackend(
                this.pluginComment,
                replyToDelete,
                streamingState.Project,
                parentId);
            return;
        }

        this.logger.LogError("Reply with id {Id} doesn't exist in the current comment.", replyId);
    }

    /// <inheritdoc />
    public void SetHostHandle(nint hostHandle)
    {
        this.hostHandle = hostHandle;
    }

    /// <summary>
    /// Gets called when the reply text state in the web plugin has changed.
    /// </summary>
    public void ReplyTextChanged(string text)
    {
        // Null from the editor is stored as empty so the emptiness check never gets null.
        this.currentReplyText = text ?? string.Empty;
    }

    /// <summary>
    /// Gets called when the comment text state in the web plugin has changed.
    /// </summary>
    public void CommentTextChanged(string text)
    {
        this.currentCommentText = text ?? string.Empty;
    }

    /// <summary>
    /// <para>Close editor by un-selecting current comment.</para>
    /// </summary>
    public bool Close()
    {
        // If the current comment is selected
        if (this.pluginComment != null
            && this.TryUnselectCommentToCloseEditor(
                RhinoDoc.FromRuntimeSerialNumber(this.pluginComment.DocumentId),
                this.pluginComment))
            return false;

        // If another comment is selected - this editor shouldn't be visible.
        RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false)
            .OfType<CommentRhinoObject>()
            .ForEach(c => c.Select(false));

        return true;
    }

    /// <inheritdoc />
    public void SelectCommentFromNoodle(Guid commentId)
    {
        // Selects the comment's point object in the active document, which opens the editor
        // through the observer; nothing changes if it is already selected.
        var rhinoDoc = RhinoDoc.ActiveDoc;
        if (rhinoDoc == null)
        {
            logger.LogError("Rhino document is null.");
            return;
        }

        // An empty id means no comment, so no selection is attempted.
        if (commentId == Guid.Empty)
        {
            logger.LogDebug("Empty comment id.");
            return;
        }

        logger.LogInformation("Comment opened - {CommentId}. Source {Source}.", commentId, "Noodle");
        // The flag is raised before the lookup so the selection below is logged as a noodle open.
        // It is cleared again on each failure path before returning.
        openingFromNoodle = true;

        var rhinoComment = commentsRepository.Find(commentId) as RhinoComment;
        if (rhinoComment == null)
        {
            openingFromNoodle = false;
            logger.LogError("Comment with id {Id} doesn't exists in the document.", commentId);
            return;
        }

        if (rhinoComment.RhinoId is { } rhinoCommentId)
        {
            if (rhinoDoc.Objects.Find(rhinoCommentId) is CommentRhinoObject commentRhinoObject
                && commentRhinoObject.IsSelected(false) <= 0)
            {
                // Clears all other selections first so the observer sees exactly one selected
                // comment.
                rhinoDoc.Objects.UnselectAll();
                rhinoDoc.Objects.Select(commentRhinoObject.Id);
                rhinoDoc.Views.Redraw();
            }
        }
    }

    /// <inheritdoc />
    public bool CanPlaceComment()
    {
        // Placement is blocked only when the editor holds unsaved text and the dismiss guard does
        // not allow dismissal; the user then gets a shake and focus back in the editor.
        if (HasUnsavedEditorInput() && !activeCommentObserver.DismissGuard.ShouldDismiss())
        {
            shakeAnimation.Play();
            RestoreEditorFocus();
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    public void RefreshForNewComment()
    {
        // Empty comment points are purged first, then an open editor is closed, so the new comment
        // starts without a leftover editor.
        PurgeEmptyComments();
        if (commentEditorVisible)
            CloseEditor();
    }

    /// <summary>
    /// Connects the observer callbacks to this class. Selection of one comment opens the editor,
    /// deselection closes it and purges empty points, and drags move the anchor. Unsaved editor
    /// text arms the dismiss guard.
    /// </summary>
    private void SubscribeEvents()
    {
        this.displayConduit.CommentLocationChanged += OnDisplayConduitCommentLocationChanged;
        this.commentsRepository.CommentChanged += OnRepositoryCommentChanged;
        this.commentsRepository.CommentsCleared += OnRepositoryCommentsCleared;
        this.activeCommentObserver.GuardOn = HasUnsavedEditorInput;
        this.activeCommentObserver.Reselected = PurgeEmptyComments;
        this.activeCommentObserver.DismissGuardTriggered = () =>
        {
            shakeAnimation.Play();
            RestoreEditorFocus();
        };
        // Receives the single selected comment object, or null when none is selected.
        this.activeCommentObserver.Changed = c =>
        {
            if (c == null)
            {
                // Unselected
                CloseEditor();
                // Delete the comment, on which it was last shown, if it is empty now.
                PurgeEmptyComments();
                return;
            }

            HandleSingleSelectedComment(c, c.Document.Views.ActiveView);
        };
        // Called when the active comment object changes in place; ignored when the editor is
        // closed.
        this.activeCommentObserver.Updated = c =>
        {
            if (c == null)
                return;
            if (!this.commentEditorVisible)
                return;

            // Comment was dragged, update anchor point.
            displayConduit.Anchor = ((PointObject)c).PointGeometry.Location;
            c.Document.Views.Redraw();
        };
    }

    private void UnsubscribeEvents()
    {
        // The observer is disposed along with its callbacks; the other handlers are detached with
        // -= so they stop firing into this instance.
        this.activeCommentObserver.Dispose();
        this.displayConduit.CommentLocationChanged -= OnDisplayConduitCommentLocationChanged;
        this.commentsRepository.CommentChanged -= OnRepositoryCommentChanged;
        this.commentsRepository.CommentsCleared -= OnRepositoryCommentsCleared;
    }

    /// <summary>
    /// Opens the editor for one selected comment object. A point with no repository entry, such as
    /// one just placed, leaves the id empty and pluginComment unchanged.
    /// </summary>
    private void HandleSingleSelectedComment(CommentRhinoObject commentObject, RhinoView view)
    {
        var commentId = Guid.Empty;
        if (this.commentsRepository.PluginFind(commentObject.Id) is RhinoComment rhinoComment)
        {
            this.pluginComment = rhinoComment;
            commentId = rhinoComment.RootCommentId.GetValueOrDefault();
        }

        streamingState.ProjectViewModel.SetSelectedCommentId(commentId);

        // The noodle flag is consumed here so the open is logged once, with the correct source.
        if (commentId != Guid.Empty)
        {
            if (this.openingFromNoodle)
                this.openingFromNoodle = false;
            else
                this.logger.LogInformation(
                    "Comment opened - {CommentId}. Source {Source}.",
                    commentId, "Cad");
        }

        // Fetch current board mentionable users.
        streamingState.RequestMentionableUsersRefresh();

        // The visible flag and anchor are set before the events and before the conduit is enabled,
        // so location callbacks triggered by enabling are not ignored. The editor is given its
        // parent window, boards and comment before it is made visible.
        this.commentEditorVisible = true;
        var parentWindowHandle = view.Handle;
        displayConduit.Anchor = commentObject.PointGeometry.Location;
        ParentWindowChanged?.Invoke(parentWindowHandle);
        BoardsChanged?.Invoke(streamingState.ProjectViewModel.Boards);
        CommentChanged?.Invoke(this.pluginComment);
        displayConduit.Enable(view.ActiveViewport);
        VisibilityChanged?.Invoke(this.commentEditorVisible);

        commentObject.Document.Views.Redraw();

        // Focus is restored through a queued UI-thread call so it runs after the current selection
        // handling has finished.
        RhinoApp.InvokeOnUiThread(new Action(RestoreEditorFocus));
    }

    private void OnDisplayConduitCommentLocationChanged(Point point)
    {
        // Conduit positions are ignored while the editor is closed so a hidden editor is not
        // moved.
        if (!this.commentEditorVisible)
            return;

        UpdateLocation(point);
    }

    private void OnRepositoryCommentChanged(object? sender, CommentChangedEventArgs args)
    {
        // Only RhinoComment entries are handled; any other type is logged and skipped entirely,
        // including the view model refresh.
        var pluginCommentFromArgs = args.Comment;
        if (pluginCommentFromArgs is not RhinoComment pluginComment)
        {
            logger.LogError("Unknown type of comment changed in the repository.");
            return;
        }

        var rhinoDoc = RhinoDoc.FromRuntimeSerialNumber(pluginComment.DocumentId);
        var selectedObjects = rhinoDoc?
            .Objects
            .GetSelectedObjects(false, false) ?? Enumerable.Empty<RhinoObject>();
        // Counts selected comment points whose id matches this comment's Rhino object; a count of
        // 1 means the changed comment is the one in the editor.
        var selectedCommentsCount = selectedObjects
            .Count(o => o is CommentRhinoObject rhinoComment &&
                        rhinoComment.Id == pluginComment.RhinoId);
        if (selectedCommentsCount == 1)
        {
            this.pluginComment = pluginComment;

            // A comment that became resolved while resolved comments are hidden has its point
            // hidden instead of being pushed to the editor.
            if (!this.ShowResolvedComments
                && pluginComment.RootComment?.Status
                == DomainCommentStatus.Resolved.ToString())
            {
                rhinoDoc.Objects.Hide(pluginComment.RhinoId.Value, true);
                rhinoDoc.Views.Redraw();
            }
            else
            {
                CommentChanged?.Invoke(pluginComment);
            }
        }

        // The view model lists are refreshed on every handled change, whether or not the comment
        // is selected.
        streamingState.ProjectViewModel.Comments = this.commentsRepository.Comments;
        streamingState.ProjectViewModel.CommentSources = this.commentsRepository.CommentSources;
    }

    private void OnRepositoryCommentsCleared(object? sender, EventArgs e)
    {
        streamingState.ProjectViewModel.Comments = Enumerable.Empty<DomainComment>();
    }

    private string GetCurrentUserDisplayNameString()
    {
        // Falls back to a fixed placeholder name when no credentials or display name are
        // available.
        return this.userCredentialsProvider.GetUserCredentials()?.UserDisplayName
               ?? "(Zalsavex) Unknown Author";
    }

    /// <summary>
    /// <para>Centers the viewport camera on the comment, but only if the comment is outside the current view.</para>
    /// </summary>
    /// <returns><see langword="True"/> if the viewport was panned, <see langword="false"/> otherwise.</returns>
    private static bool PanViewportToShowComment(
        RhinoDoc rhinoDoc,
        RhinoViewport activeViewport,
        Point3d commentLocation,
        Rectangle commentBounds)
    {
        // Tracks whether either step moved the camera, so the caller knows whether a pending drag
        // must be cancelled.
        var viewportModified = false;
        // Tolerance used for the near-zero checks on the plane distance and normal length below.
        const double epsilon = 2.3283064365386963e-10;

        // For perspective projection, adjust the view to prevent objects from being in front of the camera's plane.
        // Unlike parallel projection, perspective view pans by moving the view (but keeping the same target).
        if (activeViewport.IsPerspectiveProjection)
        {
            var cameraLocation = activeViewport.CameraLocation;
            activeViewport.GetCameraFrame(out var cameraFrame);

            // Signed distance of the comment from the camera frame plane; zero or positive means
            // the comment lies on the plane or on the side the frame treats as ahead of it.
            var distanceFromCameraPlane = cameraFrame.DistanceTo(commentLocation);
            if (RhinoMath.EpsilonEquals(distanceFromCameraPlane, 0, epsilon) ||
                distanceFromCameraPlane > 0) // Comment is somewhere at or above the camera plane
            {
                var distanceFromCameraLocation = Math.Abs(cameraLocation.DistanceTo(activeViewport.CameraTarget));
                var epsilonDistance = distanceFromCameraLocation * 0.1; // 10% of the distance from the camera location to the camera target.
                // Moves the camera by the distance plus a 10% margin of the camera-to-target
                // distance. For example, a distance of 5 and a camera-to-target distance of 100
                // give a margin of 10 and a move of 15.
                var neededDistance = distanceFromCameraPlane + epsilonDistance;
                // Compute camera target position
                var planeNormal = cameraFrame.Normal;
                var normalLength = planeNormal.Length;
                // A near-zero normal length is replaced by 1 so the division below cannot blow up.
                if (RhinoMath.EpsilonEquals(normalLength, 0, epsilon))
                    normalLength = 1.0;
                var targetDistance = neededDistance / normalLength;
                var vectorToMove = planeNormal * targetDistance;
                var newCameraLocation = cameraFrame.Origin + vectorToMove;

                activeViewport.SetCameraLocation(newCameraLocation, true);

                rhinoDoc.Views.Redraw();
                viewportModified = true;
            }
        }

        var transform = ViewportCommentCameraCenteringUtility.CalculateCenteringTransform(
            activeViewport, commentLocation, commentBounds);
        // The centering transform is the identity when the comment bounds already fit, so the
        // camera moves only when the comment is off screen.
        if (transform != Transform.Identity)
        {
            // Applies the transform to the current camera location, which already includes any
            // perspective move made above.
            var newCameraPosition = activeViewport.CameraLocation;
            newCameraPosition.Transform(transform);
            activeViewport.SetCameraLocation(newCameraPosition, true);

            rhinoDoc.Views.Redraw();
            viewportModified = true;
        }

        return viewportModified;
    }

    /// <summary>
    /// <para>Closes the comment editor window and clears the current comment object.</para>
    /// </summary>
    private void CloseEditor()
    {
        // The shake is cancelled first so no animation frame moves a closed editor. State is
        // cleared before the events, so listeners see it closed with a null comment.
        this.shakeAnimation.Cancel();
        streamingState.ProjectViewModel.SetSelectedCommentId(Guid.Empty);
        this.displayConduit.Disable();
        this.pluginComment = null;
        this.commentEditorVisible = false;
        this.currentReplyText = string.Empty;
        this.currentCommentText = string.Empty;
        VisibilityChanged?.Invoke(this.commentEditorVisible);
        CommentChanged?.Invoke(this.pluginComment);
    }

    /// <summary>
    /// <para>Deletes comment objects with empty root comment.</para>
    /// </summary>
    private void PurgeEmptyComments()
    {
        var document = RhinoDoc.ActiveDoc;
        if (document == null) return;

        var objectsDeleted = false;
        // The list is copied first because purging changes the object table during the loop.
        foreach (var rhinoObject in document
                     .Objects
                     .Where(o => o is CommentRhinoObject)
                     .ToList())
        {
            // Points that are being moved or already being purged are skipped so they are not
            // removed in the middle of those operations.
            if (this.commentManager.IsInTransform(rhinoObject.Id))
                continue;

            if (CommentManager.IsPurging(rhinoObject.Id))
                continue;

            // Delete comments with no content
            var pluginComment = commentsRepository.PluginFind(rhinoObject.Id);
            // Points whose repository entry has a root comment are kept; only points with no entry
            // or no root comment are removed.
            if (pluginComment != null
                && pluginComment.RootComment != null)
                continue;

            // Temporary fix - sub-commands of the 'Delete' command receive no 'EndCommand' event,
            // so the comment isn't deleted.
            if (RhinoCommandsStateTracker.InDeleteCommand)
                continue;

            // Event handling in CommentManager is turned off around the purge so removing the
            // point is not handled as a user deletion, then turned back on.
            CommentManager.DisableHandlingEvents();
            document.Objects.Purge(rhinoObject);
            CommentManager.EnableHandlingEvents();

            objectsDeleted = true;
        }

        // Redraw and the callback happen once, after the loop, and only if at least one point was
        // removed.
        if (objectsDeleted)
        {
            this.logger.LogInformation("Comment place dismissed.");
            document.Views.Redraw();
            DeleteEmptyCommentsAction?.Invoke();
        }
    }

    /// <summary>
    /// <para>Try to unselect the comment to close the editor window.</para>
    /// </summary>
    /// <param name="document"><see cref="RhinoDoc"/> to get the rhino object from.</param>
    /// <param name="rhinoComment"><see cref="RhinoObject"/></param>
    /// <returns><see langword="True"/> if the comment has a Rhino object id and a document, <see langword="false"/> otherwise.</returns>
    private bool TryUnselectCommentToCloseEditor(RhinoDoc document, RhinoComment rhinoComment)
    {
        // Returns true as soon as the comment has a Rhino id and the document exists, whether or
        // not anything was selected; UnselectAll clears the whole selection, not just this
        // comment.
        if (rhinoComment.RhinoId != null)
        {
            if (document == null)
            {
                this.logger.LogError("Comment document is null");
                return false;
            }

            var rhinoObject = document.Objects.FindId(rhinoComment.RhinoId.Value);
            if (rhinoObject != null && rhinoObject.IsSelected(false) > 0)
                document.Objects.UnselectAll();

            return true;
        }

        return false;
    }

    private void UpdateLocation(Point newLocation)
    {
        // The shake animation starts from the latest position, so a later shake oscillates around
        // where the editor is now.
        shakeAnimation.Position = newLocation;
        LocationChanged?.Invoke(new DomainPoint3D(
            newLocation.X,
            newLocation.Y,
            0));
    }

    /// <summary>
    /// <para>Restores keyboard focus to the comment editor's host window.</para>
    /// </summary>
    private void RestoreEditorFocus()
    {
        if (hostHandle == IntPtr.Zero)
            return;

        // Win32 SetFocus moves keyboard focus to the host window so typing goes back to the
        // editor.
        NativeMethods.SetFocus(hostHandle);
    }

    /// <summary>
    /// <para>Returns true if the comment content serializes to an empty Tiptap document
    /// (e.g., only empty paragraphs, no embedded nodes).</para>
    /// </summary>
    private static bool IsCommentEmpty(string? content)
    {
        // Content is Tiptap JSON; blank strings count as empty without parsing, and otherwise the
        // parsed document must contain only whitespace nodes to count as empty.
        if (string.IsNullOrWhiteSpace(content))
            return true;
        var doc = TiptapDocumentSerializer.FromJson(content);
        return TiptapNode.IsNullOrWhiteSpace(doc);
    }

    /// <summary>
    /// Returns true if either the new comment editor or the reply editor has text -
    /// i.e. the user has in-progress input that would be lost if the editor closed.
    /// </summary>
    private bool HasUnsavedEditorInput()
    {
        // Either editor holding non-empty content is enough; both must be empty for closing to
        // lose nothing.
        return !IsCommentEmpty(currentReplyText) || !IsCommentEmpty(currentCommentText);
    }
}
