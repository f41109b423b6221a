/*
 * Registers with Revit's temporary graphics handler service and turns clicks on comment markers
 * into opening the comment editor. A click's graphics index is mapped to a comment id through the
 * active document's graphics manager. The click then passes a one-shot suppression check and a
 * hot-zone test that compares the cursor position with the icon bounds on screen, and only then is
 * the comment fetched and its editor opened. Two static one-shot slots, for click suppression and
 * for a pending direct editor open, are set and consumed through internal methods and are shared
 * by all instances.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;

namespace Zalsavex.Plugin.Revit.Comments
{
    internal class RevitTemporaryGraphicsHandler : ITemporaryGraphicsHandler
    {
        private const string Description = "Handles Zalsavex temporary graphics";
        private const string Name = "RevitTemporaryGraphicsHandler";
        private const string VendorId = "Zalsavex";
        /// <summary>
        /// Fixed id returned by GetServerId to identify this server to the external service.
        /// </summary>
        private static readonly Guid ServerId = new("21410E91-2306-4CED-93BA-49FEB6798CA5");

        private readonly DocumentStateManager documentStateManager;
        private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;
        private readonly ILogger<RevitTemporaryGraphicsHandler> logger;
        
        /// <summary>
        /// Holds at most one id: a later SuppressNextClickForComment replaces the earlier one, and
        /// the next click that maps to that comment clears it.
        /// </summary>
        private static Guid? suppressNextClickForCommentId;
        /// <summary>
        /// Set by RegisterPendingDirectEditorOpen, cleared by ClearPendingEditorClick, and
        /// read-and-cleared by ConsumePendingDirectEditorOpen; OnClick does not read it.
        /// </summary>
        private static Guid? pendingDirectEditorOpenCommentId;

        public RevitTemporaryGraphicsHandler(
            DocumentStateManager documentStateManager,
            IRevitCommentEditorIntegration revitCommentEditorIntegration,
            ILogger<RevitTemporaryGraphicsHandler> logger)
        {
            this.documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
            this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull(nameof(revitCommentEditorIntegration));
            this.logger = logger.ThrowIfNull(nameof(logger));
        }

        public string GetDescription() => Description;

        public string GetName() => Name;

        public System.Guid GetServerId() => ServerId;

        public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.TemporaryGraphicsHandlerService;

        public string GetVendorId() => VendorId;

        /// <summary>
        /// Any exception is logged as critical and caught here, so it does not propagate out of the
        /// click handler.
        /// </summary>
        public void OnClick(TemporaryGraphicsCommandData data)
        {
            try
            {
                var documentState = documentStateManager.Active;
                if (!documentState.CommentGraphicsManager.TryGetCommentId(data.Index, out var commentId))
                {
                    logger.LogWarning("No comment found in graphics map for temporary graphics index {Index}.", data.Index);
                    return;
                }

                // Suppression is consumed before the hot-zone test, so the flag clears even when
                // the cursor is not over the icon.
                if (TryConsumeClickSuppression(commentId))
                {
                    return;
                }

                // Validate that the click is actually on the comment icon visual.
                if (!IsClickInHotZone(commentId, documentState)) return;

                if (!documentState.CommentsManager.TryGetComment(commentId, out var comment))
                {
                    logger.LogWarning("Comment with id {CommentId} not found in repository (graphics index {Index}).", commentId, data.Index);
                    return;
                }

                revitCommentEditorIntegration.OpenEditorForComment(comment);
            }
            catch (Exception exception)
            {
                logger.LogCritical(exception, "{HandlerName} exception:", nameof(OnClick));
            }
        }

        /// <summary>
        /// Returns false whenever a piece is missing: no active document or view, no comment or
        /// position, no viewport for a view active on a sheet, no canvas window, no cursor position
        /// or no icon bounds. It also returns false on any exception, so a click that cannot be
        /// placed opens nothing.
        /// </summary>
        private bool IsClickInHotZone(Guid commentId, Models.DocumentState documentState)
        {
            try
            {
                var uiApp = RevitContext.UiApplication;
                if (uiApp.ActiveUIDocument == null) return false;

                var activeView = uiApp.ActiveUIDocument.ActiveView;
                if (activeView == null) return false;

                if (!documentState.CommentsManager.TryGetComment(commentId, out var comment))
                    return false;

                var position = comment.Position;
                if (position == null)
                    return false;

                var isActivatedOnSheet = activeView.IsViewActivatedOnSheet(uiApp.MainWindowHandle);
                Viewport? viewport = null;
                // When the view is active on a sheet, the icon is placed through its viewport,
                // which must be found; otherwise viewport stays null.
                if (isActivatedOnSheet && !activeView.TryFindViewportForView(out viewport))
                    return false;

                var canvasHwnd = activeView.GetCommentCanvasWindowHandle();
                if (canvasHwnd == IntPtr.Zero)
                    return false;

                if (!NativeMethods.TryGetCursorClientPos(canvasHwnd, out var cursorX, out var cursorY))
                    return false;

                // Width and height stay 0 unless the view is a 3D perspective, where they come
                // from the canvas client rectangle; for example, Left 0 and Right 800 give a width
                // of 800.
                var controlWidth = 0;
                var controlHeight = 0;
                if (activeView.IsPerspective3D())
                {
                    NativeMethods.GetClientRect(canvasHwnd, out var clientRect);
                    controlWidth = clientRect.Right - clientRect.Left;
                    controlHeight = clientRect.Bottom - clientRect.Top;
                }

                // The DPI scale is passed with the cursor's client coordinates so that the bounds
                // computation can use it.
                var dpiScale = NativeMethods.GetDpiScale(canvasHwnd);
                if (!CommentIconDragMouseHook.TryGetIconBounds(
                        activeView, viewport, isActivatedOnSheet, comment,
                        out var iconBounds, controlWidth, controlHeight, dpiScale))
                    return false;

                return iconBounds.IsOverCommentIcon(cursorX, cursorY);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "IsClickInHotZone failed for comment {CommentId}.", commentId);
                return false;
            }
        }

        internal static void SuppressNextClickForComment(Guid commentId)
        {
            suppressNextClickForCommentId = commentId;
        }

        /// <summary>
        /// Returns true and clears the slot only on a matching id. Suppress A, then a click on B
        /// returns false and A stays set; a click on A returns true and empties the slot.
        /// </summary>
        internal static bool TryConsumeClickSuppression(Guid commentId)
        {
            if (suppressNextClickForCommentId == commentId)
            {
                suppressNextClickForCommentId = null;
                return true;
            }

            return false;
        }

        internal static void ClearPendingEditorClick()
        {
            pendingDirectEditorOpenCommentId = null;
        }

        internal static void RegisterPendingDirectEditorOpen(Guid commentId)
        {
            pendingDirectEditorOpenCommentId = commentId;
        }

        /// <summary>
        /// Returns the pending id, or null if none, and clears the slot so that each registration
        /// is consumed once.
        /// </summary>
        internal static Guid? ConsumePendingDirectEditorOpen()
        {
            var commentId = pendingDirectEditorOpenCommentId;
            pendingDirectEditorOpenCommentId = null;
            return commentId;
        }

    }
}
