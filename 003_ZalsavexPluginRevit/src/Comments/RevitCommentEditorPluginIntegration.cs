/*
 * Keeps one comment editor tied to Revit. It opens the editor for one RevitComment at a time,
 * places it on screen next to the comment's position in the active view or its sheet, and passes
 * send, reply, edit, status and delete actions to the active document's CommentsManager. Revit's
 * Idling event moves the editor and opens notes queued by RevitTemporaryGraphicsHandler. A
 * selection change, a click outside the editor, a repository delete, or resolving a note while
 * resolved notes are hidden closes it. currentComment and isEditorVisible are the shared state,
 * and CloseEditor is the only path that sets them back to empty. Closing with unsent text in
 * either editor box is refused and the editor shakes instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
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
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Animations;
using Zalsavex.Plugin.UI.ViewModels;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace Zalsavex.Plugin.Revit.Comments
{
    /// <summary>
    /// Connects the comment editor to the Revit views, the selection and the comment repository.
    /// </summary>
    internal partial class RevitCommentEditorPluginIntegration : IRevitCommentEditorIntegration
    {
        /// <summary>
        /// Offset of the editor from the comment's projected point, in unscaled pixels.
        /// Get2DLocation multiplies it by the window's DPI scale, and ShiftX is also passed to
        /// CalculateWindowRect so the panning check uses the same offset.
        /// </summary>
        const int ShiftX = 25;
        const int ShiftY = 20;

        /// <summary>
        /// Margin handed to both CalculateWindowRect and PanViewToShowWindow, so the rectangle that
        /// is built and the one the view is panned to fit use the same spacing.
        /// </summary>
        const int CenteringMarginPixel = 20;

        private readonly IUserCredentialsProvider userCredentialsProvider;
        private readonly CommentIconDragMouseHook commentIconDragMouseHook;
        private readonly ILogger<RevitCommentEditorPluginIntegration> logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly DocumentStateManager documentStateManager;
        private readonly CommentEditorShakeAnimation shakeAnimation;
        /// <summary>
        /// The repository whose CommentChanged event is currently handled. It is kept so that there
        /// is at most one subscription, and so the handler can be detached from the same instance.
        /// </summary>
        private RevitCommentsRepository? subscribedRepository;

        private RevitComment? currentComment;
        private bool isEditorVisible;
        /// <summary>
        /// Set by PrepareOpenFromNoodle just before an open request. It only changes the source
        /// label logged by OpenEditorForComment, which clears it after logging.
        /// </summary>
        private bool openingFromNoodle;
        private FocusProtection? focusProtection;
        /// <summary>
        /// The view canvas handle that focusProtection was built for. OnRevitIdling compares it
        /// with the current canvas to notice that the comment now sits in another view window.
        /// </summary>
        private IntPtr currentParentWindow;
        /// <summary>
        /// Editor host handle from SetHostHandle. While it is zero, no ClickOutsideDetector or
        /// FocusProtection is created.
        /// </summary>
        private IntPtr currentWebViewHandle;
        private ClickOutsideDetector? clickDetector;

        public bool IsEditing => currentComment != null;

        public RevitComment? CurrentComment => currentComment;

        /// <summary>
        /// False when there is no active document, so resolved notes then count as hidden and close
        /// the editor.
        /// </summary>
        public bool ShowResolvedComments =>
            documentStateManager.Active?.NoodleProjectViewModel.ShowResolvedComments ?? false;

        public event ICommentEditorPluginIntegration.VisibilityChangedDelegate? VisibilityChanged;
        public event ICommentEditorPluginIntegration.ParentWindowChangedDelegate? ParentWindowChanged;
        public event ICommentEditorPluginIntegration.LocationChangedDelegate? LocationChanged;
        public event ICommentEditorPluginIntegration.SizeChangedDelegate? SizeChanged;
        public event ICommentEditorPluginIntegration.CommentChangedDelegate? CommentChanged;
        public event ICommentEditorPluginIntegration.BoardsChangedDelegate? BoardsChanged;

        /// <summary>
        /// Decides whether a close attempt with unsent input may go through anyway.
        /// OpenEditorForComment resets it each time an editor opens.
        /// </summary>
        private readonly CommentEditorDismissGuard dismissGuard = new();

        private string currentReplyText = string.Empty;
        private string currentCommentText = string.Empty;

        public RevitCommentEditorPluginIntegration(
            IUserCredentialsProvider userCredentialsProvider,
            CommentIconDragMouseHook commentIconDragMouseHook,
            DocumentStateManager documentStateManager,
            ILogger<RevitCommentEditorPluginIntegration> logger,
            ILoggerFactory loggerFactory)
        {
            this.userCredentialsProvider = userCredentialsProvider;
            this.commentIconDragMouseHook = commentIconDragMouseHook;
            this.documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
            this.logger = logger;
            this.loggerFactory = loggerFactory;

            // Revit events are subscribed only when a UI application exists. OnRevitShutdown
            // removes the same handlers under the same check.
            if (RevitContext.UiApplication != null)
            {
                RevitContext.UiApplication.SelectionChanged += OnSelectionChanged;
                RevitContext.UiApplication.Idling += OnRevitIdling;
                commentIconDragMouseHook.Enable();
            }
            else
            {
                // Headless environments have no Revit UI; the comment editor is unavailable there.
                logger.LogWarning("RevitContext.UiApplication is null - skipping event subscriptions. This is expected in headless environments like Clarity.");
            }

            // Each animated position of the shake is raised as LocationChanged with Z set to 0,
            // the same shape UpdateLocation uses for ordinary moves.
            shakeAnimation = new CommentEditorShakeAnimation { PositionUpdater = p => LocationChanged?.Invoke(new DomainPoint3D(p.X, p.Y, 0)) };
        }

        /// <summary>
        /// Re-checks placement when the editor content changes size. The new rectangle is built at
        /// the comment's screen point, and the view is panned if the rectangle does not fit. A pan
        /// moves the comment on screen, so the location is computed again. SizeChanged is raised in
        /// every case, including when there is no visible comment and when projection or panning
        /// throws.
        /// </summary>
        public void ContentHeightChanged(Size newContentSize)
        {
            if (currentComment == null || !isEditorVisible || currentComment.Position is null)
            {
                SizeChanged?.Invoke(newContentSize);
                return;
            }
            try
            {
                View activeView = RevitContext.UiApplication!.ActiveUIDocument.ActiveView;
                var context = GetContext(activeView, currentComment.Position);

                if (context.Hwnd != IntPtr.Zero)
                {
                    // In sheet context GetContext already returned sheet coordinates. Model
                    // positions must first be projected into the view's plane.
                    XYZ origin = context.IsSheetContext ? context.Position
                        : context.View.ProjectModelPointToView(context.Position, logger);
                    Rectangle windowRect = context.View.CalculateWindowRect(origin, newContentSize.Width, newContentSize.Height, ShiftX, CenteringMarginPixel, context.Hwnd);
                    Rectangle result = context.View.PanViewToShowWindow(context.Hwnd, windowRect, CenteringMarginPixel, logger);
                    // A returned rectangle that differs from the requested one means the view was
                    // panned. The comment's screen point moved with it, so the editor follows.
                    if (result != windowRect)
                    {
                        UpdateLocation(ComputeLocation(context.View, context.IsSheetContext, context.Position, context.Hwnd));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to pan view to show comment editor.");
                // Fall through and resize anyway.
            }
            SizeChanged?.Invoke(newContentSize);
        }

        /// <summary>
        /// Called when the user clicks Send in the comment editor.
        /// </summary>
        public void SendComment(string text)
        {
            try
            {
                if (currentComment?.PendingHiveCreate == true)
                {
                    var request = CreateNewComment(text, currentComment);
                    documentStateManager.Active!.CommentsManager.RequestNewComment(request);
                }
                else if (currentComment != null)
                {
                    currentComment.RootComment.Content = text;
                    documentStateManager.Active!.CommentsManager.RequestCommentUpdate(currentComment);
                }
                CommentChanged?.Invoke(currentComment);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to create ALMETIA comment.");
            }
        }

        /// <summary>
        /// Called when the user clicks Send reply in the comment editor.
        /// </summary>
        public void SendReply(string text)
        {
            if (currentComment?.RootComment is null)
            {
                throw new InvalidOperationException("Can not send a reply for an empty ALMETIA comment.");
            }
            try
            {
                var request = CreateReply(text, currentComment.RootComment);
                documentStateManager.Active!.CommentsManager.RequestNewReply(request);
                CommentChanged?.Invoke(currentComment);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send reply.");
            }
        }
        /// <summary>
        /// Edits a reply of the current comment by its ObjectId. The request keeps the reply's id
        /// and timestamps and targets the root comment. When the stored author fields are null, the
        /// current user's display name is used. An unknown replyId logs a warning and raises no
        /// CommentChanged.
        /// </summary>
        public void EditReply(Guid replyId, string text)
        {
            if (currentComment?.RootComment is null)
            {
                throw new InvalidOperationException("Can not send a reply for an empty ALMETIA comment.");
            }
            try
            {
                var reply = currentComment.Replies.FirstOrDefault(r => r.ObjectId == replyId);
                if (reply is null)
                {
                    logger.LogWarning("Unable to find reply for current comment.");
                    return;
                }
                var request = new DomainComment
                {
                    ObjectId = reply.ObjectId,
                    TargetObjectId = currentComment.RootComment.ObjectId,
                    Content = text,
                    CreatedTimestamp = reply.CreatedTimestamp,
                    ModifiedTimestamp = reply.ModifiedTimestamp,
                    ModifiedBy = reply.ModifiedBy ?? GetCurrentUserDisplayNameString(),
                    CreatedBy = reply.CreatedBy ?? GetCurrentUserDisplayNameString()
                };
                documentStateManager.Active!.CommentsManager.RequestEditReply(request);
                CommentChanged?.Invoke(currentComment);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to send reply.");
            }
        }

        /// <summary>
        /// Called when the user toggles a comment note resolved/unresolved from the editor.
        /// </summary>
        public void SetCommentStatus(Guid commentId, DomainCommentStatus status)
        {
            try
            {
                documentStateManager.Active?.CommentsManager.RequestSetStatus(commentId, status);
                if (status == DomainCommentStatus.Resolved && !ShowResolvedComments)
                {
                    // Resolved notes are hidden, so the editor closes.
                    CloseEditor();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to set resolved status for comment {Id}.", commentId);
            }
        }
        /// <summary>
        /// Only requests the delete. The editor itself closes when the repository reports a Delete
        /// for the comment being edited, in OnRepositoryCommentChanged.
        /// </summary>
        public void DeleteComment(Guid commentId)
        {
            try
            {
                documentStateManager.Active?.CommentsManager.RequestDeleteComment(commentId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to delete comment {Id}.", commentId);
            }
        }
        public void DeleteReply(Guid replyId)
        {
            try
            {
                // currentComment is passed as-is, so the manager sees which comment the reply
                // belongs to.
                documentStateManager.Active?.CommentsManager.RequestDeleteReply(currentComment, replyId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to delete reply {Id}.", replyId);
            }
        }

        /// <summary>
        /// Stores the hosting window handle of the editor.
        /// </summary>
        public void SetHostHandle(IntPtr hostHandle)
        {
            currentWebViewHandle = hostHandle;
        }

        public void ReplyTextChanged(string text)
        {
            // Null is stored as empty so IsCommentEmpty treats it as no unsent input.
            currentReplyText = text ?? string.Empty;
        }

        public void CommentTextChanged(string text)
        {
            currentCommentText = text ?? string.Empty;
        }

        /// <summary>
        /// Returns true when nothing is open or the editor was closed. It returns false when unsent
        /// input kept it open; OpenEditorForComment relies on this to stop switching comments.
        /// </summary>
        public bool Close()
        {
            if (!IsEditing)
            {
                return true;
            }
            if (ShouldClose())
            {
                CloseEditor();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Opens or refreshes the editor for a comment. It logs the open source, closes another
        /// open comment first, and marks the comment selected with active graphics. It subscribes
        /// to the repository and raises BoardsChanged and CommentChanged. These two events are
        /// raised before the canvas check, so the editor content updates even when no view canvas
        /// handle is found. VisibilityChanged is raised only after the parent window, click
        /// detection, focus protection and location are set.
        /// </summary>
        public void OpenEditorForComment(RevitComment revitComment)
        {
            revitComment.ThrowIfNull(nameof(revitComment));
            try
            {
                // Log where an existing comment was opened from.
                if (revitComment.PendingHiveCreate == false && revitComment.RootCommentId != null)
                {
                    string source = this.openingFromNoodle ? "Noodle" : "Cad";
                    this.openingFromNoodle = false;
                    logger.LogInformation("Comment opened - {CommentId}. Source {Source}.", revitComment.RootCommentId.Value, source);
                }

                // Switching to another comment closes the current one first.
                if (this.currentComment != null && this.currentComment.RootCommentId != revitComment.RootCommentId)
                {
                    if (!Close()) return; // The current open editor refuses to close (unsent text).
                }

                DocumentState state = documentStateManager.Active!;

                state.NoodleProjectViewModel.SetSelectedCommentId(revitComment.RootCommentId!.Value);

                currentComment = revitComment;
                isEditorVisible = true;
                // Activating by RootCommentId needs an id here. The Value access throws for a
                // comment without one, and the catch below logs that as critical.
                state.CommentGraphicsManager.Activate(revitComment.RootCommentId!.Value);
                state.RequestMentionableUsersRefresh();
                SubscribeToRepository(state.CommentsRepository);

                View activeView = RevitContext.UiApplication!.ActiveUIDocument!.ActiveView;
                // A comment with no position is placed at the model origin.
                var context = GetContext(activeView, currentComment.Position ?? XYZ.Zero);

                BoardsChanged?.Invoke(state.NoodleProjectViewModel.Boards);
                CommentChanged?.Invoke(currentComment);
                dismissGuard.Reset();
                if (context.Hwnd == IntPtr.Zero)
                {
                    return;
                }

                ParentWindowChanged?.Invoke(context.Hwnd);
                {
                    // Any detector from the previous open is disabled before a new one is created.
                    // A click in the Revit view goes through the guarded Close, while a click
                    // elsewhere in the Revit UI force-closes.
                    clickDetector?.Disable();
                    clickDetector = currentWebViewHandle != IntPtr.Zero
                        ? new ClickOutsideDetector(currentWebViewHandle)
                        : null;
                    if (clickDetector != null)
                    {
                        clickDetector.RevitViewClicked = () => Close();
                        clickDetector.RevitUIClicked = () => ForceCloseEditor();
                        clickDetector.RevitViewHandle = context.Hwnd;
                        clickDetector.Enable();
                    }
                }
                UpdateFocusProtection(context.Hwnd);
                UpdateLocation(ComputeLocation(context.View, context.IsSheetContext, context.Position, context.Hwnd));
                VisibilityChanged?.Invoke(isEditorVisible);
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "Failed to open editor for comment {Id}.", revitComment!.RootCommentId);
            }
        }

        /// <summary>
        /// Must be called right before OpenEditorForComment so its log line reports the open as
        /// coming from Noodle instead of Cad.
        /// </summary>
        public void PrepareOpenFromNoodle() => openingFromNoodle = true;

        /// <summary>
        /// Dismisses the editor without the unsent-input confirmation.
        /// </summary>
        public void ForceCloseEditor()
        {
            if (!IsEditing)
            {
                return;
            }
            try
            {
                CloseEditor();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to deactivate the comment editor.");
            }
        }

        /// <summary>
        /// The mouse hook is disabled and the repository and focus protection are released even
        /// when there was no UI application to unsubscribe from.
        /// </summary>
        public void OnRevitShutdown()
        {
            if (RevitContext.UiApplication != null)
            {
                RevitContext.UiApplication.Idling -= OnRevitIdling;
                RevitContext.UiApplication.SelectionChanged -= OnSelectionChanged;
            }
            commentIconDragMouseHook.Disable();
            UnsubscribeFromRepository();
            focusProtection?.Dispose();
            focusProtection = null;
        }

        /// <summary>
        /// Set when an Idling pass handled a queued note. The next pass uses it to turn
        /// PluginFacade.ProcessSelection back on, and CloseEditor clears it.
        /// </summary>
        private bool pendingRestoreSelection;

        /// <summary>
        /// Opens or refreshes the comment editor when Revit is idle.
        /// </summary>
        /// <remarks>
        /// A clicked CAD note is opened here as a deferred request; selection processing is restored on
        /// the following Idling call.
        /// </remarks>
        private void OnRevitIdling(object? sender, IdlingEventArgs e)
        {
            // ProcessSelection comes back on one Idling pass after the editor was opened. Until
            // then OnSelectionChanged returns early instead of force-closing the editor that was
            // just opened.
            if (pendingRestoreSelection)
            {
                pendingRestoreSelection = false;
                PluginFacade.ProcessSelection = true;
            }

            // Open the comment editor for the clicked CAD note.
            Guid? toOpen = RevitTemporaryGraphicsHandler.ConsumePendingDirectEditorOpen();
            if (toOpen != null)
            {
                // A queued id the manager does not know is dropped, but the restore of selection
                // processing is still scheduled.
                if (documentStateManager.Active?.CommentsManager.TryGetComment(toOpen.Value, out RevitComment target) == true)
                {
                    OpenEditorForComment(target);
                }
                pendingRestoreSelection = true;
                // Returning here skips repositioning on this pass. The next pass repositions the
                // new editor.
                return;
            }

            if (currentComment == null || !isEditorVisible)
            {
                return;
            }

            View activeView = RevitContext.UiApplication!.ActiveUIDocument!.ActiveView;
            var context = GetContext(activeView, currentComment.Position ?? XYZ.Zero);
            if (context.Hwnd == IntPtr.Zero)
            {
                return;
            }

            // Only a canvas change rebuilds focus protection and retargets the click detector.
            // ParentWindowChanged and the location are still raised on every Idling pass while the
            // editor is visible.
            if (currentParentWindow != context.Hwnd)
            {
                // The comment moved to a different view canvas; keep protection and click detection pointed at it.
                if (clickDetector != null)
                {
                    clickDetector.RevitViewHandle = context.Hwnd;
                }
                UpdateFocusProtection(context.Hwnd);
            }

            ParentWindowChanged?.Invoke(context.Hwnd);
            UpdateLocation(ComputeLocation(context.View, context.IsSheetContext, context.Position, context.Hwnd));
        }

        /// <summary>
        /// Closes the comment editor when the selection changes.
        /// </summary>
        /// <param name="sender">The API application that raised the selection event.</param>
        /// <param name="e">The Revit selection event data.</param>
        private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Nothing happens while selection processing is switched off, or when the event comes
            // from an application with no active document.
            if (!PluginFacade.ProcessSelection
                || (sender is UIApplication application && application.ActiveUIDocument == null))
            {
                return;
            }
            ForceCloseEditor();
        }

        /// <summary>
        /// Determines whether the active view is placed on a sheet.
        /// Returns the comment position in sheet coordinates in that case, otherwise the model position.
        /// </summary>
        private (View View, bool IsSheetContext, XYZ Position, IntPtr Hwnd) GetContext(View activeView, XYZ modelPosition)
        {
            try
            {
                if (activeView.IsViewActivatedOnSheet(RevitContext.UiApplication!.MainWindowHandle))
                {
                    Viewport viewport = FindViewport(activeView);
                    XYZ sheetPosition = activeView.ProjectModelPointToSheetCoordinates(viewport, modelPosition);
                    return (activeView, true, sheetPosition, GetViewHwnd(activeView));
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to project 3D position to sheet coordinates; falling back to active view.");
            }

            return (activeView, false, modelPosition, GetViewHwnd(activeView));
        }

        /// <summary>
        /// Computes the Windows Forms location based on whether we're in sheet context or not
        /// </summary>
        private Point ComputeLocation(View activeView, bool isSheetContext, XYZ position, IntPtr viewHwnd)
        {
            if (!isSheetContext)
            {
                return Get2DLocation(activeView, position, viewHwnd);
            }

            // For sheet context, position already contains sheet coordinates.
            return Get2DLocationForSheet(activeView, position, viewHwnd);
        }
        /// <summary>
        /// Helper method to find a viewport containing the specified view across all sheets
        /// </summary>
        private Viewport FindViewport(View view)
        {
            // Throws instead of returning null. GetContext catches the exception and falls back to
            // the model position.
            if (!view.TryFindViewportForView(out Viewport? viewport))
            {
                logger.LogError("The sheet associated with active view can't be found."); // This should never happen.
                throw new InvalidOperationException($"No viewport found on any sheet for view '{view.Name}' (id {view.Id}).");
            }
            return viewport!;
        }

        // Helper method to get HWND
        private static IntPtr GetViewHwnd(View view)
        {
            return view.GetCommentCanvasWindowHandle();
        }

        /// <summary>
        /// Gets the 2D location for a comment in the active view
        /// </summary>
        private Point Get2DLocation(View view, XYZ commentOrigin, IntPtr viewHwnd)
        {
            XYZ viewSpaceCenter = view.ProjectModelPointToView(commentOrigin, logger);
            var (scaleX, scaleY, vmin, vmax) = view.CalculateViewScreenScales();
            double x = (viewSpaceCenter.X - vmin.X) * scaleX;
            double y = (vmax.Y - viewSpaceCenter.Y) * scaleY;
            double dpiScale = NativeMethods.GetDpiScale(viewHwnd);
            int shiftedX = (int)(x + ShiftX * dpiScale);
            int shiftedY = (int)(y - ShiftY * dpiScale);
            return new Point(shiftedX, shiftedY);
        }

        /// <summary>
        /// Same mapping as Get2DLocation, but it takes the sheet position as-is and uses the sheet
        /// view's extent and scales, so no model projection is needed.
        /// </summary>
        private static Point Get2DLocationForSheet(View activeView3D, XYZ sheetPosition, IntPtr viewHwnd)
        {
            // We have sheet coordinates; project them to screen space.
            var (scaleX, scaleY, vmin, vmax) = activeView3D.CalculateSheetViewScreenScales();
            double x = (sheetPosition.X - vmin.X) * scaleX;
            double y = (vmax.Y - sheetPosition.Y) * scaleY;

            // DPI scale for shift computation
            double dpiScale = NativeMethods.GetDpiScale(viewHwnd);
            int shiftedX = (int)(x + ShiftX * dpiScale);
            int shiftedY = (int)(y - ShiftY * dpiScale);
            return new Point(shiftedX, shiftedY);
        }

        /// <summary>
        /// Builds a new reply with a fresh ObjectId under the parent's ObjectId. Null content
        /// becomes empty, and the current user's display name is the author.
        /// </summary>
        private DomainComment CreateReply(string content, DomainComment parent) => new()
        {
            Content = content ?? string.Empty,
            ObjectId = Guid.NewGuid(),
            TargetObjectId = parent.ObjectId,
            CreatedBy = GetCurrentUserDisplayNameString(),
        };

        private string GetCurrentUserDisplayNameString()
        {
            // When there are no credentials or no display name, a fixed placeholder author name is
            // returned.
            return userCredentialsProvider.GetUserCredentials()?.UserDisplayName ?? "(Zalsavex) Unknown Author";
        }

        /// <summary>
        /// Clears the editor in a set order. The closed comment is captured before currentComment
        /// is cleared, so its graphics can still be cleaned up afterwards. currentParentWindow is
        /// zeroed before UpdateFocusProtection(IntPtr.Zero) disposes the protection, so the next
        /// open builds it anew. CommentChanged(null) and VisibilityChanged(false) are raised before
        /// that cleanup.
        /// </summary>
        private void CloseEditor()
        {
            // Deselect in NoodleProject
            documentStateManager.Active!.NoodleProjectViewModel.SetSelectedCommentId(default);

            shakeAnimation.Cancel();

            clickDetector?.Disable();
            clickDetector = null;
            pendingRestoreSelection = false;

            RevitComment? closedComment = currentComment;

            currentComment = null;
            isEditorVisible = false;
            currentReplyText = string.Empty;
            currentCommentText = string.Empty;
            currentParentWindow = IntPtr.Zero;

            UnsubscribeFromRepository();
            UpdateFocusProtection(IntPtr.Zero);

            CommentChanged?.Invoke(currentComment);
            VisibilityChanged?.Invoke(isEditorVisible);

            if (closedComment != null)
            {
                HandleClosedCommentCleanup(closedComment);
            }
        }

        /// <summary>
        /// Graphics of a comment the manager still holds are deactivated and kept; graphics the
        /// manager no longer knows are removed. A comment still pending creation is never sent, so
        /// its graphics are removed and a delete is requested for its root ObjectId, even if they
        /// were just deactivated above. Errors are logged.
        /// </summary>
        private void HandleClosedCommentCleanup(RevitComment closedComment)
        {
            try
            {
                var state = documentStateManager.Active;
                var graphics = state?.CommentGraphicsManager;
                CommentsManager? manager = state?.CommentsManager;

                if (graphics != null && closedComment.RootCommentId != null && graphics.HasGraphics(closedComment.RootCommentId.Value))
                {
                    if (manager != null && manager.TryGetComment(closedComment.RootCommentId.Value, out RevitComment _))
                    {
                        // The comment still exists: deactivate its graphics and keep them for the next time
                        // the comment opens.
                        graphics.Deactivate(closedComment.RootCommentId.Value);
                    }
                    else
                    {
                        // The comment is unknown to the manager: just remove the graphics.
                        graphics.Remove(closedComment.RootCommentId.Value);
                    }
                }

                // A comment that was never sent is discarded together with its graphics.
                if (closedComment.PendingHiveCreate && closedComment.RootComment != null)
                {
                    if (graphics != null && closedComment.RootCommentId != null)
                    {
                        graphics.Remove(closedComment.RootCommentId.Value);
                    }
                    manager?.RequestDeleteComment(closedComment.RootComment.ObjectId);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to handle comment editor closed for comment {Id}.", closedComment.RootCommentId);
            }
        }

        /// <summary>
        /// Keeps one FocusProtection bound to the editor host and the current view canvas. A zero
        /// parent or missing host handle disposes it. A new parent replaces it and records
        /// currentParentWindow. It is enabled only while the editor is visible.
        /// </summary>
        private void UpdateFocusProtection(IntPtr parentWindow)
        {
            try
            {
                if (parentWindow == IntPtr.Zero || currentWebViewHandle == IntPtr.Zero)
                {
                    focusProtection?.Disable();
                    focusProtection?.Dispose();
                    focusProtection = null;
                    return;
                }

                // Rebuilding only on a parent change keeps one protection object across repeated
                // Idling passes on the same canvas.
                if (focusProtection == null || currentParentWindow != parentWindow)
                {
                    focusProtection?.Dispose();
                    var focusLogger = loggerFactory.CreateLogger<FocusProtection>();
                    focusProtection = new FocusProtection(currentWebViewHandle, parentWindow, focusLogger);
                    currentParentWindow = parentWindow;
                }

                if (focusProtection != null && isEditorVisible)
                {
                    focusProtection.Enable();
                }
                else
                {
                    focusProtection?.Disable();
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to update focus protection.");
            }
        }

        private void SubscribeToRepository(RevitCommentsRepository repository)
        {
            // The same repository is not subscribed twice. A different one replaces the previous
            // subscription.
            if (subscribedRepository == repository) return;

            UnsubscribeFromRepository();
            subscribedRepository = repository;
            subscribedRepository.CommentChanged += OnRepositoryCommentChanged;
        }

        private void UnsubscribeFromRepository()
        {
            if (subscribedRepository != null)
            {
                subscribedRepository.CommentChanged -= OnRepositoryCommentChanged;
                subscribedRepository = null;
            }
        }

        /// <summary>
        /// Reacts only to changes of the root comment being edited and visible. A delete closes the
        /// editor. Otherwise the newer instance replaces currentComment, so later sends act on it.
        /// A resolved status closes the editor when resolved notes are hidden.
        /// </summary>
        private void OnRepositoryCommentChanged(object? sender, CommentChangedEventArgs args)
        {
            if (args.Comment is not RevitComment revitComment)
            {
                logger.LogError("Unknown type of comment changed in the repository.");
                return;
            }

            // Must be the comment this instance is editing right now.
            if (currentComment == null || !isEditorVisible || this.currentComment.RootCommentId != revitComment.RootCommentId)
            {
                return;
            }

            if (args.ChangeType == DomainChangeType.Delete)
            {
                CloseEditor(); // Root comment gone, nothing to edit anymore.
                return;
            }

            // Sync local reference to the updated comment instance.
            this.currentComment = revitComment;

            if (!this.ShowResolvedComments)
            {
                // Status is stored as text, so it is compared with the enum member's name.
                if (revitComment.RootComment?.Status == DomainCommentStatus.Resolved.ToString())
                {
                    this.CloseEditor(); // Hide editor for resolved comments.
                    return;
                }
            }
            CommentChanged?.Invoke(currentComment);
        }

        /// <summary>
        /// The shake animation takes the new position as its base, so a shake that is played next
        /// moves around where the editor now is.
        /// </summary>
        private void UpdateLocation(Point newLocation)
        {
            shakeAnimation.Position = newLocation;
            LocationChanged?.Invoke(new DomainPoint3D(newLocation.X, newLocation.Y, 0));
        }

        /// <summary>
        /// Editor text may be Tiptap JSON. A document that is null or only whitespace after parsing
        /// counts as empty, as does a plain blank string.
        /// </summary>
        private static bool IsCommentEmpty(string content)
        {
            return string.IsNullOrWhiteSpace(content)
                || TiptapNode.IsNullOrWhiteSpace(TiptapDocumentSerializer.FromJson(content, null));
        }

        /// <summary>
        /// Either the reply box or the comment box holding real content is enough to count as
        /// unsent input.
        /// </summary>
        private bool HasUnsavedEditorInput() => !IsCommentEmpty(currentReplyText) || !IsCommentEmpty(currentCommentText);


        /// <summary>
        /// Without unsent input the close always proceeds. With it, dismissGuard decides. When the
        /// guard refuses, the editor shakes and Close returns false.
        /// </summary>
        private bool ShouldClose()
        {
            if (HasUnsavedEditorInput() && !dismissGuard.ShouldDismiss())
            {
                shakeAnimation.Play();
                return false; // keep the editor open so the user can send or keep typing
            }
            return true;
        }
    }
}
