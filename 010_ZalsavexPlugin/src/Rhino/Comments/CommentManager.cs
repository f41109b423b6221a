using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Utilities;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using DomainCommentStatus = Zalsavex.Plugin.Core.Models.Domain.DomainCommentStatus;
using DomainPoint3D = Zalsavex.Plugin.Core.Models.Domain.DomainPoint3D;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
///     Manages comments in the Rhino document.
/// </summary>
internal class CommentManager
{
    private readonly ILogger<CommentManager> logger;
    private readonly RhinoCommentsRepository commentsRepository;
    private readonly RhinoCommentOperationsScheduler operationsScheduler;
    private readonly ICommentsVisibilitySource visibilitySource;
    private readonly CommentIconMouseCallback mouseCallback;

    public CommentManager(RhinoCommentsRepository commentsRepository, RhinoCommentOperationsScheduler operationsScheduler, ICommentsVisibilitySource visibilitySource, CommentIconMouseCallback mouseCallback, ILogger<CommentManager> logger)
    {
        this.commentsRepository = commentsRepository;
        this.operationsScheduler = operationsScheduler;
        this.visibilitySource = visibilitySource;
        this.mouseCallback = mouseCallback;
        this.logger = logger;

        this.mouseCallback.Enabled = true;
        this.SubscribeRhinoEvents();

        this.visibilitySource.VisibilityChanged += this.OnVisibilityChanged;
        this.visibilitySource.ShowResolvedCommentsChanged += this.OnShowResolvedCommentsChanged;
    }

    public bool ShowComments => this.visibilitySource.ShowCommentsOnViews;

    internal void SubscribeEvents() => this.SubscribeRhinoEvents();

    internal void UnsubscribeEvents() => this.UnsubscribeRhinoEvents();

    #region Event Handling

    /// <summary>
    /// Static, so one Disable call mutes the handlers of every CommentManager instance, not just
    /// this one.
    /// </summary>
    private static bool isIgnoreRhinoEvents = false;

    public void DeleteCommentObjectsFromDocument(RhinoDoc rhinoDoc)
    {
        if (rhinoDoc == null)
            return;

        // The query is copied into a list, so the loop does not run over the live object table
        // while objects are purged.
        var comments = rhinoDoc.Objects.Where(o => o.IsCommentObject()).ToList();
        if (comments.Any())
        {
            this.logger.LogDebug("Deleting {Count} comment objects from document.", comments.Count());
            foreach (var comment in comments)
            {
                try
                {
                    DisableHandlingEvents();

                    // Track that we're purging this object
                    // Need to save the Id BEFORE purge since after purge()
                    // the comment object will have Guid.Empty as its Id
                    var objectId = comment.Id;
                    objectsInPurge.Add(objectId);
                    // Events are muted so that removing icons only for display does not reach
                    // OnDeleteRhinoObject and delete the comments on the backend.
                    rhinoDoc.Objects.Purge(comment);
                    // If Purge throws, the Id stays in objectsInPurge, because only the flag reset
                    // sits in the finally block.
                    objectsInPurge.Remove(objectId);
                }
                finally
                {
                    EnableHandlingEvents();
                }
            }
            rhinoDoc.Views.Redraw();
        }
    }

    /// <summary>
    ///     Should call if they want us to ignore Rhino events and not handle them.
    /// </summary>
    public static void DisableHandlingEvents() => isIgnoreRhinoEvents = true;

    /// <summary>
    ///     Should call if they want us to handle Rhino events again.
    /// </summary>
    public static void EnableHandlingEvents() => isIgnoreRhinoEvents = false;

    public void Reset()
    {
        this.commentsRepository.Clear();
        this.rhinoCommentsInTransform.Clear();
        // Clears the ignore flag too, so a reset never leaves event handling switched off after an
        // interrupted purge.
        isIgnoreRhinoEvents = false;
    }

    public void CancelPendingDragForPan() => this.mouseCallback.CancelPendingDragForPan();

