/*
 * Keeps one in-canvas icon per comment in a document's Revit temporary graphics and keeps its
 * bitmap, position and visibility in step with the comment. Two concurrent maps link each comment
 * id to its graphics index and view, and each index back to its comment id, so TryGetCommentId can
 * turn a control index into a comment. Visibility comes from ShouldShowComment, which combines the
 * global show flag, the resolved-comment filter, whether the comment is 2D, and the active view
 * type. Most mutating methods refresh all open views right away, while drag updates limit
 * refreshes to about 30 per second. InvalidateGraphics forgets entries without removing Revit
 * controls.
 */
namespace Zalsavex.Plugin.Revit.TemporaryGraphics
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Zalsavex.Plugin.Core;
    using Zalsavex.Plugin.Core.Comments;
    using Zalsavex.Plugin.Revit.Comments;
    using Zalsavex.Plugin.Revit.Integration;
    using Zalsavex.Plugin.Revit.Resources;

    internal class RevitCommentGraphicsManager : ICommentGraphicsManager
    {
        /// <summary>
        /// Stopwatch.Frequency is ticks per second, so this is one thirtieth of a second; at
        /// 10,000,000 ticks per second it is 333,333 ticks.
        /// </summary>
        private static readonly long DragRefreshIntervalStopwatchTicks = (long)(Stopwatch.Frequency / 30.0);

        /// <summary>
        /// graphicsMap and indexToCommentMap must describe the same pairs; AddCore and RemoveCore
        /// update both together.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, GraphicsData> graphicsMap = new ConcurrentDictionary<Guid, GraphicsData>();
        private readonly ConcurrentDictionary<int, Guid> indexToCommentMap = new ConcurrentDictionary<int, Guid>();

        private readonly TemporaryGraphicsManager revitTgm;
        private readonly ICommentsVisibilitySource visibilitySource;
        private readonly RevitCommentsRepository commentsRepository;
        private readonly RevitAddinContentLocator addinContentLocator;

        /// <summary>
        /// Starts at zero, so the first drag update refreshes once the timestamp exceeds one
        /// interval.
        /// </summary>
        private long lastRefreshStopwatchTicks;

        public RevitCommentGraphicsManager(
            Document document,
            ICommentsVisibilitySource visibilitySource,
            RevitCommentsRepository commentsRepository,
            RevitAddinContentLocator addinContentLocator)
        {
            document.ThrowIfNull(nameof(document));

            // The temporary graphics manager is fetched once for the document and reused for every
            // control.
            this.revitTgm = TemporaryGraphicsManager.GetTemporaryGraphicsManager(document);
            this.visibilitySource = visibilitySource.ThrowIfNull(nameof(visibilitySource));
            this.commentsRepository = commentsRepository.ThrowIfNull(nameof(commentsRepository));
            this.addinContentLocator = addinContentLocator.ThrowIfNull(nameof(addinContentLocator));
        }

        public bool ShowComments => this.visibilitySource.ShowCommentsOnViews;

        /// <summary>
        /// Returns the index Revit assigned to the new control, which is also stored in both maps.
        /// </summary>
        public int CreateCommentGraphics(XYZ position, ElementId viewId, Guid commentId)
        {
            position.ThrowIfNull(nameof(position));
            commentId.ThrowIfEmpty(nameof(commentId));

            var index = this.AddCore(position, viewId, commentId);
            RefreshActiveView();
            return index;
        }

        /// <summary>
        /// Entries are added one by one and views are refreshed only once at the end, instead of
        /// once per entry.
        /// </summary>
        public void CreateCommentGraphicsBatch(System.Collections.Generic.IEnumerable<(XYZ Position, ElementId ViewId, Guid CommentId)> entries)
        {
            entries.ThrowIfNull(nameof(entries));
            foreach (var entry in entries)
            {
                this.AddCore(entry.Position, entry.ViewId, entry.CommentId);
            }
            RefreshActiveView();
        }

        /// <summary>
        /// Visibility is recomputed from ShouldShowComment; the call stores no active state of its
        /// own. Unknown ids throw ArgumentException.
        /// </summary>
        public void Activate(Guid commentId)
        {
            if (!this.graphicsMap.TryGetValue(commentId, out var graphicsData))
            {
                throw new ArgumentException($"Comment {commentId} has no temporary graphics.", nameof(commentId));
            }

            this.revitTgm.SetVisibility(graphicsData.Index, this.ShouldShowComment(commentId));
            RefreshActiveView();
        }

        public void Deactivate(Guid commentId)
        {
            if (!this.graphicsMap.TryGetValue(commentId, out var graphicsData))
            {
                throw new ArgumentException($"Comment {commentId} has no temporary graphics.", nameof(commentId));
            }

            this.revitTgm.SetVisibility(graphicsData.Index, this.ShouldShowComment(commentId));
            RefreshActiveView();
        }

        /// <summary>
        /// Re-reads the position from the repository. If no RevitComment is found, the icon moves
        /// to XYZ.Zero and uses the normal bitmap.
        /// </summary>
        public void RefreshIconAndVisibility(Guid commentId)
        {
            if (!this.graphicsMap.TryGetValue(commentId, out var graphicsData))
            {
                throw new ArgumentException($"Comment {commentId} has no temporary graphics.", nameof(commentId));
            }

            var position = this.GetPosition(commentId);
            this.revitTgm.UpdateControl(graphicsData.Index, new InCanvasControlData(this.GetBitmapPath(commentId), position));
            this.revitTgm.SetVisibility(graphicsData.Index, this.ShouldShowComment(commentId));
            RefreshActiveView();
        }

        /// <summary>
        /// ToList takes a snapshot, so the loop does not iterate the concurrent map while it is in
        /// use.
        /// </summary>
        public void ValidateGraphics()
        {
            this.graphicsMap
                .ToList()
                .ForEach(kvp =>
                {
                    this.revitTgm.SetVisibility(kvp.Value.Index, this.ShouldShowComment(kvp.Key));
                });
            RefreshActiveView();
        }

        public bool IsCommentVisible(Guid commentId)
        {
            return this.ShouldShowComment(commentId);
        }

        /// <summary>
        /// An id without graphics makes GetGraphicsOrThrow raise InvalidOperationException, whereas
        /// RemoveRange skips such ids.
        /// </summary>
        public void Remove(Guid commentId)
        {
            commentId.ThrowIfEmpty(nameof(commentId));

            this.RemoveCore(commentId);
            RefreshActiveView();
        }

        public void RemoveRange(System.Collections.Generic.IEnumerable<Guid> commentIds)
        {
            commentIds.ThrowIfNull(nameof(commentIds));

            // Empty ids and ids without graphics are filtered out before any removal happens.
            commentIds
                .Where(id => id != Guid.Empty && this.graphicsMap.ContainsKey(id))
                .ToList()
                .ForEach(this.RemoveCore);
            RefreshActiveView();
        }

        public void UpdateLocation(Guid commentId, XYZ position)
        {
            position.ThrowIfNull(nameof(position));

            if (!this.graphicsMap.TryGetValue(commentId, out var graphicsData))
            {
                throw new ArgumentException($"Comment {commentId} has no temporary graphics.", nameof(commentId));
            }

            this.revitTgm.UpdateControl(graphicsData.Index, new InCanvasControlData(this.GetBitmapPath(commentId), position));
            RefreshActiveView();
        }

        /// <summary>
        /// Unlike UpdateLocation, an unknown id is ignored here, and the view refresh is throttled
        /// by ShouldRefreshDragView.
        /// </summary>
        public void UpdateLocationDuringDrag(Guid commentId, XYZ position)
        {
            position.ThrowIfNull(nameof(position));

            if (!this.graphicsMap.TryGetValue(commentId, out var graphicsData))
            {
                return;
            }

            this.revitTgm.UpdateControl(graphicsData.Index, new InCanvasControlData(this.GetBitmapPath(commentId), position));

            if (this.ShouldRefreshDragView())
            {
                RefreshActiveView();
            }
        }

        /// <summary>
        /// Removes every control from Revit as well as from both maps, working from a snapshot of
        /// the keys.
        /// </summary>
        public void Clear()
        {
            this.graphicsMap.Keys.ToList().ForEach(this.RemoveCore);
            RefreshActiveView();
        }

        /// <summary>
        /// Drops both maps without calling RemoveControl, so any controls still in Revit's manager
        /// are no longer tracked by this class.
        /// </summary>
        public void InvalidateGraphics()
        {
            this.graphicsMap.Clear();
            this.indexToCommentMap.Clear();
        }

        /// <summary>
        /// An empty id throws instead of returning false.
        /// </summary>
        public bool HasGraphics(Guid commentId)
        {
            return commentId == Guid.Empty
                ? throw new ArgumentException("Comment id cannot be empty.", nameof(commentId))
                : this.graphicsMap.ContainsKey(commentId);
        }

        public bool TryGetCommentId(int graphicsIndex, out Guid commentId)
        {
            return this.indexToCommentMap.TryGetValue(graphicsIndex, out commentId);
        }

        /// <summary>
        /// Hides every icon directly without consulting ShouldShowComment; the next
        /// ValidateGraphics or Activate recomputes visibility per comment.
        /// </summary>
        public void HideAll()
        {
            foreach (int index in this.graphicsMap.Values.Select(d => d.Index))
            {
                this.revitTgm.SetVisibility(index, false);
            }
            RefreshActiveView();
        }

        /// <summary>
        /// Shows every icon, including ones the resolved filter or view rules would hide, until
        /// visibility is recomputed.
        /// </summary>
        public void ShowAll()
        {
            foreach (int index in this.graphicsMap.Values.Select(d => d.Index))
            {
                this.revitTgm.SetVisibility(index, true);
            }
            RefreshActiveView();
        }

        /// <summary>
        /// The control is added first because its index comes from Revit; the maps and the initial
        /// visibility depend on that index.
        /// </summary>
        private int AddCore(XYZ position, ElementId viewId, Guid commentId)
        {
            var index = this.revitTgm.AddControl(new InCanvasControlData(this.GetBitmapPath(commentId), position), viewId);
            this.graphicsMap.TryAdd(commentId, new GraphicsData(index, viewId));
            this.indexToCommentMap.TryAdd(index, commentId);
            this.revitTgm.SetVisibility(index, this.ShouldShowComment(commentId));
            return index;
        }

        private void RemoveCore(Guid commentId)
        {
            // The lookup runs first, so Revit and the maps are touched only for known ids.
            var index = this.GetGraphicsOrThrow(commentId);
            this.revitTgm.RemoveControl(index);
            this.graphicsMap.TryRemove(commentId, out _);
            this.indexToCommentMap.TryRemove(index, out _);
        }

        private int GetGraphicsOrThrow(Guid commentId)
        {
            if (this.graphicsMap.TryGetValue(commentId, out var graphics))
            {
                return graphics.Index;
            }

            throw new InvalidOperationException($"Comment with id {commentId} doesn't have temporary graphics.");
        }

        private string GetBitmapPath(Guid commentId)
        {
            var comment = this.commentsRepository.PluginFind(commentId) as RevitComment;
            // A missing comment, root comment or status counts as unresolved; otherwise the status
            // is compared to "Resolved" ignoring case.
            bool isResolved = comment?.RootComment?.Status?.Equals("Resolved", StringComparison.OrdinalIgnoreCase) ?? false;

            return isResolved ? this.addinContentLocator.ResolvedCommentBitmapPath : this.addinContentLocator.CommentBitmapPath;
        }

        private XYZ GetPosition(Guid commentId)
        {
            var comment = this.commentsRepository.PluginFind(commentId) as RevitComment;
            return comment?.Position ?? XYZ.Zero;
        }

        private bool ShouldRefreshDragView()
        {
            // With a 333,333-tick interval, a call 200,000 ticks after the last refresh returns
            // false, while one 400,000 ticks after returns true and records the new time.
            var now = Stopwatch.GetTimestamp();
            if (now - this.lastRefreshStopwatchTicks < DragRefreshIntervalStopwatchTicks)
            {
                return false;
            }

            this.lastRefreshStopwatchTicks = now;
            return true;
        }

        private static void RefreshActiveView()
        {
            // Does nothing when there is no UI application or no active UI document.
            RevitContext.UiApplication?.ActiveUIDocument?.UpdateAllOpenViews();
        }

        /// <summary>
        /// Pairs the Revit control index with the view it was added to; a null view id is rejected.
        /// </summary>
        private class GraphicsData
        {
            public GraphicsData(int index, ElementId viewId)
            {
                viewId.ThrowIfNull(nameof(viewId));

                this.Index = index;
                this.ViewId = viewId;
            }

            public int Index { get; }

            public ElementId ViewId { get; }
        }

        /// <summary>
        /// Trace: global show off returns false. A missing comment counts as 2D. A 3D comment is
        /// shown only in 3D, plan or section views. Any shown candidate is then hidden when
        /// resolved comments are filtered out and its root status is "Resolved". Example: a
        /// resolved 3D comment in a plan view with the filter on returns false.
        /// </summary>
        private bool ShouldShowComment(Guid commentId)
        {
            if (!this.ShowComments)
            {
                return false;
            }

            var comment = this.commentsRepository.PluginFind(commentId) as RevitComment;

            if ((comment?.Is2DComment ?? true) || !IsActiveViewSheet())
            {
                if (!this.visibilitySource.ShowResolvedComments)
                {
                    // If the root comment exists, hide the comment
                    // when its status is "Resolved".
                    if (comment?.RootComment != null)
                    {
                        return !string.Equals(comment.RootComment.Status, "Resolved", StringComparison.OrdinalIgnoreCase);
                    }
                }
                return true;
            }

            return false;
        }

        private static bool IsActiveViewSheet()
        {
            // Any active view that is not View3D, ViewPlan or ViewSection counts as a sheet, and
            // so does no active view at all, because is on null is false.
            return !(RevitContext.UiApplication?.ActiveUIDocument?.ActiveView is View3D or ViewPlan or ViewSection);
        }
    }
}
