/*
 * Base for comment operations that change both a comments repository and a Rhino document. Execute
 * runs the subclass's ExecuteDocumentChange on the Rhino UI thread and blocks the calling thread
 * until it finishes, fails, or 30 seconds pass, with CommentManager event handling switched off
 * meanwhile. The create and modify helpers find the document by the comment's DocumentId, scale
 * its TargetPoint into document units, and build or update a CommentRhinoObject whose resolved
 * flag follows the comment's Status. Both then apply the hide/show rule for resolved comments and
 * redraw the views.
 */
using Rhino;
using Rhino.Geometry;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Rhino.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
/// Base class for comment operations that modify repository and Rhino document state.
/// </summary>
public abstract class RhinoDocumentOperationBase : CommentOperationBase
{
    /// <summary>Comments repository storing comment objects.</summary>
    protected readonly ICommentsRepository repository;

    /// <summary>Root comment to operate on.</summary>
    protected readonly RhinoComment rootComment;

    /// <summary>
    /// Executes the Rhino document-specific change.
    /// </summary>
    protected abstract void ExecuteDocumentChange();

    /// <summary>
    /// Initializes a new instance of the <see cref="RhinoDocumentOperationBase"/> class.
    /// </summary>
    protected RhinoDocumentOperationBase(
        ICommentsRepository repository,
        RhinoComment rootComment,
        ICommentOperation? revertOperation = null)
        : base(revertOperation)
    {
        this.repository = repository;
        this.rootComment = rootComment;
    }

    /// <inheritdoc />
    public override Task Execute(CancellationToken cancellationToken)
    {
        // The returned task is already complete, because RunOnMainThread does all the work
        // synchronously before returning.
        return RunOnMainThread(ExecuteDocumentChange);
    }

    /// <summary>
    /// Creates a Rhino point object for a comment and assigns it to the model.
    /// </summary>
    protected void CreateRhinoCommentObject(ICommentsVisibilitySource visibilitySource)
    {
        var rhinoDoc = RhinoDoc.FromRuntimeSerialNumber(rootComment.DocumentId) ?? throw new InvalidOperationException("Wrong RhinoDoc ID.");
        var rhinoDocUnits = rhinoDoc.GetDocUnits();

        if (rootComment.RootComment.TargetPoint is null)
        {
            throw new InvalidOperationException("Comment has no target point.");
        }

        // The stored point is multiplied by the document scale; with a scale of 1000, (1, 2, 0)
        // becomes (1000, 2000, 0).
        var converted = rootComment.RootComment.TargetPoint.Value.Multiply(rhinoDocUnits.ToDocumentScale);
        var targetPoint = new Point3d(converted.X, converted.Y, converted.Z);

        var isResolved = rootComment.RootComment.Status == DomainCommentStatus.Resolved.ToString();
        var rhinoObj = new CommentRhinoObject(new global::Rhino.Geometry.Point(targetPoint), isResolved);
        rhinoDoc.Objects.AddRhinoObject(rhinoObj);
        // RhinoId must be assigned before SetCommentObjectVisibility, which reads RhinoId to hide
        // or show the new object.
        rootComment.RhinoId = rhinoObj.Id;

        SetCommentObjectVisibility(rhinoDoc, visibilitySource);

        rhinoDoc.Views.Redraw();
    }

    /// <summary>
    /// Updates an existing Rhino comment point object from current comment state.
    /// </summary>
    protected void ModifyRhinoCommentObject(ICommentsVisibilitySource visibilitySource)
    {
        var rhinoDoc = RhinoDoc.FromRuntimeSerialNumber(rootComment.DocumentId) ?? throw new InvalidOperationException("Wrong RhinoDoc ID.");

        // If the id no longer resolves to a CommentRhinoObject, this method leaves the document
        // untouched and throws nothing.
        if (rhinoDoc.Objects.FindId(rootComment.RhinoId!.Value) is CommentRhinoObject rhinoObj)
        {
            var rhinoDocUnits = rhinoDoc.GetDocUnits();

            if (rootComment.RootComment.TargetPoint is null)
            {
                throw new InvalidOperationException("Comment has no target point.");
            }

            var converted = rootComment.RootComment.TargetPoint.Value.Multiply(rhinoDocUnits.ToDocumentScale);
            var targetPoint = new Point3d(converted.X, converted.Y, converted.Z);

            var isResolved = rootComment.RootComment.Status == DomainCommentStatus.Resolved.ToString();

            var stateChanged = rhinoObj.IsResolved != isResolved;
            rhinoObj.IsResolved = isResolved;

            // Each coordinate may differ by up to 1e-10 and still count as unmoved, so rounding
            // from unit scaling alone does not trigger a commit and redraw.
            var locationChanged = !rhinoObj.PointGeometry.Location.EpsilonEquals(targetPoint, epsilon: 1e-10);
            if (locationChanged)
            {
                rhinoObj.PointGeometry.Location = targetPoint;
            }

            // Visibility is re-applied here because a change of resolved state can change whether
            // the object should be hidden.
            if (stateChanged || locationChanged)
            {
                SetCommentObjectVisibility(rhinoDoc, visibilitySource);
                rhinoObj.CommitChanges();
                rhinoDoc.Views.Redraw();
            }
        }
    }

    private static Task RunOnMainThread(Action action)
    {
        try
        {
            // Re-enabled in the finally block, so a timeout or a rethrown action exception still
            // restores event handling.
            CommentManager.DisableHandlingEvents();

            var timeout = TimeSpan.FromSeconds(30);
            var signal = new ManualResetEvent(false);

            Exception? exception = null;
            // The lambda catches every exception and always sets the signal, so the waiting thread
            // wakes and can rethrow the failure on its own side.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    action?.Invoke();
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                finally
                {
                    signal.Set();
                }
            }));

            // A timeout throws here but does not cancel the queued action, which can still run on
            // the UI thread afterwards.
            if (!signal.WaitOne(timeout))
            {
                throw new CommentOperationException($"The operation is not completed within {timeout.Seconds} seconds.");
            }

            if (exception is not null)
            {
                throw new CommentOperationException("Unhandled exception during operation execution.", exception);
            }
        }
        finally
        {
            CommentManager.EnableHandlingEvents();
        }

        return Task.CompletedTask;
    }

    private void SetCommentObjectVisibility(RhinoDoc doc, ICommentsVisibilitySource visibilitySource)
    {
        // Status is compared as the enum name string; only resolved comments with
        // ShowResolvedComments off are hidden, and every other comment is shown.
        if (rootComment.RootComment.Status == DomainCommentStatus.Resolved.ToString() &&
            !visibilitySource.ShowResolvedComments)
        {
            doc.Objects.Hide(rootComment.RhinoId!.Value, true);
        }
        else
        {
            doc.Objects.Show(rootComment.RhinoId!.Value, true);
        }
    }
}