    public void UpdateTargetsFromDocument(RhinoDoc rhinoDoc)
    {
        if (rhinoDoc == null)
            return;

        // Use direct RhinoComments from repository instead of naive casting
        // this ensures we have preserved camera data
        foreach (var rhinoComment in this.commentsRepository.RhinoComments)
        {
            // Check if this comment has a valid Rhino object to update
            if (!rhinoComment.RhinoId.HasValue || rhinoComment.RootComment?.TargetPoint == null)
                continue;

            // Only sync comments from the current document or main comments (documentId 0)
            if (rhinoComment.DocumentId != 0 && rhinoComment.DocumentId != rhinoDoc.RuntimeSerialNumber)
                continue;

            if (rhinoDoc.Objects.FindId(rhinoComment.RhinoId.Value) is not CommentRhinoObject rhinoObject)
                continue;


            // The result is ignored; the sync returns early when the stored target already equals
            // the object's location.
            this.SyncCommentTargetToBackend(rhinoObject, rhinoComment);
        }
    }

    public bool IsInTransform(Guid rhinoObjectId) => this.rhinoCommentsInTransform.Contains(rhinoObjectId);

    /// <summary>
    ///     Checks if a Rhino object is currently being purged.
    /// </summary>
    /// <param name="rhinoObjectId">The Rhino object ID to check</param>
    /// <returns>True if the object is currently being purged</returns>
    public static bool IsPurging(Guid rhinoObjectId) => objectsInPurge.Contains(rhinoObjectId);

    public void Dispose()
    {
        this.mouseCallback.Enabled = false;

        this.UnsubscribeRhinoEvents();

        this.visibilitySource.VisibilityChanged -= this.OnVisibilityChanged;
        this.visibilitySource.ShowResolvedCommentsChanged -= this.OnShowResolvedCommentsChanged;
    }

    private void OnVisibilityChanged(object _, bool visibility)
    {
        // Showing again only asks the backend monitor to refresh; the icons are recreated from
        // that path, not here.
        if (visibility) // if true, refresh comments
        {
            // If the visibility is coming from the main backend monitor, its repo set would contain the same
            // "comment object" instances to ours.
            PluginFacade.StreamingState.BackendCommentMonitor.RefreshComments([.. this.commentsRepository.Comments]);
        }
        else
        {
            // The keystroke "!" cancels the running add-comment command, so no comment can be
            // placed while icons are hidden.
            if (RhinoCommandsStateTracker.InAddCommentCommand)
            {
                // exit add comment command if comments are hidden & the add comment command is in progress
                RhinoApp.SendKeystrokes("!", false);
            }

            // Rhino needs to sync delete objects so placing it back in UI thread
            RhinoApp.InvokeOnUiThread(() =>
            {
                // Hide comments if ShowComments is false
                this.DeleteCommentObjectsFromDocument(RhinoDoc.ActiveDoc);

                // After deleting comments, invalidate their Rhino IDs so when visibility is re-enabled,
                // comments will be recreated fresh instead of trying to find deleted objects
                this.commentsRepository.RhinoComments.ForEach(c => c.RhinoId = null);
            });
        }
    }

