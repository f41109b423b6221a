/*
 * Manages the comments of one Revit document. It turns a user's pick into a new comment. It passes
 * creates, edits, deletes and status changes of comments and replies to an operations scheduler,
 * which updates graphics and the backend. It also keeps the Noodle view model's comment list in
 * step. The repository holds the RevitComment objects, and every lookup goes through it. The
 * document state supplies the project, published sheets, geometry asset and units. The constructor
 * attaches repository and visibility handlers that stay attached until Dispose. Visibility changes
 * are handled by raising an external event instead of touching graphics inside the event handler.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.UI.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Comments
{
    // Handles comments in the model.
    internal class CommentsManager : IDisposable
    {
        private readonly ILogger<CommentsManager> logger;
        private readonly Document revitDocument;
        private readonly ICommentGraphicsManager commentGraphicsManager;
        private readonly DocumentState documentState;
        private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;
        /// <summary>
        /// Holds the RevitComment entries that TryGetComment looks up by id; its change and clear
        /// events trigger a Noodle refresh.
        /// </summary>
        private readonly RevitCommentsRepository repository;
        /// <summary>
        /// Graphic and backend changes are queued here rather than applied directly by this class,
        /// except for the inline re-registration before picking.
        /// </summary>
        private readonly RevitCommentOperationsScheduler operationsScheduler;
        private readonly IUserCredentialsProvider userCredentialsProvider;
        private readonly ICommentsVisibilitySource visibilitySource;
        /// <summary>
        /// Created once per manager; the visibility handlers pass their work to it as a lambda.
        /// </summary>
        private readonly ActionExternalEvent actionExternalEvent;
        private readonly ModalsHelper modalsHelper;

        /// <summary>
        /// Returns the repository's sequence as it is; SendCommentsToNoodle assigns this same
        /// sequence to the view model.
        /// </summary>
        public IEnumerable<DomainComment> DomainComments => repository.Comments;

        /// <summary>
        /// Every dependency is null-checked before it is stored, so a missing one fails
        /// construction before any event is subscribed.
        /// </summary>
        public CommentsManager(Document revitDocument, DocumentState documentState,
            IRevitCommentEditorIntegration revitCommentEditorIntegration, RevitCommentsRepository repository, RevitCommentOperationsScheduler operationsScheduler,
            ICommentGraphicsManager commentGraphicsManager, ICommentsVisibilitySource visibilitySource,
            ModalsHelper modalsHelper,
            IUserCredentialsProvider userCredentialsProvider,
            ILogger<CommentsManager> logger)
        {
            this.revitDocument = revitDocument.ThrowIfNull(nameof(revitDocument));
            this.documentState = documentState.ThrowIfNull(nameof(documentState));
            this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull(nameof(revitCommentEditorIntegration));
            this.repository = repository.ThrowIfNull(nameof(repository));
            this.operationsScheduler = operationsScheduler.ThrowIfNull(nameof(operationsScheduler));
            this.userCredentialsProvider = userCredentialsProvider.ThrowIfNull(nameof(userCredentialsProvider));
            this.commentGraphicsManager = commentGraphicsManager.ThrowIfNull(nameof(commentGraphicsManager));
            this.visibilitySource = visibilitySource.ThrowIfNull(nameof(visibilitySource));
            this.modalsHelper = modalsHelper.ThrowIfNull(nameof(modalsHelper));
            this.logger = logger.ThrowIfNull(nameof(logger));

            actionExternalEvent = new ActionExternalEvent();

            // Subscribe to repository events
            this.repository.CommentChanged += OnRepositoryCommentChanged;
            this.repository.CommentsCleared += OnRepositoryCommentsCleared;

            // Subscribe to visibility events
            this.visibilitySource.VisibilityChanged += OnVisibilityChanged;
            this.visibilitySource.ShowResolvedCommentsChanged += OnShowResolvedCommentsChanged;

            logger.LogDebug("CommentsManager started for document {Title}.", revitDocument.Title);
        }

        /// <summary>
        /// Detaches only the four handlers the constructor attached; after this, repository and
        /// visibility events no longer refresh Noodle or graphics.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribe from repository events
            repository.CommentChanged -= OnRepositoryCommentChanged;
            repository.CommentsCleared -= OnRepositoryCommentsCleared;

            // Unsubscribe from visibility events
            visibilitySource.VisibilityChanged -= OnVisibilityChanged;
            visibilitySource.ShowResolvedCommentsChanged -= OnShowResolvedCommentsChanged;
        }

        /// <summary>
        /// Removes only the graphics. Repository entries stay, so ReregisterAllGraphics can
        /// recreate them later.
        /// </summary>
        public void RemoveCommentsFromDocument()
        {
            // The snapshot gives the scheduler a fixed list. An empty repository returns before
            // anything is logged or scheduled.
            var comments = repository.RevitComments.ToList();
            if (comments.Count == 0) return;

            logger.LogDebug("Removing {Count} comment graphics from document.", comments.Count);
            operationsScheduler.RemoveCommentGraphics(comments);
        }

        /// <summary>
        /// Unlike RemoveCommentsFromDocument, this also clears the repository's comments for the
        /// chosen kind (2D or 3D) and refreshes Noodle.
        /// </summary>
        public void RemoveComments(bool is2D)
        {
            var comments = repository.RevitComments.Where(c => c.Is2DComment == is2D).ToList();
            if (comments.Count == 0) return;

            logger.LogDebug("Removing {Count} comment graphics from document (asset switch).", comments.Count);

            // The editor is force-closed only if the comment open in it belongs to the removed
            // set, so it is not left showing a comment whose data is being cleared.
            if (revitCommentEditorIntegration.CurrentComment is { } openComment && comments.Any(c => c.RootCommentId == openComment.RootCommentId))
            {
                revitCommentEditorIntegration.ForceCloseEditor();
            }

            operationsScheduler.RemoveCommentGraphics(comments);

            // Graphics removal is scheduled from the snapshot before the repository is cleared,
            // because the snapshot is the only remaining reference to those comments.
            repository.ClearAssetComments(is2D);
            SendCommentsToNoodle();
        }

        // CommentPlaceCommand
        /// <summary>
        /// Places a comment to the view or place where the user right clicks.
        /// </summary>
        public void PlaceCommentInteractive()
        {
            // Placement runs inside the callback given to EnsureCommentsVisible rather than
            // straight away.
            visibilitySource.EnsureCommentsVisible(() =>
            {
                // You can not start a new comment, when there is an uncompleted one.
                if (!revitCommentEditorIntegration.Close()) return;

                PlaceCommentInteractiveCore();
            });
        }

        /// <summary>
        /// Guard checks run in this order: login, published sheet (non-3D views), published
        /// geometry asset (3D views), then asset origin. Any failure shows a warning dialog and
        /// returns before picking starts. The outer catch logs any other exception so it does not
        /// leave the command.
        /// </summary>
        private void PlaceCommentInteractiveCore()
        {
            try
            {
                logger.LogInformation("Comment place started.");
                var uiDoc = RevitContext.UiApplication.ActiveUIDocument;

                if (!userCredentialsProvider.IsUserLoggedIn)
                {
                    logger.LogWarning("Log in to place a comment.");
                    modalsHelper.ShowOk(UIStrings.WarningDialogTitle, UIStrings.UserMessage_CannotPlaceCommentWithoutLogin);
                    return;
                }

                var activeView = uiDoc.ActiveView;
                // Any view for which IsNot3D is true takes the sheet path, both for the checks and
                // for how the point is picked.
                var isSheetView = activeView.IsNot3D();

                // A sheet counts as published only when its view id is found in
                // SheetSetData.Sheets.
                if (isSheetView && !documentState.SheetSetData.Sheets.TryGet(uiDoc.ActiveView.Id, out _))
                {
                    logger.LogWarning("Publish this view/sheet to enable comments for it.");
                    modalsHelper.ShowOk(UIStrings.WarningDialogTitle, UIStrings.UserMessage_CannotPlaceCommentNonPublishedView);
                    return;
                }

                if (!isSheetView && !documentState.GeometryAsset.IsPublished)
                {
                    logger.LogWarning("Publish this model to enable comments for it.");
                    modalsHelper.ShowOk(UIStrings.WarningDialogTitle, UIStrings.UserMessage_CannotPlaceCommentNonPublishedModel);
                    return;
                }

                // The same flag chooses whether the sheet asset or the model asset is checked, and
                // which message is shown.
                if (!documentState.IsAssetCreatedFromThisDocument(isSheetView))
                {
                    var messageToShow = isSheetView
                        ? UIStrings.UserMessage_CannotAddCommentDifferentDocumentView
                        : UIStrings.UserMessage_CannotAddCommentDifferentDocumentModel;

                    logger.LogWarning(isSheetView
                        ? "Cannot add comments to this view/sheet. The asset was published from a different document."
                        : "Cannot add comments to this model. The asset was published from a different document.");
                    modalsHelper.ShowOk(UIStrings.WarningDialogTitle, messageToShow);
                    return;
                }

                // Cancelling a pick in Revit raises OperationCanceledException, which is logged at
                // information level. The finally block restores selection processing after
                // success, cancel or any other error.
                try
                {
                    // Since the temporary graphics get purged before doing this, and(?) the original doc got nuked,
                    // we need to force everything to re-register again so that objects can be found again during selection.
                    ReregisterAllGraphicsInline();

                    // Force update all views. Normally this is handled in the background by Revit. However, when the user
                    // goes into interactive mode, the updates no longer happen since we're defeat the Revit background handling by doing
                    // an infinite while loop.
                    uiDoc.UpdateAllOpenViews();

                    // Don't process selection changes while we're placing the comment. Otherwise the comment will close itself due to it losing focus.
                    PluginFacade.ProcessSelection = false;

                    // In a 3D view the point comes from a pick on element geometry, limited by the
                    // placement filter, and GlobalPoint is taken. In other views a free point is
                    // picked on the view plane.
                    XYZ? point;
                    if (!isSheetView)
                    {
                        var selectionFilter = new CommentPlacementSelectionFilter(revitDocument);
                        point = uiDoc.Selection.PickObject(ObjectType.PointOnElement, selectionFilter, "Please select a point on geometry to place comment.").GlobalPoint;
                    }
                    else
                    {
                        point = PickPointOnSheetView(uiDoc, activeView);
                    }

                    // A comment is requested only when the pick returned a point.
                    if (point != null)
                    {
                        RequestCommentCreation(point, activeView);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    logger.LogInformation("Comment place canceled.");
                }
                finally
                {
                    // Must run even when the pick is cancelled; otherwise selection changes would
                    // stay ignored for the rest of the session.
                    PluginFacade.ProcessSelection = true;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "PlaceCommentInteractive exception.");
            }
        }

        /// <summary>
        /// Builds a new local comment with a fresh Guid. For a 3D view the view id is
        /// InvalidElementId, so the comment is not tied to a view. For other views it is TwoD and
        /// tied to that view; for example, on a published sheet its ParentObjectId becomes that
        /// sheet's ImageAssetId. Camera data and parent id are set before InitComment hands the
        /// comment to the scheduler.
        /// </summary>
        public void RequestCommentCreation(XYZ position, View view)
        {
            position.ThrowIfNull(nameof(position));
            view.ThrowIfNull(nameof(view));

            var newComment = new DomainComment { ObjectId = Guid.NewGuid() };

            var viewId = view.IsNot3D() ? view.Id : ElementId.InvalidElementId;
            var commentType = view.IsNot3D() ? CommentType.TwoD : CommentType.ThreeD;

            var rc = new RevitComment(revitDocument, viewId, commentType, position, newComment);
            CaptureCommentCameraInformation(rc);
            SetRootParentId(rc);
            operationsScheduler.InitComment(rc);
        }

        /// <summary>
        /// Camera data is captured again before the position operation is queued, so the backend
        /// update carries values that match the current position.
        /// </summary>
        public void RequestCommentUpdate(RevitComment revitComment)
        {
            revitComment.ThrowIfNull(nameof(revitComment));

            CaptureCommentCameraInformation(revitComment);
            ScheduleSetPosition(revitComment);
            operationsScheduler.ModifyCommentOnBackend(revitComment, revitComment, documentState.Project, revitComment.AssetId);
        }

        /// <summary>
        /// Only comments whose OwnerViewId equals the new sheet's view id are scaled, each with its
        /// own scheduled operation. The old sheet is passed through unchanged for the scheduler to
        /// compare against.
        /// </summary>
        public void Request2DCommentsScale(SheetAsset oldSheet, SheetAsset newSheet)
        {
            oldSheet.ThrowIfNull(nameof(oldSheet));
            newSheet.ThrowIfNull(nameof(newSheet));

            var commentsToScale = repository.RevitComments.Where(rc => rc.OwnerView != null && rc.OwnerViewId == newSheet.ViewId).ToList();

            foreach (var revitComment in commentsToScale)
            {
                operationsScheduler.Scale2DCommentOnBackend(revitComment, documentState.Project, revitComment.AssetId, oldSheet, newSheet);
            }
        }

        /// <summary>
        /// A reply must name an existing comment through TargetObjectId; a null target or an
        /// unknown id throws before anything is scheduled.
        /// </summary>
        public void RequestNewReply(DomainComment reply)
        {
            reply.ThrowIfNull(nameof(reply));

            if (reply.TargetObjectId == null || !TryGetComment((Guid)reply.TargetObjectId, out var revitComment))
            {
                throw new InvalidOperationException(
                    $"Revit comment for object id {reply.TargetObjectId!.Value} can't be found.");
            }

            operationsScheduler.CreateReplyOnBackend(revitComment, reply, documentState.Project, revitComment.AssetId);
        }

        /// <summary>
        /// Same lookup rule as RequestNewReply; only the scheduled backend operation differs.
        /// </summary>
        public void RequestEditReply(DomainComment reply)
        {
            reply.ThrowIfNull(nameof(reply));

            if (reply.TargetObjectId == null || !TryGetComment((Guid)reply.TargetObjectId, out var revitComment))
            {
                throw new InvalidOperationException(
                    $"Revit comment for object id {reply.TargetObjectId!.Value} can't be found.");
            }

            operationsScheduler.ModifyReplyOnBackend(revitComment, reply, documentState.Project, revitComment.AssetId);
        }

        /// <summary>
        /// The id must match a comment already in the repository, normally the one created by
        /// RequestCommentCreation, whose RootComment is replaced here by the supplied object.
        /// </summary>
        public void RequestNewComment(DomainComment comment)
        {
            comment.ThrowIfNull(nameof(comment));

            if (!TryGetComment(comment.ObjectId, out var rc))
            {
                throw new InvalidOperationException($"Revit comment for object id {comment.ObjectId} can't be found.");
            }

            rc.RootComment = comment;

            // After Delete, the entry is also dropped from DeletedComments, so it leaves the
            // repository without staying in its deleted list.
            repository.Delete(rc);
            repository.DeletedComments.Remove(rc);

            ScheduleSetPosition(rc);
            // Must follow the RootComment assignment, because the parent id is written onto
            // RootComment and the new object does not yet have it.
            SetRootParentId(rc);

            logger.LogInformation("Comment created - {CommentId}. Project {ProjectId}, asset {AssetId}.",
                comment.ObjectId,
                documentState.ProjectId,
                rc.AssetId);

            operationsScheduler.CreateCommentOnBackend(rc, documentState.Project, rc.AssetId);
        }

        /// <summary>
        /// An empty id throws. An id that is not found only logs a warning and returns, so a
        /// repeated delete does nothing.
        /// </summary>
        public void RequestDeleteComment(Guid id)
        {
            id.ThrowIfEmpty(nameof(id));

            if (!TryGetComment(id, out var rc) || rc == null)
            {
                logger.LogWarning("Revit comment for object id {Id} can't be found; it may have been removed already.", id);
                return;
            }

            // A comment still pending creation has not been sent to the backend. Deleting it
            // counts as dismissing the placement, and only the local removal is scheduled.
            if (rc.PendingHiveCreate)
            {
                logger.LogInformation("Comment place dismissed. Comment {CommentId}.", id);
            }
            else
            {
                logger.LogInformation("Comment deleted - {CommentId}. Project {ProjectId}.", id, documentState.ProjectId);
            }

            operationsScheduler.DeleteComment(rc);

            if (!rc.PendingHiveCreate)
            {
                operationsScheduler.DeleteCommentOnBackend(rc, documentState.Project, rc.AssetId);
            }

            SendCommentsToNoodle();
        }

        /// <summary>
        /// Throws when no comment is given or when the reply id is not among that comment's
        /// replies.
        /// </summary>
        public void RequestDeleteReply(RevitComment? revitComment, Guid replyId)
        {
            replyId.ThrowIfEmpty(nameof(replyId));

            if (revitComment == null)
            {
                throw new InvalidOperationException("Cannot delete reply: no comment selected.");
            }

            var reply = revitComment.Replies.FirstOrDefault(r => r.ObjectId == replyId);
            if (reply == null)
            {
                throw new InvalidOperationException($"Reply with id {replyId} can't be found in the comment.");
            }

            operationsScheduler.DeleteReplyOnBackend(revitComment, reply, documentState.Project, revitComment.AssetId);
            SendCommentsToNoodle();
        }

        // Sets the status by id
        public void RequestSetStatus(Guid id, DomainCommentStatus status)
        {
            // A missing comment only logs a warning, the same way RequestDeleteComment does,
            // instead of throwing.
            id.ThrowIfEmpty(nameof(id));

            if (!TryGetComment(id, out var revitComment) || revitComment == null)
            {
                logger.LogWarning("Revit comment for object id {Id} can't be found when setting status; it may have been removed already.", id);
                return;
            }

            // Modify status
            revitComment.RootComment!.Status = status.ToString();

            // Inform the operation scheduler to sync it back to the backend.
            operationsScheduler.ModifyCommentOnBackend(revitComment, revitComment, documentState.Project, revitComment.AssetId);

            // The icon is refreshed only when graphics exist for the id, for example not while
            // comments are hidden and their graphics have been removed.
            if (commentGraphicsManager.HasGraphics(id))
            {
                // Refresh the comment's icon
                operationsScheduler.RefreshCommentIcon(revitComment);
            }

            SendCommentsToNoodle();

            logger.LogInformation("Comment status changed - {Status}. Comment {CommentId}.",
                status,
                id);
        }

        /// <summary>
        /// An empty id throws rather than returning false. An entry that is found but is not a
        /// RevitComment also gives false.
        /// </summary>
        public bool TryGetComment(Guid id, [NotNullWhen(false)] out RevitComment? revitComment)
        {
            id.ThrowIfEmpty(nameof(id));

            revitComment = repository.Find(id) as RevitComment;

            return revitComment != null;
        }

        /// <summary>
        /// Queues re-creation through the scheduler for every comment that has a RootComment,
        /// including ones that may already have graphics.
        /// </summary>
        public void ReregisterAllGraphics()
        {
            var commentsWithGraphics = repository.RevitComments.Where(c => c.RootComment != null).ToList();
            if (commentsWithGraphics.Count == 0) return;

            logger.LogDebug("Re-registering graphics for {Count} comments (batch).", commentsWithGraphics.Count);
            operationsScheduler.ReregisterAllGraphics(commentsWithGraphics);
        }

        /// <summary>
        /// Runs immediately through the graphics manager instead of the scheduler, so graphics
        /// exist before the user starts picking. Only comments that have a root id and position but
        /// no graphics yet are included; each is passed as position, owner view id and root id.
        /// </summary>
        public void ReregisterAllGraphicsInline()
        {
            var positions = repository.RevitComments
                .Where(c => c.RootComment != null && c.RootCommentId.HasValue && c.Position != null && !commentGraphicsManager.HasGraphics(c.RootCommentId.Value))
                .Select(c => (c.Position, c.OwnerViewId, (Guid)c.RootCommentId!));

            commentGraphicsManager.CreateCommentGraphicsBatch(positions);
        }

        /// <summary>
        /// Sends comment data to Noodle so that they can get rendered on the UI.
        /// </summary>
        public void SendCommentsToNoodle()
        {
            // Both properties are reassigned on every call. Each change made by this class, and
            // each repository change or clear event, goes through here.
            documentState.NoodleProjectViewModel.Comments = DomainComments;
            documentState.NoodleProjectViewModel.CommentSources = repository.CommentSources;
        }

        /// <summary>
        /// Checks if the view has any comments, for the purpose of optimizing a command to bail out if not,
        /// in order to not initialize a new theme
        /// </summary>
        public bool ViewHasComments(ElementId viewId)
        {
            // Only comments with a non-null OwnerView whose id matches are counted, so a comment
            // without an owner view never makes a view count.
            viewId.ThrowIfNull(nameof(viewId));
            return repository.RevitComments.Any(rc => rc.OwnerView != null && rc.OwnerViewId == viewId);
        }

        /// <summary>
        /// A 2D comment is parented to the image asset of the sheet found for its owner view. A 3D
        /// comment is parented to the geometry asset. RootComment must already be set.
        /// </summary>
        private void SetRootParentId(RevitComment revitComment)
        {
            if (revitComment.Is2DComment)
            {
                var asset = documentState.SheetSetData.Sheets.Find(revitComment.OwnerViewId);
                revitComment.RootComment!.ParentObjectId = asset.ImageAssetId;
            }
            else
            {
                revitComment.RootComment!.ParentObjectId = documentState.GeometryAsset.Id;
            }
        }

        private void ScheduleSetPosition(RevitComment revitComment)
        {
            // A 3D comment has no sheet, so the position operation gets null for it.
            var sheet = revitComment.Is2DComment ? documentState.SheetSetData.Sheets.Find(revitComment.OwnerViewId) : null;

            operationsScheduler.Schedule(new SetPositionOperation(revitComment, sheet, commentGraphicsManager, repository, documentState.Units));
        }

        private void CaptureCommentCameraInformation(RevitComment revitComment)
        {
            // Skipped for 2D comments and for comments without a RootComment. The comment's owner
            // view is used, or the document's active view when there is none.
            if (revitComment.RootComment != null && revitComment.CommentType != CommentType.TwoD)
            {
                // Set depth, zoomLevel, and distance in localComment Object - will need this in the backend.
                (revitComment.OwnerView ?? documentState.Document.ActiveView).Capture3DCommentCameraInformation(
                    revitComment.Position, revitComment.RootComment, documentState.Units, logger);
            }
        }

        /// <summary>
        /// Turning visibility on queues re-creation of graphics. Turning it off closes the editor
        /// first, then removes graphics while keeping repository entries. Errors are caught and
        /// logged inside the raised action.
        /// </summary>
        private void OnVisibilityChanged(object? a, bool visibility)
        {
            actionExternalEvent.Raise(() =>
            {
                try
                {
                    logger.LogDebug("Changing comments visibility to: {Visibility}", visibility);

                    if (visibility)
                    {
                        ReregisterAllGraphics();
                    }
                    else
                    {
                        revitCommentEditorIntegration.ForceCloseEditor();
                        RemoveCommentsFromDocument();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error changing comments visibility to: {Visibility}", visibility);
                }
            });
        }

        /// <summary>
        /// Graphics are validated against the new setting, the editor is closed if its comment is
        /// now hidden, and Noodle is refreshed so its list matches.
        /// </summary>
        private void OnShowResolvedCommentsChanged(object? a, bool showResolved)
        {
            actionExternalEvent.Raise(() =>
            {
                try
                {
                    logger.LogDebug("Changing resolved comments visibility to: {ShowResolved}.", showResolved);
                    commentGraphicsManager.ValidateGraphics();
                    revitCommentEditorIntegration.ForceCloseEditorIfHidden();
                    SendCommentsToNoodle();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error changing resolved comments visibility to: {ShowResolved}.", showResolved);
                }
            });
        }

        // Event handlers for repository events
        private void OnRepositoryCommentChanged(object? sender, CommentChangedEventArgs e)
        {
            // Always update Noodle when repository comments change
            SendCommentsToNoodle();
        }

        private void OnRepositoryCommentsCleared(object? sender, EventArgs e)
        {
            // Update Noodle when all comments are cleared
            SendCommentsToNoodle();
        }

        /// <summary>
        /// Picking a free point needs a work plane. For a view that is not 2D and has none, a plane
        /// through the origin facing the view direction is set inside a transaction. For example, a
        /// view direction of (0,0,1) gives the horizontal plane z = 0. For a 2D view, or one that
        /// already has a sketch plane, no transaction is started.
        /// </summary>
        private static XYZ? PickPointOnSheetView(UIDocument uiDoc, View activeView)
        {
            Transaction? transaction = null;

            if (!activeView.Is2D() && activeView.SketchPlane == null)
            {
                var plane = Plane.CreateByNormalAndOrigin(activeView.ViewDirection, XYZ.Zero);

                transaction = new Transaction(uiDoc.Document);
                transaction.Start("(Zalsavex) Temporarily set work plane to pick point in 3D.");

                var sketchPlane = SketchPlane.Create(uiDoc.Document, plane);
                activeView.SketchPlane = sketchPlane;
                activeView.ShowActiveWorkPlane();
            }

            try
            {
                return uiDoc.Selection.PickPoint(ObjectSnapTypes.None, "Please select a point on the sheet to place comment.");
            }
            finally
            {
                // Rolling back undoes the temporary sketch plane whether the pick succeeds, is
                // cancelled or fails, so nothing is committed to the document.
                transaction?.RollBack();
            }
        }
    }
}
