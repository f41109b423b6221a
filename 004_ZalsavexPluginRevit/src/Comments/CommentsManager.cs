// Zalsavex.Plugin.Revit/Comments/CommentsManager.cs
// Revit transaction application logic for comments; owns the comment
// repository, editor integration, and operation scheduler.

#region Namespaces

using System.Diagnostics.CodeAnalysis;
using Autodesk.Revit.Attributes;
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

#endregion

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Coordinates comment work for one Revit document. It turns user picks and editor requests into
/// operations on RevitCommentOperationsScheduler and keeps RevitCommentsRepository as the local
/// store. Whenever the repository changes, it pushes the repository's comments and sources to the
/// Noodle view model. Placement first runs login, publish and document-ownership checks, then picks
/// a point; RequestCommentCreation initializes a local comment, and RequestNewComment later swaps
/// in the editor's comment and sends it to the backend. Visibility and resolved-filter changes are
/// deferred through an ActionExternalEvent. The constructor's event subscriptions are undone in
/// Dispose.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1031: Do not catch general exception types",
    Justification = "All Revit Env Opening & Events must have an all-catch due to its Revit nature."
)]
[SuppressMessage(
    "Maintainability",
    "CA1506: Avoid excessive class coupling",
    Justification = "defer the refactoring of the async comment fiasco."
)]
internal class CommentsManager : IDisposable
{
    // --- Fields ---

    private readonly ILogger<CommentsManager> logger;
    /// <summary>
    /// The document whose comments are managed; new RevitComment instances are built against it and
    /// the placement selection filter reads it.
    /// </summary>
    private readonly Document revitDocument;
    /// <summary>
    /// Tracks which comment ids currently have temporary graphics; used to skip graphics that
    /// already exist and to decide whether an icon refresh is needed.
    /// </summary>
    private readonly ICommentGraphicsManager commentGraphicsManager;
    /// <summary>
    /// Shared per-document state: project, units, geometry asset, published sheet set and the
    /// Noodle view model that receives the comment feed.
    /// </summary>
    private readonly DocumentState documentState;
    /// <summary>
    /// The comment editor; closed or force-closed before placement, asset switches and hiding so it
    /// never points at removed graphics.
    /// </summary>
    private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;
    /// <summary>
    /// Local comment store; its change and clear events trigger a feed refresh.
    /// </summary>
    private readonly RevitCommentsRepository repository;
    /// <summary>
    /// Document-side and backend comment changes go through this scheduler instead of running
    /// inline.
    /// </summary>
    private readonly RevitCommentOperationsScheduler operationsScheduler;
    /// <summary>
    /// Checked before placement so a comment is never started while logged out.
    /// </summary>
    private readonly IUserCredentialsProvider userCredentialsProvider;
    /// <summary>
    /// Raises visibility and resolved-filter changes and gates interactive placement through
    /// EnsureCommentsVisible.
    /// </summary>
    private readonly ICommentsVisibilitySource visibilitySource;
    /// <summary>
    /// Created in the constructor and used only by the two visibility handlers to run their work
    /// later instead of inside the event callback.
    /// </summary>
    private readonly ActionExternalEvent actionExternalEvent;
    /// <summary>
    /// Shows the warning dialogs when a placement precondition fails.
    /// </summary>
    private readonly ModalsHelper modalsHelper;

    // --- Products ---

    // Read-only handle to the backing comments store.
    public IEnumerable<DomainComment> DomainComments => repository.Comments;

    // --- Construction/Destruction ---