    private void OnShowResolvedCommentsChanged(object _, bool showResolved) =>
        // Need to do this in the RhinoApp thread to avoid threading issues with R3F.
        RhinoApp.InvokeOnUiThread(() =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            foreach (var comment in this.commentsRepository.RhinoComments)
            {
                if (!comment.RhinoId.HasValue || comment.RootComment == null)
                    continue;

                // Verify the object still exists
                if (doc.Objects.FindId(comment.RhinoId.Value) == null)
                    continue;

                // Only toggle resolved comments, leave open comments visible
                if (comment.RootComment.Status != DomainCommentStatus.Resolved.ToString())
                    continue;

                if (showResolved)
                    doc.Objects.Show(comment.RhinoId.Value, true);
                else
                    doc.Objects.Hide(comment.RhinoId.Value, true);
            }

            doc.Views.Redraw();
        });

    /// <summary>
    ///     Track comments that are currently being transformed (moved, rotated, scaled) to avoid infinite loops
    /// </summary>
    private readonly HashSet<Guid> rhinoCommentsInTransform = [];

    /// <summary>
    /// Static for the same reason as the ignore flag: IsPurging is static and is queried without an
    /// instance.
    /// </summary>
    private static readonly HashSet<Guid> objectsInPurge = [];

    /// <summary>
    ///     Subscribe to Rhino document events to monitor comment object changes
    /// </summary>
    private void SubscribeRhinoEvents()
    {
        // AddRhinoObject handles Copy/Paste/Duplicate/Move/Rotate/Scale
        // when a comment is moved within the current document.
        RhinoDoc.AddRhinoObject += this.OnAddRhinoObject;
        // Only records Ids; the sync happens later when Rhino re-adds the transformed object
        // through the add or undelete events.
        RhinoDoc.BeforeTransformObjects += this.OnBeforeTransformObjects;
        RhinoDoc.DeleteRhinoObject += this.OnDeleteRhinoObject;
        RhinoDoc.PurgeRhinoObject += this.OnPurgeRhinoObject;
        RhinoDoc.ReplaceRhinoObject += this.OnReplaceRhinoObject;
        RhinoDoc.UndeleteRhinoObject += this.OnUndeleteRhinoObject;
    }

    private void UnsubscribeRhinoEvents()
    {
        RhinoDoc.AddRhinoObject -= this.OnAddRhinoObject;
        RhinoDoc.BeforeTransformObjects -= this.OnBeforeTransformObjects;
        RhinoDoc.DeleteRhinoObject -= this.OnDeleteRhinoObject;
        RhinoDoc.PurgeRhinoObject -= this.OnPurgeRhinoObject;
        RhinoDoc.ReplaceRhinoObject -= this.OnReplaceRhinoObject;
        RhinoDoc.UndeleteRhinoObject -= this.OnUndeleteRhinoObject;
    }

    private bool ShouldIgnoreEvent(RhinoObjectEventArgs e, out CommentRhinoObject commentObject)
    {
        commentObject = e.TheObject as CommentRhinoObject;
        // Events are also dropped while comments are hidden, since the icons are purged then and
        // backend deletes must not follow.
        return isIgnoreRhinoEvents || !this.ShowComments || commentObject == null;
    }

    /// <summary>
    ///     Handle comment object addition, typically from Undo operations.
    /// </summary>
    private void OnAddRhinoObject(object _, RhinoObjectEventArgs e)
    {
        if (this.ShouldIgnoreEvent(e, out var commentObject))
            return;

        this.HandleTransform(commentObject);
    }

    private void OnBeforeTransformObjects(object _, RhinoTransformObjectsEventArgs e)
    {
        var transformed = e.Objects
            .Where(o => o is CommentRhinoObject)
            .Select(o => o.Id);

        foreach (var rhinoId in transformed)
        {
            this.rhinoCommentsInTransform.Add(rhinoId);
        }
    }

    /// <summary>
    ///     Handle comment object deletion
    /// </summary>
    private void OnDeleteRhinoObject(object _, RhinoObjectEventArgs e)
    {
        if (this.ShouldIgnoreEvent(e, out var commentObject))
            return;

        // A transform deletes and re-adds the object, so a delete during a transform must not
        // delete the comment on the backend.
        if (this.rhinoCommentsInTransform.Contains(commentObject.Id))
            return;

        // Comments with no Rhino Id or an empty Rhino Id are skipped, so only comments with a
        // placed icon are deleted.
        if (this.commentsRepository.PluginFind(commentObject.Id) is not RhinoComment pluginComment || pluginComment.RhinoId is null || pluginComment.RhinoId == Guid.Empty)
            return;

        var streamingState = PluginFacade.StreamingState;
        this.operationsScheduler.DeleteCommentOnBackend(pluginComment, streamingState.Project, streamingState.GeometryAsset.Id);
    }

    /// <summary>
    ///     Handle comment object purging (deletion) - track purge for undo/redo scenarios
    /// </summary>
    private void OnPurgeRhinoObject(object _, RhinoObjectEventArgs e)
    {
        if (this.ShouldIgnoreEvent(e, out var commentObject))
            return;

        // A purged object will never come back through add or undelete, so its pending transform
        // mark is dropped.
        this.rhinoCommentsInTransform.Remove(commentObject.Id);
    }

    private void OnReplaceRhinoObject(object _, RhinoReplaceObjectEventArgs e)
    {
        if (e.OldRhinoObject is CommentRhinoObject)
        {
            // Replacement is treated like a transform, so the following delete/add pair syncs the
            // new position instead of deleting.
            this.rhinoCommentsInTransform.Add(e.ObjectId);
        }
    }

    /// <summary>
    ///     Handle Undeleting of comments in the Rhino document
    /// </summary>
    private void OnUndeleteRhinoObject(object _, RhinoObjectEventArgs e)
    {
        if (this.ShouldIgnoreEvent(e, out var commentObject))
            return;

        // An undelete that ends a transform is only a move; it must not recreate the comment.
        if (this.HandleTransform(commentObject))
            return;

        // If the comment is a deleted one, recreate it on the server.
        var pluginComment = this.commentsRepository.DeletedComments
            .FirstOrDefault(d => d is RhinoComment r && r.RhinoId == commentObject.Id)
            as RhinoComment;
        if (pluginComment is null)
            return;

        // Removed from the deleted list before recreating, so a second undelete of the same Id
        // cannot create it twice.
        this.commentsRepository.DeletedComments.Remove(pluginComment);
        var streamingState = PluginFacade.StreamingState;
        var geometryAssetId = streamingState.GeometryAsset.Id;
        this.operationsScheduler.CreateCommentOnBackend(pluginComment, streamingState.Project, geometryAssetId, null);

        foreach (var reply in pluginComment.Replies)
            this.operationsScheduler.CreateReplyOnBackend(pluginComment, reply, streamingState.Project, geometryAssetId);
    }

    #endregion

    private bool HandleTransform(CommentRhinoObject commentObject)
    {
        if (!this.rhinoCommentsInTransform.Contains(commentObject.Id))
            return false;

        // Need to remove from the set before syncing so that event isn't cancelled.
        this.rhinoCommentsInTransform.Remove(commentObject.Id);

        if (this.commentsRepository.PluginFind(commentObject.Id) is not RhinoComment pluginComment)
            return true;

        // Resolved state is reapplied because the re-added object is a new instance that does not
        // carry the icon flag.
        commentObject.IsResolved = pluginComment.RootComment?.Status == DomainCommentStatus.Resolved.ToString();

        this.SyncCommentTargetToBackend(commentObject, pluginComment);
        return true;
    }

    private bool SyncCommentTargetToBackend(CommentRhinoObject commentObject, RhinoComment pluginComment)
    {
        if (pluginComment.RootComment == null)
            return false;

        var streamingState = PluginFacade.StreamingState;
        if (streamingState.Project == null || streamingState.GeometryAsset.Id == Guid.Empty)
            return false;

        var rhinoDoc = commentObject.Document;
        var units = rhinoDoc.GetDocUnits();
        var domainPoint = commentObject.PointGeometry.Location.ToScaledDomainPoint(units);

        // Check if correct values are set.
        if (pluginComment.RootComment!.TargetPoint.HasValue &&
            pluginComment.RootComment.TargetPoint.Value.IsEqualTo(domainPoint))
            return false;

        // Snapshot taken before the camera and target change so the scheduler gets the previous
        // state to compare or roll back.
        var previousComment = pluginComment.Clone();

        // Try to capture the current camera information
        var activeView = rhinoDoc.Views.ActiveView;
        if (activeView != null)
        {
            // Use the camera from the viewport that corresponds to the active view
            activeView.ActiveViewport.CaptureCommentCameraInformation(domainPoint, pluginComment.RootComment, units, this.logger);
        }
        else
        {
            this.logger.LogWarning("No active view found in Rhino document.");
        }

        // Update backend with new comment data including camera information
        pluginComment.RootComment.TargetPoint = domainPoint;

        this.operationsScheduler.ModifyCommentOnBackend(pluginComment, previousComment, streamingState.Project, streamingState.GeometryAsset.Id);
        return true;
    }
}
