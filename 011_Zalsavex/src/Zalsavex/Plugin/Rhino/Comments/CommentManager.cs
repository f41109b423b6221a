using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Extensions;
using Zalsavex.Plugin.Rhino.Streaming;
using Zalsavex.Plugin.Rhino.Utilities;
using ModelComponent = Rhino.DocObjects.ModelComponent;
using RhinoDoc = Rhino.RhinoDoc;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
/// Watches Rhino document changes and synchronize comment objects.
/// </summary>
class CommentManager
{
    static bool isIgnoreRhinoEvents;
    readonly ILogger<CommentManager> logger;
    readonly RhinoCommentsRepository commentsRepository;
    /// <summary>
    /// Ids of comment objects Rhino is about to replace through a transform or replace; their
    /// delete events must not reach the backend.
    /// </summary>
    readonly HashSet<Guid> rhinoCommentsInTransform = new HashSet<Guid>();
    readonly RhinoCommentOperationsScheduler operationsScheduler;
    readonly ICommentsVisibilitySource visibilitySource;
    readonly CommentIconMouseCallback mouseCallback;

    public bool ShowComments => visibilitySource.ShowCommentsOnViews;

    public CommentManager(
        RhinoCommentsRepository commentsRepository,
        RhinoCommentOperationsScheduler operationsScheduler,
        ICommentsVisibilitySource visibilitySource,
        CommentIconMouseCallback mouseCallback,
        ILogger<CommentManager> logger
    )
    {
        this.commentsRepository = commentsRepository;
        this.operationsScheduler = operationsScheduler;
        this.visibilitySource = visibilitySource;
        this.mouseCallback = mouseCallback;
        this.logger = logger;
        mouseCallback.Enabled = true;
        SubscribeRhinoEvents();
        visibilitySource.VisibilityChanged += OnVisibilityChanged;
        visibilitySource.ShowResolvedCommentsChanged += OnShowResolvedCommentsChanged;
    }

    internal void SubscribeEvents()
    {
        SubscribeRhinoEvents();
    }

    internal void UnsubscribeEvents()
    {
        UnsubscribeRhinoEvents();
    }

    public void DeleteCommentObjectsFromDocument(RhinoDoc rhinoDoc)
    {
        if (rhinoDoc is null)
        {
            return;
        }
        IEnumerable<global::Rhino.DocObjects.RhinoObject> commentRhinoObjects = rhinoDoc.Objects.Where(o => o.IsCommentObject()).ToList();
        if (commentRhinoObjects.Any())
        {
            logger.LogDebug("Deleting {Count} comment objects from document.", commentRhinoObjects.Count());
            foreach (var commentObject in commentRhinoObjects)
            {
                try
                {
                    // Set per object because the finally block clears the flag after each purge,
                    // so the flag has to be raised again on the next iteration.
                    DisableHandlingEvents();
                    Guid id = commentObject.Id;
                    // Purge raises delete events that carry no purge flag, so the id is recorded
                    // for IsPurging while Purge runs.
                    objectsInPurge.Add(id);
                    rhinoDoc.Objects.Purge(commentObject);
                    objectsInPurge.Remove(id);
                }
                finally
                {
                    // Always guarantee we re-enable handling events.
                    EnableHandlingEvents();
                }
            }
            // Only redraw when something was actually removed.
            rhinoDoc.Views.Redraw();
        }
    }

    /// <summary>
    /// Disables the handling of Rhino document events that will update the comments.
    /// </summary>
    public static void DisableHandlingEvents()
    {
        isIgnoreRhinoEvents = true;
    }

    /// <summary>
    /// Enables the handling of Rhino document events that will update the comments.
    /// </summary>
    public static void EnableHandlingEvents()
    {
        isIgnoreRhinoEvents = false;
    }

    public void Reset()
    {
        commentsRepository.Clear();
        rhinoCommentsInTransform.Clear();
        // Clears the static flag too, so a reset never leaves event handling switched off.
        isIgnoreRhinoEvents = false;
    }

    public void CancelPendingDragForPan()
    {
        mouseCallback.CancelPendingDragForPan();
    }