    public CommentsManager(
        Document revitDocument,
        DocumentState documentState,
        IRevitCommentEditorIntegration revitCommentEditorIntegration,
        RevitCommentsRepository repository,
        RevitCommentOperationsScheduler operationsScheduler,
        ICommentGraphicsManager commentGraphicsManager,
        ICommentsVisibilitySource visibilitySource,
        ModalsHelper modalsHelper,
        IUserCredentialsProvider userCredentialsProvider,
        ILogger<CommentsManager> logger)
    {
        // Adopt Args
        this.revitDocument = revitDocument.ThrowIfNull();
        // Each dependency is checked for null here, so a missing service fails at construction
        // instead of at first use.
        this.documentState = documentState.ThrowIfNull();
        this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull();
        this.repository = repository.ThrowIfNull();
        this.operationsScheduler = operationsScheduler.ThrowIfNull();
        this.userCredentialsProvider = userCredentialsProvider.ThrowIfNull();
        this.commentGraphicsManager = commentGraphicsManager.ThrowIfNull();
        this.visibilitySource = visibilitySource.ThrowIfNull();
        this.modalsHelper = modalsHelper.ThrowIfNull();
        this.logger = logger.ThrowIfNull();

        // Owned by this manager rather than injected.
        actionExternalEvent = new ActionExternalEvent();

        // Wire source events.

        this.repository.CommentChanged += OnRepositoryCommentChanged;
        // These four subscriptions are removed again in Dispose; skipping Dispose would leave this
        // manager reachable from the repository and visibility source.
        this.repository.CommentsCleared += OnRepositoryCommentsCleared;
        this.visibilitySource.VisibilityChanged += OnVisibilityChanged;
        this.visibilitySource.ShowResolvedCommentsChanged += OnShowResolvedCommentsChanged;

        // Logged once per document after all wiring is done.
        logger.LogDebug("CommentsManager started for document {Title}.", revitDocument.Title);
    }

    /// <summary>
    /// Only detaches the event handlers; comments and graphics stay as they are.
    /// </summary>
    public void Dispose()
    {
        // Handlers are removed in the same order they were attached in the constructor.
        repository.CommentChanged -= OnRepositoryCommentChanged;
        repository.CommentsCleared -= OnRepositoryCommentsCleared;
        visibilitySource.VisibilityChanged -= OnVisibilityChanged;
        visibilitySource.ShowResolvedCommentsChanged -= OnShowResolvedCommentsChanged;
    }

    // --- Methods ---

    public void RemoveCommentsFromDocument()
    {
        // Materialized so the count check and the scheduler see the same snapshot.
        var revitComments = repository.RevitComments.ToList();
        // An empty repository schedules nothing.
        if (revitComments.Count == 0)
        {
            return;
        }
        logger.LogDebug("Removing {Count} comment graphics from document.", revitComments.Count);
        // Only graphics are removed here; the repository keeps the comments, so
        // ReregisterAllGraphics can redraw them later.
        operationsScheduler.RemoveCommentGraphics(revitComments);
    }

    /// <summary>
    /// Removes every 2D comment when is2D is true, otherwise every 3D comment, from both the
    /// document graphics and the repository.
    /// </summary>
    public void RemoveComments(bool is2D)
    {
        // Materialized first because ClearAssetComments below changes the repository.
        var affected = repository.RevitComments
            .Where(c => c.Is2DComment == is2D)
            .ToList();
        if (affected.Count == 0)
        {
            return;
        }

        // A second log text marks this path as an asset switch, apart from the plain hide path.
        logger.LogDebug(
            "Removing {Count} comment graphics from document (asset switch).", affected.Count);

        // If the editor shows a comment about to be removed, it is force-closed first, since its
        // graphics and repository entry disappear next.
        if (affected.Any(c => c.RootCommentId == revitCommentEditorIntegration.CurrentComment?.RootCommentId))
        {
            revitCommentEditorIntegration.ForceCloseEditor();
        }

        // Graphics removal is scheduled before the repository is cleared, while the affected
        // comments still exist locally.
        operationsScheduler.RemoveCommentGraphics(affected);

        // Remove from the repository entirely.
        repository.ClearAssetComments(is2D);

        // Push a fresh Noodle feed immediately so the sidebar reflects the change.
        SendCommentsToNoodle();
    }

    /// <summary>
    /// Placement runs only inside the EnsureCommentsVisible callback, so comments are shown before
    /// the user picks.
    /// </summary>
    public void PlaceCommentInteractive()
    {
        visibilitySource.EnsureCommentsVisible(() =>
        {
            // If the current editor does not close, placement is abandoned without any checks or
            // dialogs.
            if (!revitCommentEditorIntegration.Close())
            {
                return;
            }

            PlaceCommentInteractiveCore();
        });
    }

