/*
 * Connects a comment editor window to Revit. It keeps at most one open comment and places the
 * editor over that comment's point in the active view or sheet. Edits, replies, status changes and
 * deletions are sent to the active document's CommentsManager. Opening a comment sets the current
 * comment, activates its graphics, subscribes to repository changes, hooks click-outside detection
 * and focus protection, and then raises the editor events. Revit's Idling handler repositions the
 * editor and handles pending direct opens, and user selection changes force it closed. CloseEditor
 * resets all per-comment state, then cleans up graphics and discards comments that were never
 * created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Text.Tiptap;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Animations;
using Zalsavex.Plugin.UI.Forms;
using Zalsavex.Plugin.UI.ViewModels;
using Point = System.Drawing.Point;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// All members run from Revit event handlers or editor callbacks and share the fields below, so the
/// order in which state is cleared and events are raised matters.
/// </summary>
internal class RevitCommentEditorPluginIntegration : IRevitCommentEditorIntegration
{
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly CommentIconDragMouseHook commentIconDragMouseHook;
    private readonly ILogger<RevitCommentEditorPluginIntegration> logger;
    private readonly ILoggerFactory loggerFactory;
    private readonly DocumentStateManager documentStateManager;
    private readonly CommentEditorShakeAnimation shakeAnimation;
    /// <summary>
    /// Reset on every open, and consulted by ShouldClose only when the editor holds unsaved text.
    /// </summary>
    private readonly CommentEditorDismissGuard dismissGuard = new();
    /// <summary>
    /// Mirrors of the editor's draft text, fed by ReplyTextChanged and CommentTextChanged. They are
    /// used only to detect unsaved input and are cleared on close.
    /// </summary>
    private string currentReplyText = string.Empty;
    private string currentCommentText = string.Empty;
    /// <summary>
    /// Offset of the editor from the comment point, in canvas pixels. It is multiplied by the
    /// window DPI scale, then added to X and subtracted from Y.
    /// </summary>
    private const int ShiftX = 25;
    private const int ShiftY = 20;
    private const int CenteringMarginPixel = 20;
    /// <summary>
    /// Null while not subscribed, even though the type is non-nullable; UnsubscribeFromRepository
    /// assigns null! to it.
    /// </summary>
    private RevitCommentsRepository subscribedRepository;
    private RevitComment? currentComment;
    private bool isEditorVisible;
    /// <summary>
    /// One-shot flag set by PrepareOpenFromNoodle. It only changes the source written to the open
    /// log.
    /// </summary>
    private bool openingFromNoodle;
    private FocusProtection? focusProtection;
    /// <summary>
    /// The view handle the current FocusProtection was built for. OnRevitIdling compares it with
    /// the live handle to notice a view switch.
    /// </summary>
    private nint currentParentWindow;
    private nint currentWebViewHandle;
    private ClickOutsideDetector? clickDetector;
    /// <summary>
    /// Set after a direct open in OnRevitIdling, so that the next Idling call turns
    /// PluginFacade.ProcessSelection back on.
    /// </summary>
    private bool pendingRestoreSelection;

    /// <summary>
    /// True whenever a comment is held, whether or not the editor is currently visible.
    /// </summary>
    public bool IsEditing => this.currentComment is not null;

    public RevitComment? CurrentComment => this.currentComment;

    /// <summary>
    /// Falls back to false when there is no active document.
    /// </summary>
    public bool ShowResolvedComments =>
        this.documentStateManager.Active?.NoodleProjectViewModel.ShowResolvedComments ?? false;

    public event ICommentEditorPluginIntegration.VisibilityChangedDelegate? VisibilityChanged;
    public event ICommentEditorPluginIntegration.ParentWindowChangedDelegate? ParentWindowChanged;
    public event ICommentEditorPluginIntegration.LocationChangedDelegate? LocationChanged;
    public event ICommentEditorPluginIntegration.SizeChangedDelegate? SizeChanged;
    public event ICommentEditorPluginIntegration.CommentChangedDelegate? CommentChanged;
    public event ICommentEditorPluginIntegration.BoardsChangedDelegate? BoardsChanged;

    public RevitCommentEditorPluginIntegration(
        IUserCredentialsProvider userCredentialsProvider,
        CommentIconDragMouseHook commentIconDragMouseHook,
        DocumentStateManager documentStateManager,
        ILogger<RevitCommentEditorPluginIntegration> logger,
        ILoggerFactory loggerFactory)
    {
        this.userCredentialsProvider = userCredentialsProvider;
        this.commentIconDragMouseHook = commentIconDragMouseHook;
        this.documentStateManager = documentStateManager.ThrowIfNull();
        this.logger = logger;
        this.loggerFactory = loggerFactory;

        // RevitContext.UiApplication is null in headless environments (e.g., Clarity ingest service)
        if (RevitContext.UiApplication is not null)
        {
            // Both handlers are removed again in OnRevitShutdown.
            RevitContext.UiApplication.SelectionChanged += this.OnSelectionChanged;
            RevitContext.UiApplication.Idling += this.OnRevitIdling;
            // The hook is enabled only when a UI exists, but OnRevitShutdown disables it in every
            // case.
            commentIconDragMouseHook.Enable();
        }
        else
        {
            logger.LogWarning("RevitContext.UiApplication is null - skipping event subscriptions. " +
                              "This is expected in headless environments like Clarity.");
        }

        // The shake reports each intermediate position straight through LocationChanged with z set
        // to 0. It bypasses UpdateLocation, so the stored Position is left unchanged.
        this.shakeAnimation = new CommentEditorShakeAnimation
        {
            PositionUpdater = p => this.LocationChanged?.Invoke(new DomainPoint3D((double)p.X, (double)p.Y, 0)),
        };
    }

    /// <summary>
    /// Computes the screen rectangle the editor would need at the new size and lets the view pan to
    /// fit it. The location is recomputed only if the rectangle comes back changed. SizeChanged is
    /// raised on every path, including after a logged failure.
    /// </summary>
    public void ContentHeightChanged(Size newContentSize)
    {
        // With nothing to position, the new size is only forwarded.
        if (this.currentComment is null || !this.isEditorVisible || this.currentComment.Position is null)
        {
            this.SizeChanged?.Invoke(newContentSize);
            return;
        }

        try
        {
            var activeView = RevitContext.UiApplication.ActiveUIDocument.ActiveView;
            var (view, isSheetContext, commentOrigin, viewHwnd) = this.GetContext(activeView, this.currentComment.Position);

            if (viewHwnd != IntPtr.Zero)
            {
                // In sheet context the origin is already in sheet coordinates, so only model
                // positions are projected into the view.
                var viewPosition = isSheetContext
                    ? commentOrigin
                    : view.ProjectModelPointToView(commentOrigin, this.logger);
                var desiredRect = view.CalculateWindowRect(
                    viewPosition,
                    newContentSize.Width,
                    newContentSize.Height,
                    ShiftX,
                    ShiftY,
                    viewHwnd);

                var resultRect = view.PanViewToShowWindow(viewHwnd, desiredRect, CenteringMarginPixel, this.logger);
                // Only a returned rectangle that differs from the requested one leads to a new
                // editor location.
                if (resultRect != desiredRect)
                {
                    var newLocation = this.ComputeLocation(view, isSheetContext, commentOrigin, viewHwnd);
                    this.UpdateLocation(newLocation);
                }
            }
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to pan view to show comment editor.");
        }

        // Raised after any relocation, so listeners receive the new location before the new size.
        this.SizeChanged?.Invoke(newContentSize);
    }

    /// <summary>
    /// A comment that is pending creation is turned into a new DomainComment and requested for
    /// creation. An existing comment has its root content overwritten in place and an update
    /// requested. With no current comment, nothing is requested, but CommentChanged still fires
    /// with null. Failures are logged, not rethrown.
    /// </summary>
    public void SendComment(string text)
    {
        try
        {
            // A null current comment counts as not pending.
            if (this.currentComment?.PendingHiveCreate ?? false)
            {
                var newComment = this.CreateNewComment(text, this.currentComment);
                this.documentStateManager.Active!.CommentsManager.RequestNewComment(newComment);
            }
            else if (this.currentComment is not null)
            {
                this.currentComment.RootComment.Content = text;
                this.documentStateManager.Active!.CommentsManager.RequestCommentUpdate(this.currentComment);
            }

            this.CommentChanged?.Invoke(this.currentComment);
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to create ALMETIA comment.");
        }
    }

    /// <summary>
    /// The missing-root check throws before the try block, so callers see that exception. Failures
    /// while building or requesting the reply are only logged.
    /// </summary>
    public void SendReply(string text)
    {
        if (this.currentComment?.RootComment is null)
        {
            throw new InvalidOperationException("Can not send a reply for an empty ALMETIA comment.");
        }
        try
        {
            var reply = this.CreateReply(text, this.currentComment.RootComment);
            this.documentStateManager.Active!.CommentsManager.RequestNewReply(reply);
            this.CommentChanged?.Invoke(this.currentComment);
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to send reply.");
        }
    }

    public void EditReply(Guid replyId, string text)
    {
        if (this.currentComment?.RootComment is null)
        {
            throw new InvalidOperationException("Can not send a reply for an empty ALMETIA comment.");
        }
        try
        {
            // Replies are matched by ObjectId. A miss logs a warning and returns without raising
            // CommentChanged.
            var reply = this.currentComment.Replies.FirstOrDefault(r => r.ObjectId == replyId);
            if (reply is null)
            {
                this.logger.LogWarning("Unable to find reply for current comment.");
                return;
            }

            // A new object is built instead of mutating the stored reply. It keeps both original
            // timestamps and falls back to the current user's name for missing author fields.
            var updatedReply = new DomainComment
            {
                ObjectId = reply.ObjectId,
                TargetObjectId = this.currentComment.RootComment.ObjectId,
                Content = text,
                CreatedTimestamp = reply.CreatedTimestamp,
                ModifiedTimestamp = reply.ModifiedTimestamp,
                ModifiedBy = reply.ModifiedBy ?? this.GetCurrentUserDisplayNameString(),
                CreatedBy = reply.CreatedBy ?? this.GetCurrentUserDisplayNameString(),
            };

            this.documentStateManager.Active!.CommentsManager.RequestEditReply(updatedReply);
            this.CommentChanged?.Invoke(this.currentComment);
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to send reply.");
        }
    }

    /// <summary>
    /// Without an active document, no status request is made.
    /// </summary>
    public void SetCommentStatus(Guid commentId, DomainCommentStatus status)
    {
        try
        {
            this.documentStateManager.Active?.CommentsManager.RequestSetStatus(commentId, status);

            if (status == DomainCommentStatus.Resolved && !this.ShowResolvedComments)
            {
                // CloseEditor bypasses ShouldClose, so unsaved draft text is dropped without the
                // shake prompt.
                this.CloseEditor();
            }
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to set resolved status for comment {Id}.", commentId);
        }
    }

    public void DeleteComment(Guid commentId)
    {
        try
        {
            // This does not close the editor itself. OnRepositoryCommentChanged closes it when a
            // Delete change arrives for the open comment.
            this.documentStateManager.Active?.CommentsManager.RequestDeleteComment(commentId);
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to delete comment {Id}.", commentId);
        }
    }

    public void DeleteReply(Guid replyId)
    {
        try
        {
            // Passes the current comment as-is, which can be null.
            this.documentStateManager.Active?.CommentsManager.RequestDeleteReply(this.currentComment, replyId);
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to delete reply {Id}.", replyId);
        }
    }

    public void SetHostHandle(IntPtr hostHandle)
    {
        // Must be set before OpenEditorForComment. While it is zero, no click detector or focus
        // protection is created.
        this.currentWebViewHandle = hostHandle;
    }

    /// <summary>
    /// Null is stored as empty so IsCommentEmpty treats it as no input.
    /// </summary>
    public void ReplyTextChanged(string text) => this.currentReplyText = text ?? string.Empty;

    public void CommentTextChanged(string text) => this.currentCommentText = text ?? string.Empty;

    /// <summary>
    /// Returns true when nothing is open or the editor closed. Returns false when unsaved input
    /// blocked the close and the shake played. Whether a later attempt succeeds is up to
    /// dismissGuard.
    /// </summary>
    public bool Close()
    {
        if (!this.IsEditing)
        {
            return true;
        }

        if (this.ShouldClose())
        {
            this.CloseEditor();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Refuses to switch while the previous comment holds unsaved input. It then publishes the
    /// comment and its boards, and only positions and shows the editor once the view has a canvas
    /// handle. Any exception is logged as critical and leaves whatever state was already set.
    /// </summary>
    public void OpenEditorForComment(RevitComment revitComment)
    {
        revitComment.ThrowIfNull();

        try
        {
            // Only comments that already exist are logged. The Noodle flag is cleared only on this
            // branch, so a pending-create open leaves it set.
            if (!revitComment.PendingHiveCreate && revitComment.RootCommentId is not null)
            {
                var source = this.openingFromNoodle ? "Noodle" : "Cad";
                this.openingFromNoodle = false;
                this.logger.LogInformation("Comment opened - {CommentId}. Source {Source}.", revitComment.RootCommentId.Value, source);
            }

            // Moving to a different comment first goes through Close. If unsaved input refuses the
            // close, the open is abandoned. Reopening the same id skips Close and only replaces
            // the object.
            if (this.currentComment?.RootCommentId != revitComment.RootCommentId && !this.Close())
            {
                return;
            }

            var documentState = this.documentStateManager.Active!;
            // The null-forgiving access throws when RootCommentId is null. That exception is
            // caught below, after nothing has been changed.
            documentState.NoodleProjectViewModel.SetSelectedCommentId(revitComment.RootCommentId!.Value);
            this.currentComment = revitComment;
            this.isEditorVisible = true;
            documentState.CommentGraphicsManager.Activate(revitComment.RootCommentId!.Value);
            documentState.RequestMentionableUsersRefresh();

            // Subscribed before CommentChanged fires, so repository updates to this comment are
            // forwarded from then on.
            this.SubscribeToRepository(documentState.CommentsRepository);

            var activeView = RevitContext.UiApplication.ActiveUIDocument.ActiveView;

            // If we have a 2D view activated on a sheet, the position self is a sheet coordinate.
            // In this case, we need to map it to the 3D model coordinates.
            var (view, isSheetContext, commentOrigin, viewHwnd) = this.GetContext(activeView, this.currentComment.Position ?? XYZ.Zero);
            // Content events fire even without a canvas handle. In that case the return below
            // skips parenting and VisibilityChanged, but isEditorVisible is already true, so
            // OnRevitIdling keeps retrying the handle and position.
            this.BoardsChanged?.Invoke(documentState.NoodleProjectViewModel.Boards);
            this.CommentChanged?.Invoke(this.currentComment);
            // Gives each opened comment a fresh dismiss cycle.
            this.dismissGuard.Reset();

            if (viewHwnd == IntPtr.Zero)
            {
                return;
            }

            this.ParentWindowChanged?.Invoke(viewHwnd);

            // Any previous detector is disabled before it is replaced, so only one stays active.
            this.clickDetector?.Disable();
            this.clickDetector = this.currentWebViewHandle != IntPtr.Zero
                ? new ClickOutsideDetector(this.currentWebViewHandle)
                : null;
            if (this.clickDetector is not null)
            {
                // A click in the view goes through Close and may be refused. A click elsewhere in
                // Revit's UI force-closes and discards draft text.
                this.clickDetector.RevitViewClicked = () => this.Close();
                this.clickDetector.RevitUIClicked = () => this.ForceCloseEditor();
                this.clickDetector.RevitViewHandle = viewHwnd;
                this.clickDetector.Enable();
            }
            // Rebuilds focus protection if this handle differs from the one it was built for.
            this.UpdateFocusProtection(viewHwnd);

            var newLocation = this.ComputeLocation(view, isSheetContext, commentOrigin, viewHwnd);
            this.UpdateLocation(newLocation);

            // Raised last, so the editor becomes visible only after it has its parent and
            // location.
            this.VisibilityChanged?.Invoke(this.isEditorVisible);
        }
        catch (Exception e)
        {
            this.logger.LogCritical(e, "Failed to open editor for comment {Id}.", revitComment.RootCommentId);
        }
    }

    /// <summary>
    /// Consumed by the next OpenEditorForComment that logs an open.
    /// </summary>
    public void PrepareOpenFromNoodle() => this.openingFromNoodle = true;

    public void ForceCloseEditor()
    {
        if (!this.IsEditing)
        {
            return;
        }

        try
        {
            this.CloseEditor();
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to deactivate the comment editor.");
        }
    }

    public void ForceCloseEditorIfHidden(Guid? changedCommentId = null)
    {
        // Nothing is open, or the comment has no id.
        if (this.currentComment?.RootCommentId is not { } currentCommentId)
        {
            return;
        }
        // A null changedCommentId means the check applies to the current comment unconditionally.
        if (changedCommentId.HasValue && changedCommentId.Value != currentCommentId)
        {
            return; // Not our comment's graphics — ignore the change.
        }
        // Compared with false so that a missing active document (a null result) does not close the
        // editor.
        if (this.documentStateManager.Active?.CommentGraphicsManager.IsCommentVisible(currentCommentId) == false)
        {
            this.ForceCloseEditor();
        }
    }

    /// <summary>
    /// Detaches the Revit handlers, the mouse hook, the repository subscription and focus
    /// protection. It does not close the editor or disable the click detector.
    /// </summary>
    public void OnRevitShutdown()
    {
        if (RevitContext.UiApplication is not null)
        {
            RevitContext.UiApplication.Idling -= this.OnRevitIdling;
            RevitContext.UiApplication.SelectionChanged -= this.OnSelectionChanged;
        }

        this.commentIconDragMouseHook.Disable();
        this.UnsubscribeFromRepository();

        this.focusProtection?.Dispose();
        this.focusProtection = null;
    }

    /// <summary>
    /// On each idle cycle it first re-enables selection processing deferred from the previous
    /// cycle, then handles a pending direct open. Otherwise it re-places the visible editor from
    /// the current view state.
    /// </summary>
    private void OnRevitIdling(object sender, IdlingEventArgs e)
    {
        if (this.pendingRestoreSelection)
        {
            this.pendingRestoreSelection = false;
            PluginFacade.ProcessSelection = true;
        }

        // The pending id is consumed once. If the comment cannot be found, no editor opens, but
        // the selection restore is still scheduled.
        if (RevitTemporaryGraphicsHandler.ConsumePendingDirectEditorOpen() is { } pendingCommentId)
        {
            if (this.documentStateManager.Active?.CommentsManager.TryGetComment(pendingCommentId, out var pendingComment) == true)
            {
                this.OpenEditorForComment(pendingComment);
            }

            // Restore point-list selection to the selected point, same as on click-selection.
            // Deferred to Idling because Revit resets selection immediately after the selection event.
            this.pendingRestoreSelection = true;
            // Repositioning waits for the next idle cycle.
            return;
        }

        if (this.currentComment is null || !this.isEditorVisible)
        {
            return;
        }

        var activeView = RevitContext.UiApplication.ActiveUIDocument.ActiveView;
        var (view, isSheetContext, commentOrigin, viewHwnd) = this.GetContext(activeView, this.currentComment.Position ?? XYZ.Zero);

        if (viewHwnd == IntPtr.Zero)
        {
            return;
        }

        // After a view switch, the click detector and focus protection are moved to the new canvas
        // handle. ParentWindowChanged is raised on every idle regardless.
        if (this.currentParentWindow != viewHwnd)
        {
            if (this.clickDetector is not null)
            {
                this.clickDetector.RevitViewHandle = viewHwnd;
            }
            this.UpdateFocusProtection(viewHwnd);
        }

        this.ParentWindowChanged?.Invoke(viewHwnd);

        // Recomputed on every idle cycle, so the editor keeps tracking the point while the view is
        // panned or zoomed.
        var newLocation = this.ComputeLocation(view, isSheetContext, commentOrigin, viewHwnd);
        this.UpdateLocation(newLocation);
    }

    /// <summary>
    /// A user selection change force-closes the editor and discards any draft text.
    /// </summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignore programmatically triggered selection (e.g., by plugin fixing selection)
        if (!PluginFacade.ProcessSelection)
        {
            return;
        }

        // Close when a real Revit-level selection event is triggered
        if (sender is UIApplication app && app.ActiveUIDocument == null)
        {
            // Ignores selection events while there is no active document.
            return;
        }

        this.ForceCloseEditor();
    }

    /// <summary>
    /// Gets the view and coordinates to use for comment editor positioning.
    /// </summary>
    /// <returns>
    /// A tuple containing: (viewToUse, isSheetContext, commentOrigin, viewHandle)
    /// - viewToUse: The view used for coordinate calculations (sheet view or active 3D view)
    /// - isSheetContext: True if using sheet coordinates and need to use sheet-based transformation
    /// - commentOrigin: The comment position in the appropriate coordinate space
    /// - viewHandle: Window handle of the Revit view
    /// </returns>
    private (View viewToUse, bool isSheetContext, XYZ commentOrigin, nint viewHandle) GetContext(View activeView, XYZ modelPosition)
    {
        // The try covers only the sheet projection. Any failure, including FindViewport throwing,
        // falls back to model context with the unchanged position.
        try
        {
            if (activeView.IsViewActivatedOnSheet(RevitContext.UiApplication.MainWindowHandle))
            {
                var activeViewPort = this.FindViewport(activeView);
                var sheetPosition = activeView.ProjectModelPointToSheetCoordinates(activeViewPort, modelPosition);
                return (activeView, true, sheetPosition, GetViewHwnd(activeView));
            }
        }
        catch (Exception e)
        {
            this.logger.LogWarning(e, "Failed to project 3D position to sheet coordinates; falling back to active view.");
        }

        // Model view
        return (activeView, false, modelPosition, GetViewHwnd(activeView));
    }

    /// <summary>
    /// Chooses the sheet or the model mapping to match the coordinate space GetContext returned.
    /// </summary>
    private Point ComputeLocation(View activeView, bool isSheetContext, XYZ position, nint viewHwnd)
    {
        if (!isSheetContext)
        {
            return this.Get2DLocation(activeView, position, viewHwnd);
        }

        // Position is in sheet coordinate space - map it using sheet routines.
        return Get2DLocationForSheet(activeView, position, viewHwnd);
    }

    /// <summary>
    /// Logs and then throws. GetContext catches the exception and falls back to model context.
    /// </summary>
    private Viewport FindViewport(View view)
    {
        if (!view.TryFindViewportForView(out var viewport))
        {
            this.logger.LogError("The sheet associated with active view can't be found.");
            throw new InvalidOperationException($"No viewport found on any sheet for view '{view.Name}' (id {view.Id}).");
        }

        return viewport;
    }

    private static nint GetViewHwnd(View view) => view.GetCommentCanvasWindowHandle();

    /// <summary>
    /// Projects the point into view coordinates, converts it to DIP with the view's screen scales,
    /// then applies the DPI-scaled offset. Example: view X 10, top-left X 4, scaleX 20 gives 120.
    /// Bottom-right Y 5, view Y 2, scaleY 20 gives 60. At DPI scale 1.5 the result is (157, 30).
    /// </summary>
    private Point Get2DLocation(
        View view,
        XYZ commentOrigin,
        nint viewHwnd)
    {
        var viewPosition = view.ProjectModelPointToView(commentOrigin, this.logger);

        var (scaleX, scaleY, topLeftXYZ, bottomRightXYZ) = view.CalculateViewScreenScales();

        // Calculate pixel positions in logical (DIP) coordinates.
        var xDip = (viewPosition.X - topLeftXYZ.X) * scaleX;
        // Subtracting the view Y from the reference Y makes screen Y grow as view Y falls.
        var yDip = (bottomRightXYZ.Y - viewPosition.Y) * scaleY;

        // Scale the canvas-space shift up to DIP (the comment editor always renders
        // in logical/DIP coordinates) without adding any compensation.
        var dpiScale = NativeMethods.GetDpiScale(viewHwnd);

        // The int cast truncates toward zero, so 157.5 becomes 157.
        var positionX = (int)(xDip + (ShiftX * dpiScale));
        var positionY = (int)(yDip - (ShiftY * dpiScale));
        return new Point(positionX, positionY);
    }

    /// <summary>
    /// Same arithmetic as Get2DLocation, but with sheet-space scales and a point that is already in
    /// sheet coordinates.
    /// </summary>
    private static Point Get2DLocationForSheet(
        View activeView3D,
        XYZ sheetPosition,
        nint viewHwnd)
    {
        var (scaleX, scaleY, viewportTopLeft, viewportBottomRight) = activeView3D.CalculateSheetViewScreenScales();

        // Calculate pixel positions in logical (DIP) coordinates.
        var xDip = (sheetPosition.X - viewportTopLeft.X) * scaleX;
        var yDip = (viewportBottomRight.Y - sheetPosition.Y) * scaleY;

        // Scale the canvas-space shift up to DIP (the comment editor always renders
        // in logical/DIP coordinates) without adding any compensation.
        var dpiScale = NativeMethods.GetDpiScale(viewHwnd);

        var positionX = (int)(xDip + (ShiftX * dpiScale));
        var positionY = (int)(yDip - (ShiftY * dpiScale));

        return new Point(positionX, positionY);
    }

    /// <summary>
    /// Copies the camera and target data from the pending root comment. ObjectId reuses
    /// RootCommentId, the id the graphics were activated with. A null RootCommentId throws here,
    /// and SendComment logs it.
    /// </summary>
    private DomainComment CreateNewComment(string content, RevitComment revitComment)
    {
        var comment = new DomainComment
        {
            Content = content ?? string.Empty,
            ObjectId = revitComment.RootCommentId!.Value,
            CameraTransformationMatrix = revitComment.RootComment?.CameraTransformationMatrix,
            CameraTarget = revitComment.RootComment?.CameraTarget,
            CameraTargetUnit = revitComment.RootComment?.CameraTargetUnit,
            CameraProjectionType = revitComment.RootComment?.CameraProjectionType,
            CameraFieldOfViewDegrees = revitComment.RootComment?.CameraFieldOfViewDegrees,
            CameraZoom = revitComment.RootComment?.CameraZoom,
            CameraAspect = revitComment.RootComment?.CameraAspect,
            CameraNear = revitComment.RootComment?.CameraNear,
            CameraFar = revitComment.RootComment?.CameraFar,
            CameraLeft = revitComment.RootComment?.CameraLeft,
            CameraRight = revitComment.RootComment?.CameraRight,
            CameraBottom = revitComment.RootComment?.CameraBottom,
            CameraTop = revitComment.RootComment?.CameraTop,
            Status = revitComment.RootComment?.Status,
            TargetPoint = revitComment.RootComment?.TargetPoint,
            CreatedBy = this.GetCurrentUserDisplayNameString(),
        };
        return comment;
    }

    /// <summary>
    /// A reply gets a fresh Guid and points at its parent through TargetObjectId. Timestamps are
    /// left at their defaults.
    /// </summary>
    private DomainComment CreateReply(string content, DomainComment parent)
    {
        var reply = new DomainComment
        {
            Content = content ?? string.Empty,
            ObjectId = Guid.NewGuid(),
            TargetObjectId = parent.ObjectId,
            CreatedBy = this.GetCurrentUserDisplayNameString(),
        };
        return reply;
    }

    private string GetCurrentUserDisplayNameString()
    {
        // Falls back to a fixed author label when no credentials are available.
        return this.userCredentialsProvider.GetUserCredentials()?.UserDisplayName ?? "(Zalsavex) Unknown Author";
    }

    /// <summary>
    /// Requires an active document. All state is cleared before the events fire, so handlers
    /// already see IsEditing as false. Graphics cleanup runs last, using the captured comment.
    /// </summary>
    private void CloseEditor()
    {
        this.documentStateManager.Active!.NoodleProjectViewModel.SetSelectedCommentId(default);
        this.shakeAnimation.Cancel();

        this.clickDetector?.Disable();
        this.clickDetector = null;
        this.pendingRestoreSelection = false;

        var closedComment = this.currentComment;
        this.currentComment = null;
        this.isEditorVisible = false;
        this.currentReplyText = string.Empty;
        this.currentCommentText = string.Empty;
        // Zeroed before UpdateFocusProtection is called with zero, which disposes the protection.
        this.currentParentWindow = IntPtr.Zero;

        this.UnsubscribeFromRepository();
        this.UpdateFocusProtection(IntPtr.Zero);
        // Raised with null to tell listeners no comment is open.
        this.CommentChanged?.Invoke(this.currentComment);
        this.VisibilityChanged?.Invoke(this.isEditorVisible);

        if (closedComment is not null)
        {
            this.HandleClosedCommentCleanup(closedComment);
        }
    }

    /// <summary>
    /// If the comment has graphics, they are deactivated when the manager still knows the comment
    /// and removed when it does not. A pending-create comment then has its graphics removed and a
    /// deletion requested, so it can be deactivated first and removed afterwards. Errors are
    /// logged.
    /// </summary>
    private void HandleClosedCommentCleanup(RevitComment closedComment)
    {
        try
        {
            var documentState = this.documentStateManager.Active;
            var commentGraphicsManager = documentState?.CommentGraphicsManager;
            var commentsManager = documentState?.CommentsManager;

            if (commentGraphicsManager is not null
                && closedComment.RootCommentId.HasValue
                && commentGraphicsManager.HasGraphics(closedComment.RootCommentId.Value))
            {
                // Re-activate if the comment still belongs to the document, otherwise clean up.
                if (commentsManager is not null
                    && commentsManager.TryGetComment(closedComment.RootCommentId.Value, out _))
                {
                    commentGraphicsManager.Deactivate(closedComment.RootCommentId.Value);
                }
                else
                {
                    commentGraphicsManager.Remove(closedComment.RootCommentId.Value);
                }
            }

            // Discard unsaved new comments at Hive once their editor is closed.
            if (closedComment.PendingHiveCreate && closedComment.RootComment is not null)
            {
                if (commentGraphicsManager is not null
                    && closedComment.RootCommentId.HasValue)
                {
                    commentGraphicsManager.Remove(closedComment.RootCommentId.Value);
                }

                commentsManager?.RequestDeleteComment(closedComment.RootComment.ObjectId);
            }
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to handle comment editor closed for comment {Id}.", closedComment.RootCommentId);
        }
    }

    /// <summary>
    /// Tears protection down when the parent or the editor handle is zero. It builds a new instance
    /// when none exists or the parent changed, then enables it only while the editor is visible.
    /// </summary>
    private void UpdateFocusProtection(nint parentWindow)
    {
        try
        {
            if (parentWindow == IntPtr.Zero || this.currentWebViewHandle == IntPtr.Zero)
            {
                this.focusProtection?.Disable();
                this.focusProtection?.Dispose();
                this.focusProtection = null;
                return;
            }

            if (this.focusProtection == null || this.currentParentWindow != parentWindow)
            {
                this.focusProtection?.Dispose();
                var focusLogger = this.loggerFactory.CreateLogger<FocusProtection>();
                this.focusProtection = new FocusProtection(
                    this.currentWebViewHandle,
                    parentWindow,
                    focusLogger);
                this.currentParentWindow = parentWindow;
            }

            // When the editor is hidden, an instance that still exists is kept but disabled.
            if (this.focusProtection is not null && this.isEditorVisible)
            {
                this.focusProtection.Enable();
            }
            else
            {
                this.focusProtection?.Disable();
            }
        }
        catch (Exception e)
        {
            this.logger.LogWarning(e, "Failed to update focus protection.");
        }
    }

    /// <summary>
    /// Subscribing to the same instance is a no-op, which avoids a double handler. Switching
    /// documents moves the subscription to the new repository.
    /// </summary>
    private void SubscribeToRepository(RevitCommentsRepository repository)
    {
        if (this.subscribedRepository == repository)
        {
            return;
        }

        this.UnsubscribeFromRepository();
        this.subscribedRepository = repository;
        this.subscribedRepository.CommentChanged += this.OnRepositoryCommentChanged;
    }

    private void UnsubscribeFromRepository()
    {
        if (this.subscribedRepository != null)
        {
            this.subscribedRepository.CommentChanged -= this.OnRepositoryCommentChanged;
            this.subscribedRepository = null!;
        }
    }

    /// <summary>
    /// Ignores changes to any comment other than the visible open one. Delete closes the editor.
    /// Other changes adopt the repository's instance, then either close it (when it is resolved and
    /// resolved comments are hidden) or forward it.
    /// </summary>
    private void OnRepositoryCommentChanged(object? sender, CommentChangedEventArgs args)
    {
        if (args.Comment is not RevitComment revitComment)
        {
            this.logger.LogError("Unknown type of comment changed in the repository.");
            return;
        }

        if (this.currentComment is null || !this.isEditorVisible || this.currentComment.RootCommentId != revitComment.RootCommentId)
        {
            return;
        }

        if (args.ChangeType == DomainChangeType.Delete)
        {
            this.CloseEditor();
            return;
        }

        this.currentComment = revitComment;

        // Close the editor if the comment was resolved and ShowResolvedComments is disabled
        if (!this.ShowResolvedComments)
        {
            // Status is stored as text, so it is compared with the enum member's name.
            if (this.currentComment.RootComment?.Status == DomainCommentStatus.Resolved.ToString())
            {
                this.CloseEditor();
                return;
            }
        }

        this.CommentChanged?.Invoke(this.currentComment);
    }

    private void UpdateLocation(Point newLocation)
    {
        // Stored so the shake animation starts from the latest location.
        this.shakeAnimation.Position = newLocation;
        this.LocationChanged?.Invoke(new DomainPoint3D((double)newLocation.X, (double)newLocation.Y, 0));
    }

    /// <summary>
    /// Drafts are Tiptap JSON. A document whose nodes hold only whitespace counts as empty, just
    /// like a blank string.
    /// </summary>
    private static bool IsCommentEmpty(string? content) => string.IsNullOrWhiteSpace(content)
        || TiptapNode.IsNullOrWhiteSpace(TiptapDocumentSerializer.FromJson(content));

    private bool HasUnsavedEditorInput()
        => !IsCommentEmpty(this.currentReplyText) || !IsCommentEmpty(this.currentCommentText);

    /// <summary>
    /// Unsaved reply or comment text blocks the close and plays the shake, unless dismissGuard
    /// allows the dismissal.
    /// </summary>
    private bool ShouldClose()
    {
        if (this.HasUnsavedEditorInput() && !this.dismissGuard.ShouldDismiss())
        {
            this.shakeAnimation.Play();
            return false;
        }
        return true;
    }
}