    /// <summary>
    /// Update all of the comments that have targets to have the position of the attached Rhino object.
    /// </summary>
    public void UpdateTargetsFromDocument(RhinoDoc rhinoDoc)
    {
        if (rhinoDoc is null)
        {
            return;
        }
        foreach (RhinoComment rhinoComment in commentsRepository.RhinoComments)
        {
            if (rhinoComment.RhinoId.HasValue && rhinoComment.RootComment?.TargetPoint is not null)
            {
                // A document id of 0 matches any open document, so older comments sync with
                // whichever model is active.
                if (rhinoComment.DocumentId == 0 || rhinoComment.DocumentId == rhinoDoc.RuntimeSerialNumber)
                {
                    CommentRhinoObject commentObject = rhinoDoc.Objects.FindId(rhinoComment.RhinoId.Value) as CommentRhinoObject;
                    if (commentObject is not null)
                    {
                        SyncCommentTargetToBackend(commentObject, rhinoComment);
                    }
                }
            }
        }
    }

    public bool IsInTransform(Guid rhinoObjectId)
    {
        return rhinoCommentsInTransform.Contains(rhinoObjectId);
    }

    /// <summary>
    /// Static so that IsPurging can be checked from outside without an instance; it is shared by
    /// all managers.
    /// </summary>
    static readonly HashSet<Guid> objectsInPurge = new();
    /// <summary>
    /// Rhino 8 DeletedRhinoObjectEvent does not have isPurging flag so use this flag instead.
    /// </summary>
    public static bool IsPurging(Guid rhinoObjectId)
    {
        return objectsInPurge.Contains(rhinoObjectId);
    }

    public void Dispose()
    {
        mouseCallback.Enabled = false;
        UnsubscribeRhinoEvents();
        visibilitySource.VisibilityChanged -= OnVisibilityChanged;
        visibilitySource.ShowResolvedCommentsChanged -= OnShowResolvedCommentsChanged;
    }

