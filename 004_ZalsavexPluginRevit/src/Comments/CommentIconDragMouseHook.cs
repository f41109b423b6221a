/*
 * Lets a user drag a comment icon drawn over a Revit view, using a WH_MOUSE hook bound to the
 * current thread. A left press on a visible comment icon records the comment, its model position,
 * the view, viewport and view window, and turns selection processing off. Moves past a small pixel
 * threshold convert the cursor back to a model point and update the graphics live. The release
 * commits the new position, reverts it, or turns a plain click into a pending editor open. The
 * three handlers share the drag fields, and ClearDragState resets them on every press, every
 * release and Disable.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using static Zalsavex.Plugin.Core.Win32.NativeMethods;

namespace Zalsavex.Plugin.Revit.Comments
{
    /// <summary>
    /// Enable must run on the thread whose mouse messages should be watched, because the hook is
    /// installed for GetCurrentThreadId only; Disable removes it.
    /// </summary>
    internal sealed class CommentIconDragMouseHook
    {
        /// <summary>Returning this from the hook callback consumes the event so the view window never sees it.</summary>
        private static readonly nint SuppressMessage = new(1);

        /// <summary>
        /// Icon size at 100% scaling; TryGetIconBounds multiplies it by the DPI scale, so at 1.5
        /// the icon is 60x60 client pixels.
        /// </summary>
        private static readonly System.Drawing.Size iconSize = new(40, 40);

        /// <summary>
        /// A press becomes a drag once the cursor is this far from the press point, compared
        /// squared: dx=3, dy=2 gives 13 &lt; 16, so it stays a click; dx=4, dy=0 gives 16 and
        /// starts the drag.
        /// </summary>
        private const int DragThresholdPx = 4;

        private readonly DocumentStateManager documentStateManager;
        private readonly ILogger<CommentIconDragMouseHook> logger;

        /// <summary>
        /// Non-zero while the hook is installed; HookCallback also checks it so that calls arriving
        /// after Disable are only passed on.
        /// </summary>
        private nint hookHandle;
        /// <summary>
        /// The delegate is kept in a field so it is not garbage collected while the native hook
        /// still calls through it.
        /// </summary>
        private HookProc? hookProc;

        /// <summary>
        /// Set only by a press that picked an icon; the move and release handlers do nothing while
        /// it is null.
        /// </summary>
        private RevitComment? pendingComment;
        private System.Drawing.Point pendingOriginScreen;
        /// <summary>
        /// Model position at press time, used to revert the icon when the drag cannot be committed.
        /// </summary>
        private XYZ? pendingOriginModel;
        private bool isDragging;
        private View? dragActiveView;
        private Viewport? dragViewport;
        private bool dragIsSheetContext;

        /// <summary>View content window (<see cref="Extensions.ViewExtensions.GetCommentCanvasWindowHandle"/>): client coords for icon hit-testing on sheets and 3D.</summary>
        private nint dragViewHwnd;
        /// <summary>
        /// Client size captured at press; the perspective projection in ClientPointToModel uses
        /// these stored values instead of measuring the window again.
        /// </summary>
        private int dragViewHwndClientWidth;
        private int dragViewHwndClientHeight;
        private double dragViewHwndDpiScale;

        /// <summary>
        /// suppressForPerspective is set by a press in a perspective view and swallows that whole
        /// press; suppressDragMove is set when a drag starts and swallows later moves and the
        /// release.
        /// </summary>
        private bool isLeftButtonDown;
        private bool suppressForPerspective;
        private bool suppressDragMove;

        /// <summary>Offset from cursor to icon center at grab so the icon doesn’t jump to the cursor on drag.</summary>
        private int dragGrabOffsetClientX;
        private int dragGrabOffsetClientY;

        public CommentIconDragMouseHook(DocumentStateManager documentStateManager, ILogger<CommentIconDragMouseHook> logger)
        {
            this.documentStateManager = documentStateManager;
            this.logger = logger;
        }

        /// <summary>
        /// Calling it again while the hook is installed does nothing.
        /// </summary>
        public void Enable()
        {
            if (hookHandle != nint.Zero)
                return;

            hookProc = HookCallback;
            // A null module handle with the current thread id makes the hook thread-local.
            hookHandle = SetWindowsHookEx(WH_MOUSE, hookProc, nint.Zero, GetCurrentThreadId());
        }

        /// <summary>
        /// Drops any recorded press and pending editor click before the hook is removed.
        /// </summary>
        public void Disable()
        {
            ClearDragState();
            RevitTemporaryGraphicsHandler.ClearPendingEditorClick();

            if (hookHandle != nint.Zero)
            {
                UnhookWindowsHookEx(hookHandle);
                hookHandle = nint.Zero;
            }

            hookProc = null;
        }

        /// <summary>
        /// Returning SuppressMessage hides the message from the view; every other path hands it on
        /// with CallNextHookEx.
        /// </summary>
        private nint HookCallback(int nCode, nint wParam, nint lParam)
        {
            // A negative code must be passed on unprocessed, and so are calls arriving after the
            // handle was cleared.
            if (nCode < 0 || hookHandle == nint.Zero)
                return CallNextHookEx(hookHandle, nCode, wParam, lParam);

            try
            {
                // wParam carries the mouse message id, and lParam points to a MOUSEHOOKSTRUCT
                // whose pt is in screen coordinates.
                var msg = (uint) wParam.ToInt64();
                var info = Marshal.PtrToStructure<MOUSEHOOKSTRUCT>(lParam);

                switch (msg)
                {
                    case WM_LBUTTONDOWN:
                        // Reset first so that only a press that picks an icon in a perspective
                        // view sets it again.
                        suppressForPerspective = false;
                        OnLeftButtonDown(info);
                        if (suppressForPerspective)
                            return SuppressMessage;
                        break;
                    case WM_MOUSEMOVE:
                        OnMouseMove(info);
                        if (suppressForPerspective || suppressDragMove)
                            return SuppressMessage;
                        break;
                    case WM_LBUTTONUP:
                        // Read before OnLeftButtonUp, because its ClearDragState resets both flags
                        // and the release would otherwise always reach the view.
                        var suppressUp = suppressForPerspective || suppressDragMove;
                        OnLeftButtonUp(info);
                        if (suppressUp)
                            return SuppressMessage;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and the message continues down the chain, so Revit still
                // gets its input.
                logger.LogError(ex, "Comment icon drag hook failed.");
            }

            return CallNextHookEx(hookHandle, nCode, wParam, lParam);
        }

        /// <summary>
        /// Every press starts from cleared state. It records nothing when there is no active state
        /// or UI document, comments are hidden or none exist, a sheet view has no viewport, the
        /// canvas window is missing, the cursor is outside it, or no icon is under it.
        /// </summary>
        private void OnLeftButtonDown(MOUSEHOOKSTRUCT info)
        {
            ClearDragState();
            RevitTemporaryGraphicsHandler.ClearPendingEditorClick();

            var uiApp = RevitContext.UiApplication;
            var state = documentStateManager.Active;
            if (state == null || uiApp?.ActiveUIDocument == null)
                return;

            var activeView = uiApp.ActiveUIDocument.ActiveView;
            if (activeView?.Document == null)
                return;

            if (!state.CommentGraphicsManager.ShowComments || !state.CommentsRepository.Any())
                return;

            var isPerspective = activeView.IsPerspective3D();
            // Tells a view activated on a sheet apart from a standalone view; sheet coordinates
            // need the viewport found next.
            var isSheetContext = Extensions.ViewExtensions.IsViewActivatedOnSheet(activeView, uiApp.MainWindowHandle);

            Viewport? viewport = null;
            if (isSheetContext && !activeView.TryFindViewportForView(out viewport))
                return;

            var viewHwnd = activeView.GetCommentCanvasWindowHandle();
            if (viewHwnd == nint.Zero)
                return;

            // The client size and DPI are measured once here and then stored for the rest of the
            // drag.
            var viewClientRect = default(RECT);
            GetClientRect(viewHwnd, ref viewClientRect);
            var viewWidth = viewClientRect.Right - viewClientRect.Left;
            var viewHeight = viewClientRect.Bottom - viewClientRect.Top;
            var dpiScale = GetDpiScale(viewHwnd);

            if (!IsPointInViewClient(info.pt, viewHwnd, out var clientX, out var clientY))
                return;

            // Window width and height are passed only for perspective views; 0 is passed
            // otherwise.
            if (!TryPickCommentAt(activeView, viewport, isSheetContext, clientX, clientY, state.CommentGraphicsManager,
                    state.CommentsRepository, out var comment, isPerspective ? viewWidth : 0, isPerspective ? viewHeight : 0, dpiScale))
                return;

            // Comments still pending creation, or without a root comment or position, can be
            // clicked through but not dragged.
            if (comment.PendingHiveCreate || comment.RootComment == null || comment.Position == null)
                return;

            // Bounds of the picked icon are fetched again to find its center for the grab offset.
            if (!TryGetIconLayoutClientPixels(activeView, viewport, isSheetContext, comment, out _, out _, out var iconBounds,
                    isPerspective ? viewWidth : 0, isPerspective ? viewHeight : 0, dpiScale))
                return;

            // Disable selection processing while the press may become a drag.
            PluginFacade.ProcessSelection = false;

            // Example: icon Left 100, Width 40 gives center 120; a press at x=130 stores offset
            // 10, so a later cursor at 200 places the icon center at 190.
            dragGrabOffsetClientX = clientX - (iconBounds.Left + iconBounds.Width / 2);
            dragGrabOffsetClientY = clientY - (iconBounds.Top + iconBounds.Height / 2);

            pendingComment = comment;
            // The screen point is used for the drag threshold; the client point cannot be used
            // because it is not stored.
            pendingOriginScreen = new System.Drawing.Point(info.pt.X, info.pt.Y);
            pendingOriginModel = comment.Position;
            dragActiveView = activeView;
            dragViewport = viewport;
            dragIsSheetContext = isSheetContext;
            dragViewHwnd = viewHwnd;
            dragViewHwndClientWidth = viewWidth;
            dragViewHwndClientHeight = viewHeight;
            dragViewHwndDpiScale = dpiScale;
            isLeftButtonDown = true;
            // In a perspective view even the press is swallowed, and so is every message until
            // release.
            suppressForPerspective = isPerspective;
        }

        /// <summary>
        /// Acts only between a recorded press and its release; a cursor outside the view window
        /// leaves the icon where it last was.
        /// </summary>
        private void OnMouseMove(MOUSEHOOKSTRUCT info)
        {
            if (pendingComment == null || !isLeftButtonDown || pendingOriginModel == null || dragActiveView == null)
                return;

            if (!IsPointInViewClient(info.pt, dragViewHwnd, out var clientX, out var clientY))
                return;

            // Distance is measured in screen pixels from the press point, and only until
            // isDragging is set.
            var dx = info.pt.X - pendingOriginScreen.X;
            var dy = info.pt.Y - pendingOriginScreen.Y;

            if (!isDragging && dx * dx + dy * dy < DragThresholdPx * DragThresholdPx)
                return;

            var state = documentStateManager.Active;
            if (state == null)
                return;

            // From here on HookCallback swallows moves and the release, so Revit does not act on
            // the drag itself.
            isDragging = true;
            suppressDragMove = true;

            GetAnchorClientFromCursorWithGrabOffset(clientX, clientY, out var moveX, out var moveY);

            // The press-time model position goes in as the reference point for the projection.
            var newModel = ClientPointToModel(dragActiveView, dragViewport, dragIsSheetContext, moveX, moveY,
                pendingOriginModel);
            // A failed projection skips only this move; the next move tries again.
            if (newModel == null)
                return;

            // The comment's Position follows the cursor so the release and the graphics see the
            // latest point. RootCommentId has a value because picking required one.
            pendingComment.Position = newModel;

            try
            {
                state.CommentGraphicsManager.UpdateLocationDuringDrag(pendingComment.RootCommentId!.Value, newModel);
            }
            catch (Exception ex)
            {
                // A graphics failure during a move is logged and the drag goes on.
                logger.LogWarning(ex, "Failed to update comment graphics during drag.");
            }
        }

        /// <summary>
        /// Ends the press in one of three ways: commit a drag, revert a drag, or treat it as a
        /// click on the comment.
        /// </summary>
        private void OnLeftButtonUp(MOUSEHOOKSTRUCT info)
        {
            isLeftButtonDown = false;

            // A release without a recorded press only clears state.
            if (pendingComment == null || pendingOriginModel == null || dragActiveView == null)
            {
                ClearDragState();
                return;
            }

            // Locals are taken because the finally block nulls the fields.
            var comment = pendingComment;
            var modelOrigin = pendingOriginModel;
            try
            {
                var state = documentStateManager.Active;

                if (isDragging && comment.RootCommentId.HasValue)
                {
                    // Selection processing comes back on for every finished drag, whatever its
                    // outcome.
                    PluginFacade.ProcessSelection = true;

                    // Released outside the view window, the comment goes back to its press
                    // position.
                    if (!IsPointInViewClient(info.pt, dragViewHwnd, out var clientX, out var clientY))
                    {
                        comment.Position = modelOrigin;
                        state?.CommentGraphicsManager.UpdateLocation(comment.RootCommentId.Value, modelOrigin);
                        return;
                    }

                    GetAnchorClientFromCursorWithGrabOffset(clientX, clientY, out var upX, out var upY);

                    var newModel = ClientPointToModel(dragActiveView, dragViewport, dragIsSheetContext, upX, upY,
                        modelOrigin);
                    if (newModel != null)
                    {
                        // Commit: the position and graphics are updated, the next click on this
                        // comment is marked to be suppressed, and the comments manager is asked to
                        // update it.
                        comment.Position = newModel;
                        state!.CommentGraphicsManager.UpdateLocation(comment.RootCommentId.Value, newModel);
                        RevitTemporaryGraphicsHandler.SuppressNextClickForComment(comment.RootCommentId.Value);
                        state.CommentsManager.RequestCommentUpdate(comment);
                        return;
                    }

                    // The projection failed, so the comment is reverted to its press position.
                    comment.Position = modelOrigin;
                    state?.CommentGraphicsManager.UpdateLocation(comment.RootCommentId.Value, modelOrigin);
                    return;
                }

                // Plain click on saved comment: selection processing is not restored here while the pointer is inside the view.
                if (!isDragging && comment.RootCommentId.HasValue)
                {
                    // Released inside the view: the click is marked to be suppressed and the
                    // comment is registered for a direct editor open.
                    if (IsPointInViewClient(info.pt, dragViewHwnd, out _, out _))
                    {
                        RevitTemporaryGraphicsHandler.SuppressNextClickForComment(comment.RootCommentId.Value);
                        RevitTemporaryGraphicsHandler.RegisterPendingDirectEditorOpen(comment.RootCommentId.Value);
                    }
                    else
                    {
                        // Released outside the view: no editor is opened and selection processing
                        // is restored.
                        PluginFacade.ProcessSelection = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure, selection is turned back on and the position reverted; errors
                // during that revert are ignored so that cleanup still runs.
                logger.LogError(ex, "Failed to complete comment drag.");
                PluginFacade.ProcessSelection = true;
                try
                {
                    comment.Position = modelOrigin;
                    if (comment.RootCommentId.HasValue)
                        documentStateManager.Active?.CommentGraphicsManager.UpdateLocation(comment.RootCommentId.Value, modelOrigin);
                }
                catch
                {
                }
            }
            finally
            {
                // Runs on every path, so each release leaves no drag state behind.
                ClearDragState();
            }
        }

        /// <summary>
        /// DPI scale is reset to 1, not 0. pendingOriginScreen is not reset because each recorded
        /// press overwrites it.
        /// </summary>
        private void ClearDragState()
        {
            pendingComment = null;
            pendingOriginModel = null;
            isDragging = false;
            dragActiveView = null;
            dragViewport = null;
            dragIsSheetContext = false;
            dragViewHwnd = nint.Zero;
            dragViewHwndClientWidth = 0;
            dragViewHwndClientHeight = 0;
            dragViewHwndDpiScale = 1d;
            isLeftButtonDown = false;
            dragGrabOffsetClientX = 0;
            dragGrabOffsetClientY = 0;
            suppressForPerspective = false;
            suppressDragMove = false;
        }

        /// <summary>
        /// Example: cursor (200, 50) with offset (10, -4) gives anchor (190, 54).
        /// </summary>
        private void GetAnchorClientFromCursorWithGrabOffset(int clientX, int clientY, out int anchorClientX, out int anchorClientY)
        {
            anchorClientX = clientX - dragGrabOffsetClientX;
            anchorClientY = clientY - dragGrabOffsetClientY;
        }

        /// <summary>
        /// Converts a screen point to client coordinates and accepts it only in the half-open range
        /// [0, width) × [0, height); at width 800, x=800 is outside. A zero handle or any failed
        /// call returns false with outputs 0.
        /// </summary>
        private static bool IsPointInViewClient(POINT screenPt, nint viewHwnd, out int clientX, out int clientY)
        {
            clientX = 0;
            clientY = 0;
            if (viewHwnd == nint.Zero)
                return false;
            var p = screenPt;
            if (!ScreenToClient(viewHwnd, ref p))
                return false;
            var rect = default(RECT);
            if (!GetClientRect(viewHwnd, ref rect))
                return false;
            var w = rect.Right - rect.Left;
            var h = rect.Bottom - rect.Top;
            if (p.X < 0 || p.Y < 0 || p.X >= w || p.Y >= h)
                return false;
            clientX = p.X;
            clientY = p.Y;
            return true;
        }

        /// <summary>
        /// Scans all comments and skips those owned by another view (InvalidElementId matches any
        /// view), those without a root or position, those without graphics or not visible, and
        /// those whose icon does not contain the cursor.
        /// </summary>
        private static bool TryPickCommentAt(View activeView, Viewport? viewport, bool isSheetContext, int clientX, int clientY, TemporaryGraphics.ICommentGraphicsManager graphics, RevitCommentsRepository repository, [MaybeNullWhen(false)] out RevitComment comment,
            int perspWindowWidth = 0, int perspWindowHeight = 0, double dpiScale = 1)
        {
            comment = null;
            RevitComment? best = null;
            var bestScore = double.MaxValue;

            foreach (var c in repository.RevitComments)
            {
                if (c.OwnerViewId != ElementId.InvalidElementId && c.OwnerViewId != activeView.Id) continue;

                if (!c.RootCommentId.HasValue || c.RootComment == null || c.Position == null)
                    continue;

                if (!graphics.HasGraphics(c.RootCommentId.Value))
                    continue;

                if (!graphics.IsCommentVisible(c.RootCommentId.Value))
                    continue;

                if (!TryGetIconLayoutClientPixels(activeView, viewport, isSheetContext, c, out _, out _, out var bounds,
                        perspWindowWidth, perspWindowHeight, dpiScale))
                    continue;

                if (!bounds.IsOverCommentIcon(clientX, clientY))
                    continue;

                // Prefer icons whose display rect center is closest to cursor when rects overlap.
                var centerX = bounds.Left + bounds.Width / 2.0;
                var centerY = bounds.Top + bounds.Height / 2.0;
                var dx = clientX - centerX;
                var dy = clientY - centerY;
                var score = dx * dx + dy * dy;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }

            if (best == null)
                return false;

            comment = best;
            return true;
        }

        /// <summary>
        /// Thin wrapper over TryGetIconBounds that also returns the top-left corner; both callers
        /// here use only the bounds.
        /// </summary>
        private static bool TryGetIconLayoutClientPixels(View activeView, Viewport? viewport, bool isSheetContext, RevitComment c,
            out int cornerX, out int cornerY, out System.Drawing.Rectangle bounds, int perspWindowWidth = 0, int perspWindowHeight = 0, double dpiScale = 1)
        {
            cornerX = 0;
            cornerY = 0;
            if (!TryGetIconBounds(activeView, viewport, isSheetContext, c, out bounds, perspWindowWidth, perspWindowHeight, dpiScale))
                return false;
            cornerX = bounds.Left;
            cornerY = bounds.Top;
            return true;
        }

        /// <summary>Converts a client point of the drag view to a model point.</summary>
        private XYZ? ClientPointToModel(View activeView, Viewport? viewport, bool isSheetContext, int clientX, int clientY, XYZ? originalModelPosition)
        {
            // The sheet check comes first, so a 3D view activated on a sheet uses the sheet
            // projection. A perspective 3D view uses the client size stored at press.
            if (isSheetContext && viewport != null)
                return Extensions.ViewExtensions.ProjectSheetClientPointToModel(activeView, viewport, clientX, clientY, originalModelPosition);

            if (activeView is View3D view3D)
            {
                return view3D.IsPerspective
                    ? view3D.TryProjectPerspectiveView3DClientToModelOnGeometry(clientX, clientY, originalModelPosition, dragViewHwndClientWidth, dragViewHwndClientHeight)
                    : view3D.TryProjectOrthographicView3DClientToModelOnGeometry(clientX, clientY, originalModelPosition);
            }

            // Other views map the client point onto the view plane and then into the model.
            var viewPos = activeView.GetViewPointFromClientCoordinates(clientX, clientY);
            return activeView.ProjectViewPointToModel(viewPos);
        }

        /// <summary>Bounds of the comment icon in client pixels within the view content window (<see cref="Extensions.ViewExtensions.GetCommentCanvasWindowHandle"/>).</summary>
        internal static bool TryGetIconBounds(View activeView, Viewport? viewport, bool isSheetContext, RevitComment c,
            out System.Drawing.Rectangle bounds, int perspWindowWidth = 0, int perspWindowHeight = 0, double dpiScale = 1)
        {
            bounds = System.Drawing.Rectangle.Empty;
            if (c.Position == null)
                return false;
            try
            {
                var modelPosForIcon = c.Position;
                double clientX;
                double clientY;
                // On a sheet, the model point is first mapped into sheet coordinates through the
                // viewport.
                if (isSheetContext && viewport != null)
                    modelPosForIcon = activeView.ProjectModelPointToSheetCoordinates(viewport, c.Position);

                if (isSheetContext)
                {
                    // X is measured from the sheet origin and Y down from the top, because client
                    // Y grows downward; with scaleY 2, a point 10 units below the top gives
                    // clientY 20.
                    var (scaleX, scaleY, sheetGeomOrigin, viewMaxCorner) = activeView.CalculateSheetViewScreenScales();
                    var midX = sheetGeomOrigin.X;
                    var topY = viewMaxCorner.Y;
                    clientX = (modelPosForIcon.X - midX) * scaleX;
                    clientY = (topY - modelPosForIcon.Y) * scaleY;
                }
                else if (activeView is View3D view3D && view3D.IsPerspective)
                {
                    if (!view3D.TryProjectPerspectiveView3DModelToClientPixels(c.Position, out clientX, out clientY,
                            perspWindowWidth, perspWindowHeight))
                        return false;
                }
                else
                {
                    // For non-perspective views, X is measured from the view's min corner and Y
                    // from its max corner, again flipped.
                    var viewPos = activeView.ProjectModelPointToView(c.Position);
                    var (scaleX, scaleY, viewMinCorner, viewMaxCorner) = activeView.CalculateViewScreenScales();
                    var minX = viewMinCorner.X;
                    var maxY = viewMaxCorner.Y;
                    clientX = (viewPos.X - minX) * scaleX;
                    clientY = (maxY - viewPos.Y) * scaleY;
                }

                // At scale 1.25 the icon is 50x50; with center 120 the rounded Left is 120 - 25 =
                // 95.
                var scaledSize = new System.Drawing.Size(
                    (int)Math.Round(iconSize.Width * dpiScale),
                    (int)Math.Round(iconSize.Height * dpiScale));
                var x = (int)Math.Round(clientX) - scaledSize.Width / 2;
                var y = (int)Math.Round(clientY) - scaledSize.Height / 2;
                bounds = new System.Drawing.Rectangle(x, y, scaledSize.Width, scaledSize.Height);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
