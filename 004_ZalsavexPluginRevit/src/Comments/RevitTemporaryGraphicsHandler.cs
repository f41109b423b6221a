using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Revit temporary graphics handler for Zalsavex comment icons.
/// Detects comment icon clicks and opens the comment editor.
/// </summary>
internal class RevitTemporaryGraphicsHandler: ITemporaryGraphicsHandler
{
	private const string Description = "Handles Zalsavex temporary graphics";
	/// <summary>
	/// Fixed server identity for the temporary graphics handler service; keeping it stable keeps
	/// the registration consistent.
	/// </summary>
	private static readonly Guid ServerId = new("21410E91-2306-4CED-93BA-49FEB6798CA5");
	private const string Name = "RevitTemporaryGraphicsHandler";
	private const string VendorId = "Zalsavex";

	/// <summary>When set, the next <see cref="OnClick"/> is ignored for this comment (e.g. after double-click).</summary>
	private static Guid? suppressNextClickForCommentId;

	/// <summary>
	/// Comment ID whose viewport/fillet hot-zone click already opened the inline editor early in
	/// <see cref="CommentIconDragMouseHook"/>; Revit may still dispatch <see cref="OnClick"/>, which
	/// must not call the editor a second time (double-toggle / open-close flicker).
	/// </summary>
	private static Guid? pendingDirectEditorOpenCommentId;

	private readonly DocumentStateManager documentStateManager;
	private readonly IRevitCommentEditorIntegration revitCommentEditorIntegration;
	private readonly ILogger<RevitTemporaryGraphicsHandler> logger;

	public RevitTemporaryGraphicsHandler(DocumentStateManager documentStateManager,
		IRevitCommentEditorIntegration revitCommentEditorIntegration, ILogger<RevitTemporaryGraphicsHandler> logger)
	{
		this.documentStateManager = documentStateManager.ThrowIfNull();
		this.revitCommentEditorIntegration = revitCommentEditorIntegration.ThrowIfNull();
		this.logger = logger.ThrowIfNull();
	}

	public string GetDescription()
	{
		return Description;
	}

	public string GetName()
	{
		return Name;
	}

	public Guid GetServerId()
	{
		return ServerId;
	}

	public ExternalServiceId GetServiceId()
	{
		return ExternalServices.BuiltInExternalServices.TemporaryGraphicsHandlerService;
	}

	public string GetVendorId()
	{
		return VendorId;
	}

	/// <summary>
	/// When a comment icon temporary graphic is clicked, opens the comment editor for that
	/// comment only when the click is within the icon hot zone (viewport toggle or fillet targetPoint).
	/// </summary>
	/// <param name="data">The temporary graphics command data containing the clicked element index.</param>
	public void OnClick(TemporaryGraphicsCommandData data)
	{
		// Exceptions are logged and swallowed so nothing propagates out of the click callback into
		// Revit.
		try
		{
			DocumentState state = documentStateManager.Active;
			if (!state.CommentGraphicsManager.TryGetCommentId(data.Index, out var commentId))
			{
				logger.LogWarning("No comment found in graphics map for temporary graphics index {Index}.", data.Index);
				return;
			}

			// A suppressed click is consumed before the hot-zone test, so it is spent even when
			// the cursor is outside the icon; the flag then clears and the following click on this
			// comment is handled normally.
			if (TryConsumeClickSuppression(commentId))
			{
				return;
			}

			if (!IsClickInHotZone(commentId, state))
			{
				return;
			}

			// The comment is looked up again here although the hot-zone test already found it, and
			// a miss at this point is logged.
			if (!state.CommentsManager.TryGetComment(commentId, out var comment))
			{
				logger.LogWarning(
					"Comment with id {CommentId} not found in repository (graphics index {Index}).",
					commentId,
					data.Index);
				return;
			}

			revitCommentEditorIntegration.OpenEditorForComment(comment);
		}
		catch (Exception ex)
		{
			logger.LogCritical(ex, "{HandlerName} exception:", nameof(OnClick));
		}
	}

	/// <summary>
	/// Returns true if the mouse is within the exact rendered icon bounds, checked against the cursor
	/// position at the moment of the click event.
	/// </summary>
	private bool IsClickInHotZone(Guid commentId, DocumentState documentState)
	{
		try
		{
			var uiApp = RevitContext.UiApplication;
			if (uiApp.ActiveUIDocument == null)
			{
				return false;
			}

			var activeView = uiApp.ActiveUIDocument.ActiveView;
			if (activeView == null)
			{
				return false;
			}

			if (!documentState.CommentsManager.TryGetComment(commentId, out var comment) || comment.Position == null)
			{
				return false;
			}

			// When the view is activated on a sheet, the icon bounds are computed through its
			// viewport; without a viewport the click is rejected rather than tested against the
			// wrong coordinate space.
			var isOnSheetActivated = activeView.IsViewActivatedOnSheet(uiApp.MainWindowHandle);
			Viewport? activeViewport = null;
			if (isOnSheetActivated && !activeView.TryFindViewportForView(out activeViewport))
			{
				return false;
			}

			var canvasHwnd = activeView.GetCommentCanvasWindowHandle();
			// The cursor is read now, in canvas client coordinates, rather than taken from the
			// click data, so bounds and cursor must share that window.
			if (canvasHwnd == IntPtr.Zero || !NativeMethods.TryGetCursorClientPos(canvasHwnd, out var cursorX, out var cursorY))
			{
				return false;
			}

			var overlayWidth = 0;
			var overlayHeight = 0;
			// Overlay size is measured only for perspective 3D views; other views pass zero width
			// and height to TryGetIconBounds.
			if (activeView.IsPerspective3D())
			{
				NativeMethods.GetClientRect(canvasHwnd, out var rect);
				overlayWidth = rect.Right - rect.Left;
				overlayHeight = rect.Bottom - rect.Top;
			}

			// The DPI scale is passed so the rendered icon bounds match the cursor's pixel
			// coordinates on scaled displays.
			var dpiScale = NativeMethods.GetDpiScale(canvasHwnd);
			return CommentIconDragMouseHook.TryGetIconBounds(
				activeView,
				activeViewport,
				isOnSheetActivated,
				comment,
				out var iconBounds,
				overlayWidth,
				overlayHeight,
				dpiScale)
			       && iconBounds.IsOverCommentIcon(cursorX, cursorY);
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

	internal static bool TryConsumeClickSuppression(Guid commentId)
	{
		// Only a matching id clears the suppression; a click on another comment leaves it set for
		// its own comment.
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
	/// Returns the pending id at most once and resets it to null, so a second call yields null.
	/// </summary>
	internal static Guid? ConsumePendingDirectEditorOpen()
	{
		var id = pendingDirectEditorOpenCommentId;
		pendingDirectEditorOpenCommentId = null;
		return id;
	}
}