    void OnVisibilityChanged(object sender, bool visibility)
    {
        if (visibility)
        {
            // Showing pins rebuilds them from the repository through the monitor, since the hide
            // path deleted the Rhino objects.
            PluginFacade.StreamingState.BackendCommentMonitor.RefreshComments(commentsRepository.Comments.ToList());
            return;
        }
        else
        {
            if (RhinoCommandsStateTracker.InAddCommentCommand)
            {
                // Cancels a running add-comment command so it does not keep placing pins while
                // comments are hidden.
                global::Rhino.RhinoApp.SendKeystrokes("!", false);
            }
            global::Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                DeleteCommentObjectsFromDocument(global::Rhino.RhinoDoc.ActiveDoc);
                // Ids are cleared after the objects are purged so that later lookups do not find
                // stale objects.
                commentsRepository.RhinoComments.ForEach(c => c.RhinoId = null);
            });
        }
    }

    void OnShowResolvedCommentsChanged(object sender, bool showResolved)
    {
        global::Rhino.RhinoApp.InvokeOnUiThread(() =>
        {
            var doc = global::Rhino.RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                return;
            }
            foreach (RhinoComment rhinoComment in commentsRepository.RhinoComments)
            {
                if (rhinoComment.RhinoId.HasValue && rhinoComment.RootComment is not null)
                {
                    var rhinoObject = doc.Objects.FindId(rhinoComment.RhinoId.Value);
                    // Only resolved comments are toggled; open comments stay visible in both
                    // modes.
                    if (rhinoObject is not null && rhinoComment.RootComment.Status == DomainCommentStatus.Resolved.ToString())
                    {
                        if (showResolved)
                        {
                            doc.Objects.Show(rhinoComment.RhinoId.Value, true);
                        }
                        else
                        {
                            doc.Objects.Hide(rhinoComment.RhinoId.Value, true);
                        }
                    }
                }
            }
            doc.Views.Redraw();
        });
    }

    void SubscribeRhinoEvents()
    {
        RhinoDoc.AddRhinoObject += OnAddRhinoObject;
        RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
        RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
        RhinoDoc.PurgeRhinoObject += OnPurgeRhinoObject;
        RhinoDoc.ReplaceRhinoObject += OnReplaceRhinoObject;
        RhinoDoc.UndeleteRhinoObject += OnUndeleteRhinoObject;
    }

    void UnsubscribeRhinoEvents()
    {
        RhinoDoc.AddRhinoObject -= OnAddRhinoObject;
        RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
        RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject;
        RhinoDoc.PurgeRhinoObject -= OnPurgeRhinoObject;
        RhinoDoc.ReplaceRhinoObject -= OnReplaceRhinoObject;
        RhinoDoc.UndeleteRhinoObject -= OnUndeleteRhinoObject;
    }

    bool ShouldIgnoreEvent(global::Rhino.DocObjects.RhinoObjectEventArgs e, out CommentRhinoObject commentObject)
    {
        // Events are also ignored while pins are hidden, so purging them during hiding never
        // deletes comments on the backend.
        if (isIgnoreRhinoEvents || !ShowComments || e.TheObject is not CommentRhinoObject commentObjectArg)
        {
            commentObject = null;
            return true;
        }
        else
        {
            commentObject = commentObjectArg;
            return false;
        }
    }

    void OnAddRhinoObject(object sender, global::Rhino.DocObjects.RhinoObjectEventArgs e)
    {
        if (ShouldIgnoreEvent(e, out CommentRhinoObject commentObject))
        {
            return;
        }
        HandleTransform(commentObject);
    }

    void OnBeforeTransformObjects(object sender, global::Rhino.DocObjects.RhinoTransformObjectsEventArgs e)
    {
        // Runs before the move, so the later add/delete pair can be told apart from a real user
        // delete.
        foreach (Guid id in e.Objects
            .Where(o => o is CommentRhinoObject)
            .Select(o => o.Id))
        {
            rhinoCommentsInTransform.Add(id);
        }
    }

    void OnDeleteRhinoObject(object sender, global::Rhino.DocObjects.RhinoObjectEventArgs e)
    {
        if (ShouldIgnoreEvent(e, out CommentRhinoObject commentObject))
        {
            return;
        }
        // The delete belongs to a transform: the replacement object arrives through the add event
        // instead.
        if (rhinoCommentsInTransform.Contains(commentObject.Id))
        {
            return;
        }
        var comment = commentsRepository.PluginFind(commentObject.Id) as RhinoComment;
        // An empty id means the comment was never bound to an object in Rhino, so there is nothing
        // to delete on the backend.
        if (comment?.RhinoId is null || comment.RhinoId == Guid.Empty)
        {
            return;
        }
        RhinoStreamingState state = PluginFacade.StreamingState;
        this.operationsScheduler.DeleteCommentOnBackend(comment, state.Project, state.GeometryAsset.Id);
    }

    void OnPurgeRhinoObject(object sender, global::Rhino.DocObjects.RhinoObjectEventArgs e)
    {
        if (ShouldIgnoreEvent(e, out CommentRhinoObject commentObject))
        {
            return;
        }
        // A purge ends the object's life for good, so it is removed from the transform set to keep
        // that set from growing.
        rhinoCommentsInTransform.Remove(commentObject.Id);
    }

    void OnReplaceRhinoObject(object sender, global::Rhino.DocObjects.RhinoReplaceObjectEventArgs e)
    {
        // Replacing an object with a comment object is the same as transforming because the end result is an update to the comment object.
        if (e.OldRhinoObject is not CommentRhinoObject)
        {
            return;
        }
        // Tracked by the new object id so the matching delete and add events are treated as a
        // move.
        rhinoCommentsInTransform.Add(e.ObjectId);
    }

    void OnUndeleteRhinoObject(object sender, global::Rhino.DocObjects.RhinoObjectEventArgs e)
    {
        if (ShouldIgnoreEvent(e, out CommentRhinoObject commentObject))
        {
            return;
        }
        if (HandleTransform(commentObject))
        {
            return;
        }
        // If the comment is restored then resubmit it to the backend. 
        // If a user omits a comment on the web app then undoes the delete then a new comment will be submitted to the backend.
        // This means a previously paused comment monitor will now get a new comment.
        RhinoComment pluginComment = commentsRepository.DeletedComments.FirstOrDefault(d => d is RhinoComment r && r.RhinoId == commentObject.Id) as RhinoComment;
        if (pluginComment is null)
        {
            return;
        }
        // Removed before the create is scheduled so that a second undelete cannot submit the same
        // comment twice.
        commentsRepository.DeletedComments.Remove(pluginComment);
        RhinoStreamingState state = PluginFacade.StreamingState;
        Guid assetId = state.GeometryAsset.Id;
        operationsScheduler.CreateCommentOnBackend(pluginComment, state.Project, assetId);
        foreach (DomainComment reply in pluginComment.Replies)
        {
            // Replies are resent after the root so they attach to the newly created comment.
            operationsScheduler.CreateReplyOnBackend(pluginComment, reply, state.Project, assetId);
        }
    }

    /// <summary>
    /// Checks whether an object has been transformed and then handles the update to the comment.
    /// </summary>
    bool HandleTransform(CommentRhinoObject commentObject)
    {
        // When Rhino transforms an object it will create a new object with the transformed values, then delete the original object.
        // We must not update the backend when the original object is deleted, because it will resolve the comment on the backend (and perhaps start a new version).
        if (!rhinoCommentsInTransform.Contains(commentObject.Id))
        {
            // Not in a transform, so the caller treats this as a real add or undelete.
            return false;
        }
        rhinoCommentsInTransform.Remove(commentObject.Id);
        var comment = commentsRepository.PluginFind(commentObject.Id) as RhinoComment;
        if (comment is null)
        {
            // Returns true because the event was still a transform even when no comment is bound
            // to it.
            return true;
        }

        // Copy this value here because comment object might be resolved before we get to sync comment target
        commentObject.IsResolved = comment.RootComment?.Status == DomainCommentStatus.Resolved.ToString();

        SyncCommentTargetToBackend(commentObject, comment);
        return true;
    }

    /// <param name="commentObject"></param>
    /// <param name="pluginComment"></param>
    /// <returns>False if no changes to comment was required</returns>
    /// <remarks>We only allow the target to be moved, so it's the only attribute we need to update. 
    /// If other attributes changed that wouldn't be allowed in the UI anyway, so we just ignore them.</remarks>
    bool SyncCommentTargetToBackend(CommentRhinoObject commentObject, RhinoComment pluginComment)
    {
        if (pluginComment.RootComment is null)
        {
            return false;
        }
        RhinoStreamingState state = PluginFacade.StreamingState;
        // Nothing is sent until a project and an asset exist.
        if (state.Project is null || state.GeometryAsset.Id == Guid.Empty)
        {
            return false;
        }
        global::Rhino.RhinoDoc doc = commentObject.Document;
        UnitSettings docUnitSettings = doc.GetDocUnits();
        // The location is converted using the document units, so equal points compare the same
        // whatever units the model uses.
        DomainPoint3D targetPoint = commentObject.PointGeometry.Location.ToScaledDomainPoint(docUnitSettings);
        // A tolerance of 1e-10 skips updates when the pin only picked up rounding noise, for
        // example after a zero-distance move.
        if (pluginComment.RootComment.TargetPoint is not null
            && pluginComment.RootComment.TargetPoint.Value.IsEqualTo(targetPoint, 1e-10)
        )
        {
            return false;
        }

        // Create a clone of the comment before we update it so we have the before and after for the backend notifier
        RhinoComment startComment = pluginComment.Clone();
        // Get the camera position.
        global::Rhino.Display.RhinoView view = doc.Views.ActiveView;
        if (view is not null)
        {
            // The camera is captured against the new target so the saved view matches the moved
            // pin.
            view.ActiveViewport.CaptureCommentCameraInformation(targetPoint, pluginComment.RootComment, docUnitSettings, logger);
        }
        else
        {
            logger.LogWarning($"No active view found in Rhino document.");
        }

        // Update the target of the comment.
        pluginComment.RootComment.TargetPoint = targetPoint;
        this.operationsScheduler.ModifyCommentOnBackend(pluginComment, startComment, state.Project, state.GeometryAsset.Id);
        return true;
    }
}