    /// <summary>
    /// Checks run in order (login, publish state, asset ownership), and the first failure shows one
    /// dialog and returns before any picking.
    /// </summary>
    private void PlaceCommentInteractiveCore()
    {
        // The outer catch logs every failure, so an error never leaves this command.
        try
        {
            logger.LogInformation("Comment place started.");
            // The active UI document supplies the view to check and the selection used for
            // picking.
            var uiDoc = RevitContext.UiApplication.ActiveUIDocument;
            // Logged-out users get a dialog and no pick.
            if (!userCredentialsProvider.IsUserLoggedIn)
            {
                logger.LogWarning("Log in to place a comment.");
                modalsHelper.ShowOk(
                    UIStrings.WarningDialogTitle,
                    UIStrings.UserMessage_CannotPlaceCommentWithoutLogin
                );
                return;
            }

            // The active view decides both which publish check applies and which picking mode is
            // used.
            var activeView = uiDoc.ActiveView;
            // is3D holds the result of IsNot3D, so it is true for views that are not 3D; that
            // value drives the sheet check, the pick mode and IsAssetCreatedFromThisDocument.
            var is3D = activeView.IsNot3D();
            // When is3D is true, the active view id must be in the published sheet set; the found
            // sheet itself is discarded.
            if (is3D
                && !documentState.SheetSetData.Sheets.TryGet(uiDoc.ActiveView.Id, out var _))
            {
                logger.LogWarning("Publish this view/sheet to enable comments for it.");
                modalsHelper.ShowOk(
                    UIStrings.WarningDialogTitle,
                    UIStrings.UserMessage_CannotPlaceCommentNonPublishedView
                );
                return;
            }

            // When is3D is false, the geometry asset must be published.
            if (!is3D && !documentState.GeometryAsset.IsPublished)
            {
                logger.LogWarning("Publish this model to enable comments for it.");
                modalsHelper.ShowOk(
                    UIStrings.WarningDialogTitle,
                    UIStrings.UserMessage_CannotPlaceCommentNonPublishedModel
                );
                return;
            }

            // The asset for the chosen kind must come from this document; otherwise the message
            // and log text are picked by the same is3D value.
            if (!documentState.IsAssetCreatedFromThisDocument(is3D))
            {
                var userMessage = is3D
                    ? UIStrings.UserMessage_CannotAddCommentDifferentDocumentView
                    : UIStrings.UserMessage_CannotAddCommentDifferentDocumentModel;
                logger.LogWarning(is3D
                    ? "Cannot add comments to this view/sheet. The asset was published from a different document."
                    : "Cannot add comments to this model. The asset was published from a different document.");
                modalsHelper.ShowOk(
                    UIStrings.WarningDialogTitle,
                    userMessage
                );
                return;
            }

            // The inner try handles only user cancellation; other errors reach the outer catch.
            try
            {
                // Re-register graphics for any comments that are still in the domain store
                // but have no temporary graphics.
                ReregisterAllGraphicsInline();

                // Refresh the open views so the comment markers are visible
                // before entering the point-pick mode.
                uiDoc.UpdateAllOpenViews();

                // Selection processing is turned off for the pick and turned back on in the
                // finally block, also when the user cancels or an error occurs.
                PluginFacade.ProcessSelection = false;
                // Stays null unless a pick returns a point.
                XYZ? globalPoint = null;
                // When is3D is false, the user picks a point on an element accepted by
                // CommentPlacementSelectionFilter, and its GlobalPoint becomes the position.
                if (!is3D)
                {
                    var selFilter = new CommentPlacementSelectionFilter(revitDocument);
                    globalPoint = uiDoc
                        .Selection.PickObject(ObjectType.PointOnElement, selFilter, "Please select a point on geometry to place comment.")
                        .GlobalPoint;
                }
                else
                {
                    // When is3D is true, a free point is picked in the view instead of on an
                    // element.
                    globalPoint = PickPointOnSheetView(uiDoc, activeView);
                }

                // Creation is requested only when a point came back.
                if (globalPoint is not null)
                {
                    RequestCommentCreation(globalPoint, activeView);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Escape during a pick ends placement quietly with an info log.
                logger.LogInformation("Comment place canceled.");
            }
            finally
            {
                // Runs on success, cancel and error, so selection processing is never left off.
                PluginFacade.ProcessSelection = true;
            }
        }
        catch (Exception e)
        {
            // Any other failure, dialogs included, is logged and swallowed here.
            logger.LogError(e, "PlaceCommentInteractive exception.");
        }
    }

    /// <summary>
    /// Builds a local, not yet saved comment at the picked point and hands it to the scheduler's
    /// InitComment.
    /// </summary>
    public void RequestCommentCreation(XYZ position, View view)
    {
        position.ThrowIfNull();
        view.ThrowIfNull();

        // A fresh Guid is the comment's local object id until the backend save.
        var comment = new DomainComment { ObjectId = Guid.NewGuid() };
        // Views that are not 3D own their comment (Custom2DView); 3D views give InvalidElementId
        // and Model3D.
        var ownerViewId = view.IsNot3D() ? view.Id : ElementId.InvalidElementId;
        var commentType = view.IsNot3D() ? CommentType.Custom2DView : CommentType.Model3D;

        // The RevitComment ties the domain comment to this document, its owner view, its type and
        // the picked position.
        var revitComment = new RevitComment(revitDocument, ownerViewId, commentType, position, comment);
        // Camera capture and parent id are set before InitComment, so the scheduled operation sees
        // them.
        CaptureCommentCameraInformation(revitComment);

        // Parent is the sheet's image asset for 2D comments, the geometry asset otherwise.
        SetRootParentId(revitComment);

        operationsScheduler.InitComment(revitComment);
    }

    /// <summary>
    /// Used for an existing comment: it refreshes the camera data, schedules a new position write,
    /// then schedules the backend modify.
    /// </summary>
    public void RequestCommentUpdate(RevitComment revitComment)
    {
        revitComment.ThrowIfNull();
        CaptureCommentCameraInformation(revitComment);

        // Position is scheduled before the backend modify, so the two run in that order in the
        // scheduler.
        ScheduleSetPosition(revitComment);

        // The same RevitComment is passed as both target and content of the change.
        operationsScheduler.ModifyCommentOnBackend(
            revitComment,
            revitComment,
            documentState.Project,
            revitComment.AssetId
        );
    }

    /// <summary>
    /// When a sheet asset is replaced, each comment owned by the new sheet's view gets a backend
    /// scale job from the old sheet to the new one.
    /// </summary>
    public void Request2DCommentsScale(SheetAsset oldSheet, SheetAsset newSheet)
    {
        oldSheet.ThrowIfNull();
        newSheet.ThrowIfNull();

        // Matching uses newSheet.ViewId, and the list is materialized first so the loop walks a
        // fixed snapshot.
        foreach (var revitComment in repository.RevitComments.Where(rc =>
                     rc.OwnerView is not null && rc.OwnerViewId == newSheet.ViewId
                 ).ToList())
        {
            // One scheduled job per matching comment; with no matches nothing is scheduled.
            operationsScheduler.Scale2DCommentOnBackend(
                revitComment,
                documentState.Project,
                revitComment.AssetId,
                oldSheet,
                newSheet
            );
        }
    }

    /// <summary>
    /// A reply needs a TargetObjectId that resolves to a known comment; a missing target or unknown
    /// id throws instead of scheduling.
    /// </summary>
    public void RequestNewReply(DomainComment reply)
    {
        reply.ThrowIfNull();

        if (!(reply.TargetObjectId.HasValue && TryGetComment(reply.TargetObjectId.Value, out var revitComment)))
        {
            throw new InvalidOperationException(
                $"Revit comment for object id {reply.TargetObjectId} can't be found."
            );
        }

        // The reply is sent under the parent comment's asset id.
        operationsScheduler.CreateReplyOnBackend(revitComment, reply, documentState.Project, revitComment.AssetId);
    }

    /// <summary>
    /// Same lookup and throw rules as RequestNewReply, but schedules a backend modify.
    /// </summary>
    public void RequestEditReply(DomainComment reply)
    {
        reply.ThrowIfNull();

        if (!(reply.TargetObjectId.HasValue && TryGetComment(reply.TargetObjectId.Value, out var revitComment)))
        {
            throw new InvalidOperationException(
                $"Revit comment for object id {reply.TargetObjectId} can't be found."
            );
        }

        // The parent comment's asset id and the current project go with the modified reply.
        operationsScheduler.ModifyReplyOnBackend(
            revitComment,
            reply,
            documentState.Project,
            revitComment.AssetId
        );
    }

    /// <summary>
    /// Finishes a placement started by RequestCommentCreation: the comment must already be in the
    /// repository under comment.ObjectId, or this throws.
    /// </summary>
    public void RequestNewComment(DomainComment comment)
    {
        comment.ThrowIfNull();

        if (!TryGetComment(comment.ObjectId, out var revitComment))
        {
            throw new InvalidOperationException(
                $"Revit comment for object id {comment.ObjectId} can't be found."
            );
        }

        // The editor's comment replaces the placeholder root comment created at placement time.
        revitComment.RootComment = comment;

        // Remove the locally-keyed entry and drop it from the deleted list so no
        // delete is broadcast for this placement.
        repository.Delete(revitComment);
        // Delete adds the entry to DeletedComments, and removing it right after leaves no deletion
        // record for this comment.
        repository.DeletedComments.Remove(revitComment);

        // Position and parent id are set again for the new root comment before the backend create
        // is scheduled.
        ScheduleSetPosition(revitComment);

        SetRootParentId(revitComment);

        logger.LogInformation(
            "Comment created - {CommentId}. Project {ProjectId}, asset {AssetId}.",
            comment.ObjectId,
            documentState.ProjectId,
            revitComment.AssetId
        );

        // The backend create is scheduled last, after the position write.
        operationsScheduler.CreateCommentOnBackend(revitComment, documentState.Project, revitComment.AssetId);
    }

    /// <summary>
    /// An unknown id is logged and ignored, so repeated deletes of the same comment are harmless.
    /// </summary>
    public void RequestDeleteComment(Guid id)
    {
        // Throws on Guid.Empty before any lookup.
        id.ThrowIfEmpty();
        if (!TryGetComment(id, out var revitComment) || revitComment is null)
        {
            logger.LogWarning(
                "Revit comment for object id {Id} can't be found; it may have been removed already.",
                id
            );
            return;
        }

        // Separate log texts tell apart a dismissed placement and a real delete.
        if (revitComment.PendingHiveCreate)
        {
            logger.LogInformation("Comment place dismissed. Comment {CommentId}.", id);
        }
        else
        {
            logger.LogInformation(
                "Comment deleted - {CommentId}. Project {ProjectId}.",
                id,
                documentState.ProjectId
            );
        }

        // Always remove local UI state regardless of the backend outcome.
        operationsScheduler.DeleteComment(revitComment);

        // Only request the server delete for comments that were actually confirmed by
        // the backend.
        if (!revitComment.PendingHiveCreate)
        {
            // For a comment still pending creation, only the local removal above runs.
            operationsScheduler.DeleteCommentOnBackend(
                revitComment, documentState.Project, revitComment.AssetId);
        }
        // The feed is pushed right away so the sidebar drops the comment.
        SendCommentsToNoodle();
    }

    /// <summary>
    /// Unlike comment deletion, a missing comment or reply throws instead of being ignored.
    /// </summary>
    public void RequestDeleteReply(RevitComment? revitComment, Guid replyId)
    {
        replyId.ThrowIfEmpty();
        if (revitComment is null)
        {
            throw new InvalidOperationException("Cannot delete reply: no comment selected.");
        }

        // The reply is looked up by ObjectId among the comment's own replies.
        var reply = revitComment.Replies.FirstOrDefault(r => r.ObjectId == replyId);
        if (reply is null)
        {
            throw new InvalidOperationException($"Reply with id {replyId} can't be found in the comment.");
        }
        // Only the backend delete is scheduled; no local graphics step is needed for a reply.
        operationsScheduler.DeleteReplyOnBackend(
            revitComment, reply, documentState.Project, revitComment.AssetId);
        // Pushes the feed again so the sidebar matches.
        SendCommentsToNoodle();
    }

    /// <summary>
    /// Status is stored on the root comment as the enum's name text, then saved to the backend, and
    /// the icon is refreshed when it is drawn.
    /// </summary>
    public void RequestSetStatus(Guid id, DomainCommentStatus status)
    {
        id.ThrowIfEmpty();
        // An unknown id is logged and ignored, as in RequestDeleteComment.
        if (!TryGetComment(id, out var revitComment) || revitComment is null)
        {
            logger.LogWarning(
                "Revit comment for object id {Id} can't be found when setting status; it may have been removed already.",
                id
            );
            return;
        }

        // Stored as text, so the backend receives the DomainCommentStatus member name.
        revitComment.RootComment.Status = status.ToString();

        operationsScheduler.ModifyCommentOnBackend(
            revitComment,
            revitComment,
            documentState.Project,
            revitComment.AssetId
        );

        // Comments without graphics, for example while comments are hidden, skip the icon refresh.
        if (commentGraphicsManager.HasGraphics(id))
        {
            operationsScheduler.RefreshCommentIcon(revitComment);
        }
        SendCommentsToNoodle();
        logger.LogInformation("Comment status changed - {Status}. Comment {CommentId}.", status, id);
    }

    /// <summary>
    /// Throws on an empty id; returns false when the repository has no entry or the entry is not a
    /// RevitComment.
    /// </summary>
    public bool TryGetComment(Guid id, [MaybeNullWhen(false)] out RevitComment revitComment)
    {
        id.ThrowIfEmpty();
        // A repository entry of another type gives null through the as cast, so it counts as not
        // found.
        revitComment = repository.Find(id) as RevitComment ?? null!;
        return revitComment is not null;
    }

    /// <summary>
    /// Scheduled redraw of every comment that has a root comment; used when comments become visible
    /// again.
    /// </summary>
    public void ReregisterAllGraphics()
    {
        // Comments without a root comment are left out.
        var comments = repository.RevitComments
            .Where(c => c.RootComment is not null)
            .ToList();
        if (comments.Count == 0)
        {
            return;
        }

        logger.LogDebug("Re-registering graphics for {Count} comments (batch).", comments.Count);
        // The whole list goes to the scheduler as one batch.
        operationsScheduler.ReregisterAllGraphics(comments);
    }

    /// <summary>
    /// Immediate version used just before a point pick: it draws only comments that have a root
    /// comment, an id and a position but no graphics yet.
    /// </summary>
    public void ReregisterAllGraphicsInline()
    {
        // The query is lazy, so HasGraphics is checked while CreateCommentGraphicsBatch enumerates
        // it.
        var batch = repository.RevitComments
            .Where(c => c.RootComment is not null
                        && c.RootCommentId.HasValue
                        && c.Position is not null
                        && !commentGraphicsManager.HasGraphics(c.RootCommentId.Value))
            .Select(c => (c.Position!, c.OwnerViewId, c.RootCommentId!.Value));
        // Each item is (position, owner view id, root comment id).
        commentGraphicsManager.CreateCommentGraphicsBatch(batch);
    }

    /// <summary>
    /// Hands the repository's current comments and sources to the Noodle view model; called after
    /// every repository change and every local edit.
    /// </summary>
    public void SendCommentsToNoodle()
    {
        documentState.NoodleProjectViewModel.Comments = DomainComments;
        documentState.NoodleProjectViewModel.CommentSources = repository.CommentSources;
    }

    /// <summary>
    /// True if any comment with an owner view belongs to viewId; comments without an owner view
    /// never match.
    /// </summary>
    public bool ViewHasComments(ElementId viewId)
    {
        viewId.ThrowIfNull();
        return repository.RevitComments.Any(rc => rc.OwnerView is not null && rc.OwnerViewId == viewId);
    }

    // --- Private Support Methods ---

    private void SetRootParentId(RevitComment revitComment)
    {
        // The parent asset depends on the comment kind; 2D comments take it from the owner view's
        // published sheet.
        if (revitComment.Is2DComment)
        {
            var sheet = documentState.SheetSetData.Sheets.Find(revitComment.OwnerViewId);
            // The sheet's image asset id becomes the parent, so 2D comments hang off the sheet
            // image, not the model.
            revitComment.RootComment.ParentObjectId = sheet.ImageAssetId;
        }
        else
        {
            // 3D comments hang off the document's geometry asset.
            revitComment.RootComment.ParentObjectId = documentState.GeometryAsset.Id;
        }
    }

    /// <summary>
    /// Queues a SetPositionOperation; for 2D comments it also passes the owner view's sheet asset,
    /// and for 3D ones it passes null.
    /// </summary>
    private void ScheduleSetPosition(RevitComment revitComment)
    {
        // Only 2D comments need the sheet.
        var sheetAsset = revitComment.Is2DComment
            ? documentState.SheetSetData.Sheets.Find(revitComment.OwnerViewId)
            : null;
        // Carries the graphics manager, repository and document units, so the position write runs
        // later in the scheduler.
        operationsScheduler.Schedule(
            new SetPositionOperation(
                revitComment,
                sheetAsset,
                commentGraphicsManager,
                repository,
                documentState.Units
            )
        );
    }

    /// <summary>
    /// Records camera data on 3D comments only; Custom2DView comments and comments without a root
    /// comment are skipped.
    /// </summary>
    private void CaptureCommentCameraInformation(RevitComment revitComment)
    {
        if (revitComment.RootComment is not null && revitComment.CommentType != CommentType.Custom2DView)
        {
            // Uses the owner view when there is one, otherwise the document's active view.
            CameraInfoViewExtensions.Capture3DCommentCameraInformation(
                revitComment.OwnerView ?? documentState.Document.ActiveView,
                revitComment.Position,
                revitComment.RootComment,
                documentState.Units,
                logger
            );
        }
    }

    /// <summary>
    /// Showing redraws graphics through the scheduled batch; hiding force-closes the editor and
    /// removes all graphics but keeps repository data.
    /// </summary>
    private void OnVisibilityChanged(object? _, bool visibility)
    {
        // The work is queued through actionExternalEvent, and its errors are logged inside the
        // callback instead of reaching the raiser.
        actionExternalEvent.Raise(() =>
        {
            try
            {
                logger.LogDebug("Changing comments visibility to: {Visibility}", visibility);
                // Showing returns right after scheduling the redraw.
                if (visibility)
                {
                    ReregisterAllGraphics();
                    return;
                }

                // Close the editor first, then remove the committed graphics.
                revitCommentEditorIntegration.ForceCloseEditor();
                // Graphics removal comes after the editor is closed.
                RemoveCommentsFromDocument();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error changing comments visibility to: {Visibility}", visibility);
            }
        });
    }

    /// <summary>
    /// The resolved-comment filter changes graphics and the feed but never the repository.
    /// </summary>
    private void OnShowResolvedCommentsChanged(object? _, bool showResolved)
    {
        actionExternalEvent.Raise(() =>
        {
            try
            {
                logger.LogDebug("Changing resolved comments visibility to: {ShowResolved}.", showResolved);

                // Graphics are checked again against the new filter, then the editor closes only
                // if its comment is now hidden.
                commentGraphicsManager.ValidateGraphics();
                revitCommentEditorIntegration.ForceCloseEditorIfHidden();

                // The feed is pushed last, after the graphics and editor are updated.
                SendCommentsToNoodle();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error changing resolved comments visibility to: {ShowResolved}.", showResolved);
            }
        });
    }

    /// <summary>
    /// Any single-comment change in the repository refreshes the whole feed.
    /// </summary>
    private void OnRepositoryCommentChanged(object? _, CommentChangedEventArgs e)
    {
        SendCommentsToNoodle();
    }

    /// <summary>
    /// A clear refreshes the feed as well, so the sidebar empties.
    /// </summary>
    private void OnRepositoryCommentsCleared(object? _, EventArgs e)
    {
        SendCommentsToNoodle();
    }

    /// <summary>
    /// Returns a free point picked in the active view; a view that is not 2D and has no sketch
    /// plane gets a temporary one first.
    /// </summary>
    private static XYZ? PickPointOnSheetView(UIDocument uiDoc, View activeView)
    {
        Transaction? tempTransaction = null;
        // Views that are 2D or already have a sketch plane skip the transaction, leaving
        // tempTransaction null.
        if (!activeView.Is2D() && activeView.SketchPlane is null)
        {
            // Special case because in Revit we can only select points in 3D views from a certain work plane;
            // so we need to temporarily create and set a work plane in the document.
            // An alternative would be to prevent the user from selecting points in 3D views and require them
            // to use 2D sheet views.
            // https://adndevblog.typepad.com/aec/2015/01/custom-ui-with-external-command-part-23-external-events.html
            var plane = Plane.CreateByNormalAndOrigin(activeView.ViewDirection, XYZ.Zero);
            // The plane passes through the origin, facing along the view direction.
            tempTransaction = new Transaction(uiDoc.Document);
            // The transaction exists only to hold the temporary sketch plane during the pick.
            tempTransaction.Start("(Zalsavex) Temporarily set work plane to pick point in 3D.");
            // The new sketch plane becomes the active view's work plane, so PickPoint has a plane
            // to pick on.
            var sketchPlane = SketchPlane.Create(uiDoc.Document, plane);
            // This assignment and the sketch plane are undone when the transaction rolls back.
            activeView.SketchPlane = sketchPlane;
            // Make sure the work plane is visible.
            activeView.ShowActiveWorkPlane();
        }

        // PickPoint throws on cancel; the exception passes to the caller after the finally block.
        try
        {
            // Snapping is off, so the raw picked point is returned.
            return uiDoc.Selection.PickPoint(ObjectSnapTypes.None, "Please select a point on the sheet to place comment.");
        }
        finally
        {
            // Rollback runs after every pick, so the temporary work plane never stays in the
            // document.
            tempTransaction?.RollBack();
        }
    }
}
