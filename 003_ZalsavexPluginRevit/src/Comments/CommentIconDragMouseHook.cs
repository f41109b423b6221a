/*
 * Lets the user drag comment icons in Revit's active view through a mouse hook on the current
 * thread. On left-button down, it hit-tests the visible comment icons in client pixels and stores
 * the picked comment, the view, the viewport, the canvas handle, the client size, the DPI scale
 * and the grab offset in fields. Once a mouse move passes the pixel threshold, the cursor minus
 * the grab offset is projected to a model point and the icon's graphics follow it. On left-button
 * up, the final position is committed and a comment update is requested, or the move is reverted,
 * or a click without a drag is turned into an editor-open request. ClearDragState resets the
 * shared fields before each press and after each release. Messages are swallowed in perspective
 * views and during an active drag so Revit does not pan or rotate.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Integration;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using static Zalsavex.Plugin.Core.Win32.NativeMethods;
using DrawRect = System.Drawing.Rectangle;
using Point = System.Drawing.Point;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Mouse hook handler for moving comment icons within Revit window.
/// </summary>
internal sealed class CommentIconDragMouseHook
{
    /// <summary>
    /// Compared as a squared distance: a move of dx 3, dy 3 gives 18, which is at least 16, so the
    /// drag starts; dx 2, dy 3 gives 13 and the press stays pending.
    /// </summary>
    private const int DragThresholdPx = 4;
    /// <summary>
    /// Logical icon size, scaled by the DPI factor in TryGetIconBounds; at a scale of 1.5 the box
    /// is 60×60 client pixels.
    /// </summary>
    private static readonly Size iconSize = new(40, 40);
    /// <summary>
    /// A nonzero return from a WH_MOUSE hook procedure stops Windows from passing the message on to
    /// the target window.
    /// </summary>
    private static readonly IntPtr SuppressMessage = new(1);
    private readonly DocumentStateManager documentStateManager;
    private readonly ILogger<CommentIconDragMouseHook> logger;
    private IntPtr hookHandle;
    /// <summary>
    /// Held in a field so the delegate passed to native code stays referenced and is not collected
    /// while the hook is installed.
    /// </summary>
    private HookProc hookProc;

    // Drag state
    private RevitComment pendingComment;
    private Point pendingOriginScreen;       // Screen pos of mouse at mousedown
    private XYZ pendingOriginModel;          // Comment model position at drag start
    private bool isDragging;
    private View dragActiveView;             // Active view captured at drag start
    private Viewport dragViewport;           // Viewport when on sheet, else null
    private bool dragIsSheetContext;
    private IntPtr dragViewHwnd;             // Active graphics view Win32 handle at drag start (DPI / full view bounds)
    private int dragViewHwndClientWidth;     // GetClientRect Right-Left (same parent as canvas ScreenToClient)
    private int dragViewHwndClientHeight;
    private double dragViewHwndDpiScale;
    private bool isLeftButtonDown;
    private bool suppressForPerspective;
    private bool suppressDragMove;           // Eat real WM_MOUSEMOVE during active drag (no Revit pan/move)

    /// <summary>
    /// Drag anchor = pointer client position minus this (offset of the grab point from the icon center).
    /// Without it, anchor jumps under the cursor on click.
    /// </summary>
    private int dragGrabOffsetClientX;
    private int dragGrabOffsetClientY;

    public CommentIconDragMouseHook(
        DocumentStateManager documentStateManager,
        ILogger<CommentIconDragMouseHook> logger)
    {
        this.documentStateManager = documentStateManager;
        this.logger = logger;
    }

    /// <summary>
    /// Does nothing if a hook is already installed. The hook is thread-local, so no module handle
    /// is given and only mouse messages for the current thread are seen.
    /// </summary>
    public void Enable()
    {
        if (hookHandle != IntPtr.Zero)
            return;

        hookProc = HookCallback;
        hookHandle = SetWindowsHookEx(
            WH_MOUSE,
            hookProc,
            IntPtr.Zero,
            GetCurrentThreadId());
    }

    public void Disable()
    {
        // Drag state and any pending editor click are dropped before unhooking, so no
        // half-finished drag survives a disable.
        ClearDragState();
        RevitTemporaryGraphicsHandler.ClearPendingEditorClick();

        if (hookHandle != IntPtr.Zero)
        {
            UnhookWindowsHookEx(hookHandle);
            hookHandle = IntPtr.Zero;
        }
        hookProc = null;
    }

    // =========================================================================
    // Hook callback
    // =========================================================================

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes must be passed on untouched. A callback arriving after Disable is also
        // just forwarded.
        if (nCode < 0 || hookHandle == IntPtr.Zero)
            return CallNextHookEx(hookHandle, nCode, wParam, lParam);

        try
        {
            var msgId = wParam.ToInt64();
            // lParam points at a MOUSEHOOKSTRUCT whose pt is in screen coordinates.
            var info = Marshal.PtrToStructure<MOUSEHOOKSTRUCT>(lParam);

            if (msgId == WM_LBUTTONDOWN)
            {
                // Reset per press; OnLeftButtonDown sets it only when it grabs a comment in a
                // perspective view, and then the press itself is swallowed.
                suppressForPerspective = false;
                OnLeftButtonDown(info);
                if (suppressForPerspective)
                    return SuppressMessage;
            }
            else if (msgId == WM_MOUSEMOVE)
            {
                OnMouseMove(info);
                // Perspective drag swallows move; drag-active also swallows Autodesk pan/move.
                if (suppressForPerspective || suppressDragMove)
                    return SuppressMessage;
            }
            else if (msgId == WM_LBUTTONUP)
            {
                // Read before OnLeftButtonUp because its ClearDragState resets both flags. This
                // way a release ending a swallowed sequence is swallowed too.
                var eatUpDuringDrag = suppressForPerspective || suppressDragMove;
                OnLeftButtonUp(info);
                if (eatUpDuringDrag)
                    return SuppressMessage;
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged and the message still goes to the next hook, so an error
            // never blocks Revit's input.
            logger.LogError(ex, "Comment icon drag hook failed.");
        }

        return CallNextHookEx(hookHandle, nCode, wParam, lParam);
    }

    // =========================================================================
    // Mouse message handlers
    // =========================================================================

    private void OnLeftButtonDown(MOUSEHOOKSTRUCT info)
    {
        // Every press starts from empty state, even if a previous release was never seen.
        ClearDragState();
        RevitTemporaryGraphicsHandler.ClearPendingEditorClick();

        var uiApp = RevitContext.UiApplication;
        var state = documentStateManager.Active;
        if (state == null || uiApp?.ActiveUIDocument == null)
            return;

        var activeView = uiApp.ActiveUIDocument.ActiveView;
        if (activeView == null || activeView.Document == null)
            return;
        // No picking when comment display is off or the repository has no comments.
        if (!state.CommentGraphicsManager.ShowComments || !state.CommentsRepository.Any())
            return;

        var isPerspective = activeView.IsPerspective3D();
        var sheetContext = activeView.IsViewActivatedOnSheet(uiApp.MainWindowHandle);
        Viewport vp = null;
        // Sheet projection needs the viewport that shows the view; without one, the press is left
        // to Revit.
        if (sheetContext && !activeView.TryFindViewportForView(out vp))
            return;

        var commentViewHwnd = activeView.GetCommentCanvasWindowHandle();
        if (commentViewHwnd == IntPtr.Zero)
            return;

        // Client width and height are passed on only for perspective views; other view types get
        // 0.
        GetClientRect(commentViewHwnd, out var viewRect);
        var viewClientW = viewRect.Right - viewRect.Left;
        var viewClientH = viewRect.Bottom - viewRect.Top;
        var dpiScale = NativeMethods.GetDpiScale(commentViewHwnd);

        if (!IsPointInViewClient(info.pt, commentViewHwnd, out var clientX, out var clientY))
            return;

        if (!TryPickCommentAt(activeView, vp, sheetContext, clientX, clientY, state.CommentGraphicsManager, state.CommentsRepository,
            out var comment,
            isPerspective ? viewClientW : 0,
            isPerspective ? viewClientH : 0,
            dpiScale))
        {
            return;
        }
        // Comments flagged PendingHiveCreate, or lacking a root comment or a position, are not
        // draggable.
        if (comment.PendingHiveCreate || comment.RootComment == null || comment.Position == null)
            return;
        // Bounds of the picked icon are recomputed to find its center for the grab offset.
        if (!TryGetIconLayoutClientPixels(activeView, vp, sheetContext, comment,
            out _, out _, out var iconBounds,
            isPerspective ? viewClientW : 0,
            isPerspective ? viewClientH : 0,
            dpiScale))
        {
            return;
        }

        // Keep Revit from stealing focus to a comment editor MDI window during the drag.
        PluginFacade.ProcessSelection = false;

        // Grab point relative to icon center (client px, matches iconBounds)
        dragGrabOffsetClientX = clientX - (iconBounds.Left + iconBounds.Width / 2);
        // Example: bounds Top 200, Height 40 give center Y 220; a press at Y 212 gives an offset
        // of -8, so later anchors are cursor Y + 8.
        dragGrabOffsetClientY = clientY - (iconBounds.Top + iconBounds.Height / 2);

        // These fields are all that OnMouseMove and OnLeftButtonUp read. The view, viewport and
        // canvas are fixed at press time, even if the active view changes mid-drag.
        pendingComment = comment;
        pendingOriginScreen = new Point(info.pt.X, info.pt.Y);
        pendingOriginModel = comment.Position;
        dragActiveView = activeView;
        dragViewport = vp;
        dragIsSheetContext = sheetContext;
        dragViewHwnd = commentViewHwnd;
        dragViewHwndClientWidth = viewClientW;
        dragViewHwndClientHeight = viewClientH;
        dragViewHwndDpiScale = dpiScale;
        isLeftButtonDown = true;
        suppressForPerspective = isPerspective;
    }

    private void OnMouseMove(MOUSEHOOKSTRUCT info)
    {
        // Moves are ignored unless a press captured a comment and the button is still down.
        if (pendingComment == null || !isLeftButtonDown || pendingOriginModel == null || dragActiveView == null)
            return;

        // Only drag while the pointer is over the same view canvas as at mousedown
        if (!IsPointInViewClient(info.pt, dragViewHwnd, out var clientX, out var clientY))
            return;

        // Distance is measured in screen pixels from the press point, not from the last move.
        var dx = info.pt.X - pendingOriginScreen.X;
        var dy = info.pt.Y - pendingOriginScreen.Y;

        // Once dragging has started, the threshold no longer applies, so small moves still update
        // the icon.
        if (!isDragging && dx * dx + dy * dy < DragThresholdPx * DragThresholdPx)
            return;

        var state = documentStateManager.Active;
        if (state == null)
            return;
        // Set before projecting, so a failed projection still counts as a drag at release.
        isDragging = true;

        // While dragging: swallow WM_MOUSEMOVE so Revit does not move/rotate behind the cursor.
        suppressDragMove = true;

        GetAnchorClientFromCursorWithGrabOffset(clientX, clientY, out var anchorCX, out var anchorCY);

        // The drag-start position is passed to the projection helpers as a reference point, not
        // the latest one.
        var newModelPos = ClientPointToModel(dragActiveView, dragViewport, dragIsSheetContext, anchorCX, anchorCY, pendingOriginModel);
        // When no model point is found, the icon stays at its last successful position.
        if (newModelPos == null)
            return;

        // The in-memory position changes on every move; the graphics failure below is only logged,
        // so the drag continues.
        pendingComment.Position = newModelPos;

        try
        {
            state.CommentGraphicsManager.UpdateLocationDuringDrag(
                pendingComment.RootCommentId.Value,
                newModelPos);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to update comment graphics during drag.");
        }
    }

    /// <summary>
    /// Commits, reverts or opens the editor, depending on whether the threshold was passed and
    /// where the button was released.
    /// </summary>
    private void OnLeftButtonUp(MOUSEHOOKSTRUCT info)
    {
        isLeftButtonDown = false;

        // A release with no captured press only clears state.
        if (pendingComment == null || pendingOriginModel == null || dragActiveView == null)
        {
            ClearDragState();
            return;
        }

        var comment = pendingComment;
        var originalModelPos = pendingOriginModel;

        try
        {
            var state = documentStateManager.Active;

            if (isDragging && comment.RootCommentId != null)
            {
                // Re-enables the selection processing that the press turned off.
                PluginFacade.ProcessSelection = true;

                if (!IsPointInViewClient(info.pt, dragViewHwnd, out var upClientX, out var upClientY))
                {
                    comment.Position = originalModelPos;
                    state?.CommentGraphicsManager.UpdateLocation(comment.RootCommentId.Value, originalModelPos);
                    // The return still runs the finally block, so drag state is cleared.
                    return;
                }

                GetAnchorClientFromCursorWithGrabOffset(upClientX, upClientY, out var upAnchorCX, out var upAnchorCY);

                // The final position comes from the release point, not the last move.
                var finalModelPos = ClientPointToModel(dragActiveView, dragViewport, dragIsSheetContext, upAnchorCX, upAnchorCY, originalModelPos);
                if (finalModelPos != null)
                {
                    comment.Position = finalModelPos;
                    state.CommentGraphicsManager.UpdateLocation(comment.RootCommentId.Value, finalModelPos);
                    // The click Revit sees for this release is suppressed so it does not open the
                    // editor. The new position is then sent on through RequestCommentUpdate.
                    RevitTemporaryGraphicsHandler.SuppressNextClickForComment(comment.RootCommentId.Value);
                    state.CommentsManager.RequestCommentUpdate(comment);
                }
                else
                {
                    comment.Position = originalModelPos;
                    state?.CommentGraphicsManager.UpdateLocation(comment.RootCommentId.Value, originalModelPos);
                }
            }
            else if (!isDragging && comment.RootCommentId != null)
            {
                // A plain click inside the canvas queues a direct editor open. In this branch
                // ProcessSelection is left as the press set it.
                if (IsPointInViewClient(info.pt, dragViewHwnd, out _, out _))
                {
                    RevitTemporaryGraphicsHandler.SuppressNextClickForComment(comment.RootCommentId.Value);
                    RevitTemporaryGraphicsHandler.RegisterPendingDirectEditorOpen(comment.RootCommentId.Value);
                }
                else
                {
                    PluginFacade.ProcessSelection = true;
                }
            }
        }
        catch (Exception ex)
        {
            // On any failure, selection processing is restored and the position is reverted. A
            // second failure during the revert is ignored.
            logger.LogError(ex, "Failed to complete comment drag.");
            PluginFacade.ProcessSelection = true;
            try
            {
                comment.Position = originalModelPos;
                if (comment.RootCommentId != null)
                    documentStateManager.Active?.CommentGraphicsManager
                        .UpdateLocation(comment.RootCommentId.Value, originalModelPos);
            }
            catch
            {
                // ignore
            }
        }
        finally
        {
            // Runs on every path, including the early return.
            ClearDragState();
        }
    }

    /// <summary>
    /// Resets every drag field except pendingOriginScreen, which is only read while pendingComment
    /// is set. The DPI scale returns to the neutral 1.0.
    /// </summary>
    private void ClearDragState()
    {
        pendingComment = null;
        pendingOriginModel = null;
        isDragging = false;
        dragActiveView = null;
        dragViewport = null;
        dragIsSheetContext = false;
        dragViewHwnd = IntPtr.Zero;
        dragViewHwndClientWidth = 0;
        dragViewHwndClientHeight = 0;
        dragViewHwndDpiScale = 1.0;
        isLeftButtonDown = false;
        dragGrabOffsetClientX = 0;
        dragGrabOffsetClientY = 0;
        suppressForPerspective = false;
        suppressDragMove = false;
    }

    private void GetAnchorClientFromCursorWithGrabOffset(int clientX, int clientY, out int anchorClientX, out int anchorClientY)
    {
        // Reverses the grab offset: a cursor at X 130 with an offset of 10 gives anchor X 120, the
        // icon center at the moment of the press.
        anchorClientX = clientX - dragGrabOffsetClientX;
        anchorClientY = clientY - dragGrabOffsetClientY;
    }

    // =========================================================================
    // Native helpers
    // =========================================================================

    private static bool IsPointInViewClient(POINT screenPt, IntPtr viewHwnd, out int clientX, out int clientY)
    {
        // Outputs are zero whenever false is returned.
        clientX = 0;
        clientY = 0;
        if (viewHwnd == IntPtr.Zero)
            return false;

        var pt = screenPt;
        if (!ScreenToClient(viewHwnd, ref pt))
            return false;

        if (!GetClientRect(viewHwnd, out var r))
            return false;

        var w = r.Right - r.Left;
        var h = r.Bottom - r.Top;
        // Half-open range: with a width of 800, X from 0 to 799 is inside and 800 is outside.
        if (pt.X < 0 || pt.Y < 0 || pt.X >= w || pt.Y >= h)
            return false;

        clientX = pt.X;
        clientY = pt.Y;
        return true;
    }

    // =========================================================================
    // Cross-view comment hit testing
    // =========================================================================

    private static bool TryPickCommentAt(
        View activeView,
        Viewport viewport,
        bool isSheetContext,
        int clientX,
        int clientY,
        ICommentGraphicsManager graphics,
        RevitCommentsRepository repository,
        out RevitComment comment,
        int perspWindowWidth = 0,
        int perspWindowHeight = 0,
        double dpiScale = 1.0)
    {
        // Among the icons under the point, the one whose center is nearest to the point wins.
        comment = null;
        RevitComment best = null;
        double bestDist = double.MaxValue;

        foreach (var c in repository.RevitComments)
        {
            // InvalidElementId means the comment is not bound to a view and is considered in any
            // view.
            if (c.OwnerViewId != ElementId.InvalidElementId && c.OwnerViewId != activeView.Id)
                continue;
            if (c.RootCommentId == null || c.RootComment == null || c.Position == null)
                continue;
            if (!graphics.HasGraphics(c.RootCommentId.Value))
                continue;
            if (!graphics.IsCommentVisible(c.RootCommentId.Value))
                continue;

            if (!TryGetIconLayoutClientPixels(activeView, viewport, isSheetContext, c, out _, out _, out var bounds,
                perspWindowWidth, perspWindowHeight, dpiScale))
            {
                continue;
            }
            // Only comments whose icon contains the point, as judged by IsOverCommentIcon, stay
            // candidates.
            if (!bounds.IsOverCommentIcon(clientX, clientY))
                continue;

            var cx = bounds.X + bounds.Width / 2.0;
            var cy = bounds.Y + bounds.Height / 2.0;
            // Squared distance to the icon center: with overlapping icons centered 5 px and 12 px
            // away, the scores are 25 and 144, and the first wins.
            var d = (clientX - cx) * (clientX - cx) + (clientY - cy) * (clientY - cy);
            // On an exact tie, the comment found first is kept.
            if (d >= bestDist)
                continue;

            bestDist = d;
            best = c;
        }

        if (best == null)
            return false;

        comment = best;
        return true;
    }

    /// <summary>
    /// Top-left of the layout AABB (same space as mouse hit testing and <see cref="TryGetIconBounds" />).
    /// </summary>
    private static bool TryGetIconLayoutClientPixels(
        View activeView,
        Viewport viewport,
        bool isSheetContext,
        RevitComment c,
        out int cornerX,
        out int cornerY,
        out DrawRect bounds,
        int perspWindowWidth = 0,
        int perspWindowHeight = 0,
        double dpiScale = 1.0)
    {
        // Returns the top-left corner of the same rectangle that TryGetIconBounds produces.
        cornerX = 0;
        cornerY = 0;
        if (!TryGetIconBounds(activeView, viewport, isSheetContext, c, out bounds,
            perspWindowWidth, perspWindowHeight, dpiScale))
        {
            return false;
        }
        cornerX = bounds.Left;
        cornerY = bounds.Top;
        return true;
    }

    /// <summary>
    /// Projects <paramref name="clientX" />/<paramref name="clientY" /> (comment view-control client pixels) to a
    /// model point. Returns null when the current view type can't support a projection.
    /// </summary>
    private XYZ ClientPointToModel(
        View activeView,
        Viewport viewport,
        bool isSheetContext,
        int clientX,
        int clientY,
        XYZ originalModelPosition)
    {
        // Checked in order: sheet with a viewport, then orthographic or perspective 3D, then any
        // other view through its view plane.
        if (isSheetContext && viewport != null)
            return activeView.ProjectSheetClientPointToModel(viewport, clientX, clientY, originalModelPosition);

        if (activeView is View3D v3d)
        {
            if (!v3d.IsPerspective)
                return v3d.TryProjectOrthographicView3DClientToModelOnGeometry(clientX, clientY, originalModelPosition);
            // Perspective projection uses the client size captured at press time.
            return v3d.TryProjectPerspectiveView3DClientToModelOnGeometry(clientX, clientY, originalModelPosition, dragViewHwndClientWidth, dragViewHwndClientHeight);
        }

        var viewPoint = activeView.GetViewPointFromClientCoordinates(clientX, clientY);
        return activeView.ProjectViewPointToModel(viewPoint);
    }

    /// <summary>
    /// Finds the icon center in client pixels for the view type, then builds a DPI-scaled box
    /// around it.
    /// </summary>
    internal static bool TryGetIconBounds(
        View activeView,
        Viewport viewport,
        bool isSheetContext,
        RevitComment c,
        out DrawRect bounds,
        int perspWindowWidth = 0,
        int perspWindowHeight = 0,
        double dpiScale = 1.0)
    {
        bounds = System.Drawing.Rectangle.Empty;
        if (c.Position == null)
            return false;

        try
        {
            double centerX, centerY;

            var sheetPt = c.Position;
            // On a sheet, the model point is first mapped through the viewport to sheet
            // coordinates. If the viewport is null, the raw position is used.
            if (isSheetContext && viewport != null)
                sheetPt = activeView.ProjectModelPointToSheetCoordinates(viewport, c.Position);

            if (isSheetContext)
            {
                var (scaleXSheet, scaleYSheet, sheetMin, sheetMax) = activeView.CalculateSheetViewScreenScales();
                centerX = (sheetPt.X - sheetMin.X) * scaleXSheet;
                // Y is flipped because client Y grows downward. Example: sheetMax.Y 10, point Y 4
                // and scale 50 give 300 px.
                centerY = (sheetMax.Y - sheetPt.Y) * scaleYSheet;
            }
            else if (activeView is View3D v3d3d && v3d3d.IsPerspective)
            {
                // Uses the window size the caller passed; callers pass 0 outside perspective
                // views.
                if (!v3d3d.TryProjectPerspectiveView3DModelToClientPixels(c.Position, out centerX, out centerY,
                    perspWindowWidth, perspWindowHeight))
                {
                    return false;
                }
            }
            else
            {
                var viewPt = activeView.ProjectModelPointToView(c.Position);
                var (scaleX, scaleY, viewMin, viewMax) = activeView.CalculateViewScreenScales();
                centerX = (viewPt.X - viewMin.X) * scaleX;
                centerY = (viewMax.Y - viewPt.Y) * scaleY;
            }

            // Example: DPI 1.25 gives a 50 px box; a center X of 120.4 rounds to 120, so the
            // corner is 120 - 25 = 95.
            var w = (int)Math.Round(iconSize.Width * dpiScale);
            var h = (int)Math.Round(iconSize.Height * dpiScale);
            var cornerX = (int)Math.Round(centerX) - w / 2;
            var cornerY = (int)Math.Round(centerY) - h / 2;

            bounds = new DrawRect(cornerX, cornerY, w, h);
            return true;
        }
        catch
        {
            // Any exception yields no bounds, so hit testing skips that comment.
            return false;
        }
    }
}
