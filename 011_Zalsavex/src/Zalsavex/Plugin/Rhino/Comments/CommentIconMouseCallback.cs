using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Comments;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
/// Handles left-click and drag on Comment point objects in any Rhino view.
/// </summary>
/// <remarks>
/// Press-and-release selects the comment only; press-drag-release moves it. The drag
/// threshold (4 px) is checked manually against the mouse-down position.
/// </remarks>
internal class CommentIconMouseCallback : MouseCallback
{
    /// <summary>
    /// Squared pixel distance from the mouse-down point must reach 16 (4 px squared) before
    /// movement counts as a drag; a 3 px wobble stays a click.
    /// </summary>
    private const int DragThresholdPx = 4;

    private readonly RhinoCommentsRepository commentsRepository;
    private readonly ICommentsVisibilitySource visibilitySource;
    private readonly CommentDragDisplayConduit dragConduit;
    private readonly ILogger<CommentIconMouseCallback> logger;

    /// <summary>
    /// Non-null from a mouse-down on a comment pin until ClearDragState; every other handler
    /// ignores input while it is null.
    /// </summary>
    private CommentRhinoObject? dragObject;
    private Point3d dragOriginWorld;
    private System.Drawing.Point dragOriginScreen;
    private bool isDragging;
    private bool isLeftButtonDown;

    /// <summary>Initializes a new instance of the <see cref="CommentIconMouseCallback"/> class.</summary>
    public CommentIconMouseCallback(
        RhinoCommentsRepository commentsRepository,
        ICommentsVisibilitySource visibilitySource,
        CommentDragDisplayConduit dragConduit,
        ILogger<CommentIconMouseCallback> logger)
    {
        this.commentsRepository = commentsRepository;
        this.visibilitySource = visibilitySource;
        this.dragConduit = dragConduit;
        this.logger = logger;
    }

    /// <summary>
    /// Cancels a pending left-click drag without detaching the callback.
    /// </summary>
    /// <remarks>
    /// Used when a pan gesture begins while a left-click is still pending: we must
    /// release the mouse-down state so the upcoming MouseUp is treated as "no-drag click"
    /// and doesn't try to move the comment. The callback stays attached so subsequent
    /// left-clicks still work.
    /// </remarks>
    public void CancelPendingDragForPan()
    {
        // Once the drag has started the move is left to OnMouseUp or Escape; only a press still
        // under the threshold is dropped here.
        if (dragObject is null || isDragging)
        {
            return;
        }

        logger.LogTrace(
            "CancelPendingDragForPan: cancelling pending drag for {RhinoId}.",
            dragObject.Id);

        // Treated as "no-op click" cancellation — the comment doesn't move, the user just
        // pressed the left button and then panned. Clearing state arms the next click.
        ClearDragState(null);
    }

    // ----- MouseCallback overrides ---------------------------------------------------

    /// <inheritdoc />
    protected override void OnMouseDown(MouseCallbackEventArgs e)
    {
        if (!visibilitySource.ShowCommentsOnViews ||
            e.MouseButton != MouseButton.Left)
        {
            return;
        }

        var view = e.View;
        if (view is null)
        {
            logger.LogWarning("CommentIconMouseCallback: view is null.");
            return;
        }

        var rhinoDoc = view.Document;
        if (rhinoDoc is null)
        {
            logger.LogWarning("CommentIconMouseCallback: rhinoDoc is null.");
            return;
        }

        // Cheap early exit so the window-region hit test runs only when there are comments to
        // find.
        if (!commentsRepository.Any())
        {
            return;
        }

        var clickPoint = e.ViewportPoint;

        var picked = FindCommentIconAt(view.ActiveViewport, clickPoint, rhinoDoc);
        if (picked is null)
        {
            return;
        }

        var rootComment = commentsRepository.PluginFind(picked.Id);
        // Points without a root comment in the repository are not dragged, so the click passes
        // through to Rhino.
        if (rootComment?.RootComment is null)
        {
            return;
        }

        // Cancelling stops Rhino's own selection and window handling from also acting on this
        // press.
        e.Cancel = true;

        dragObject = picked;
        // The drag delta is measured from the pin's location, not the world point under the
        // cursor, so the pin keeps its position relative to the grab.
        dragOriginWorld = picked.PointGeometry.Location;
        dragOriginScreen = clickPoint;
        isDragging = false;
        isLeftButtonDown = true;

        logger.LogTrace(
            "OnMouseDown: drag pending for {RhinoId}, originScreen={OriginScreen}, originWorld={OriginWorld}.",
            picked.Id,
            dragOriginScreen,
            dragOriginWorld);

        try
        {
            // Selection is replaced, so only the pressed comment stays selected after the click.
            rhinoDoc.Objects.UnselectAll();
            rhinoDoc.Objects.Select(picked.Id);
            rhinoDoc.Views.Redraw();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to select comment icon object {RhinoId}.", picked.Id);
        }
    }

    /// <inheritdoc />
    protected override void OnMouseMove(MouseCallbackEventArgs e)
    {
        if (dragObject is null)
        {
            return;
        }

        // OnMouseMove fires on every cursor motion regardless of button state, so the
        // movement only counts as a drag while the left button is held.
        if (!isLeftButtonDown)
        {
            return;
        }

        // Suppress hover feedback and other mouse-move handling while our drag is in flight.
        e.Cancel = true;

        var cursor = e.ViewportPoint;
        var dx = cursor.X - dragOriginScreen.X;
        var dy = cursor.Y - dragOriginScreen.Y;
        // Integer math stays exact here because viewport pixel offsets are far below the
        // square-root range of int.
        var distSq = (dx * dx) + (dy * dy);

        // Once isDragging is set the threshold no longer applies, so moving back near the origin
        // keeps the drag alive.
        if ((!isDragging && distSq < (DragThresholdPx * DragThresholdPx)) || e.View is null)
        {
            return;
        }

        if (!isDragging)
        {
            logger.LogTrace(
                "OnMouseMove: drag started, cursor={Cursor}, originScreen={Origin}, distSq={DistSq}.",
                cursor,
                dragOriginScreen,
                distSq);

            isDragging = true;

            // Set the drag-display conduit's parameters and enable it.
            dragConduit.Origin = dragOriginWorld;
            // The conduit draws the preview; the document object stays put until mouse-up commits
            // a single transform.
            dragConduit.Enabled = true;

            // Subscribe to Escape so pressing Escape during a drag cancels it.
            RhinoApp.EscapeKeyPressed += OnEscapeKeyPressed;
        }

        dragConduit.CursorScreen = cursor;

        e.View.Redraw();
    }

    /// <inheritdoc />
    protected override void OnMouseUp(MouseCallbackEventArgs e)
    {
        if (e.MouseButton == MouseButton.Left)
        {
            // Cleared before the dragObject check so a release with no pending pin still disarms
            // OnMouseMove.
            isLeftButtonDown = false;
        }

        if (dragObject is null || e.MouseButton != MouseButton.Left)
        {
            return;
        }

        e.Cancel = true;

        var view = e.View;
        var rhinoDoc = view?.Document;

        try
        {
            if (!isDragging)
            {
                logger.LogTrace(
                    "OnMouseUp: click (no drag), {RhinoId}.",
                    dragObject.Id);
                return;
            }

            if (rhinoDoc is null)
            {
                logger.LogWarning(
                    "OnMouseUp: rhinoDoc is null, cannot commit drag for {RhinoId}.",
                    dragObject.Id);
                return;
            }

            // The drop point is projected afresh from the release cursor instead of reusing the
            // last preview position.
            if (!TryProject(view!.ActiveViewport, e.ViewportPoint, rhinoDoc, out var worldPoint))
            {
                logger.LogWarning(
                    "OnMouseUp: TryProject failed at {Cursor}, drag not committed for {RhinoId}.",
                    e.ViewportPoint,
                    dragObject.Id);
                return;
            }

            var delta = worldPoint - dragOriginWorld;
            // Tiny deltas are skipped so a drag that ends where it began adds no transform to the
            // undo history.
            if (delta.Length > 2.3283064365386963e-10)
            {
                logger.LogDebug(
                    "OnMouseUp: committing drag for {RhinoId}, delta={Delta}.",
                    dragObject.Id,
                    delta);
                // The final true deletes the original, so the moved object replaces it rather than
                // being copied.
                rhinoDoc.Objects.Transform(dragObject.Id, Transform.Translation(delta), true);
            }
            else
            {
                logger.LogDebug(
                    "OnMouseUp: drag delta below tolerance, not committing for {RhinoId}.",
                    dragObject.Id);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "OnMouseUp: failed to apply drag transform for {RhinoId}.",
                dragObject.Id);
        }
        finally
        {
            // Runs on every exit, including the plain-click return, so no path leaves the Escape
            // handler or conduit active.
            ClearDragState(rhinoDoc);
        }
    }

    // ----- Internal helpers ---------------------------------------------------------

    /// <summary>
    /// Resets all drag-state fields and disables the conduit. Optionally forces a Rhino
    /// view redraw so the conduit's last drawn frame is wiped before the next gesture.
    /// </summary>
    private void ClearDragState(RhinoDoc? rhinoDoc)
    {
        RhinoApp.EscapeKeyPressed -= OnEscapeKeyPressed;
        dragConduit.Enabled = false;
        dragObject = null;
        isDragging = false;
        isLeftButtonDown = false;
        rhinoDoc?.Views.Redraw();
    }

    /// <summary>
    /// Project a screen point onto the document geometry. Falls back to the active CPlane.
    /// </summary>
    private static bool TryProject(RhinoViewport viewport, System.Drawing.Point cursor, RhinoDoc rhinoDoc, out Point3d worldPoint)
    {
        worldPoint = Point3d.Unset;

        var bounds = viewport.Bounds;
        // The cursor is clamped into the viewport so a release outside the view still yields a
        // ray; for bounds 0..800 an X of 950 becomes 799.
        var clientPt = new Point2d(
            Math.Max(bounds.Left, Math.Min(bounds.Right - 1, cursor.X)),
            Math.Max(bounds.Top, Math.Min(bounds.Bottom - 1, cursor.Y)));

        var ray = viewport.ClientToWorld(clientPt);
        if (!ray.IsValid)
        {
            return false;
        }

        if (TryHitGeometry(ray, rhinoDoc, out worldPoint))
        {
            return true;
        }

        var plane = rhinoDoc.Views.ActiveView?.ActiveViewport.GetConstructionPlane();
        if (plane is null)
        {
            return false;
        }

        // A negative t means the plane lies behind the ray start, so that intersection is
        // rejected.
        if (!Intersection.LinePlane(ray, plane.Plane, out var t) || t < 0)
        {
            return false;
        }

        worldPoint = ray.PointAt(t);
        return worldPoint.IsValid;
    }

    /// <summary>
    /// Cast the view ray down into the document's brep/surface/mesh geometry and return
    /// the closest front-facing hit, or false if no relevant geometry is in the way.
    /// </summary>
    private static bool TryHitGeometry(Line ray, RhinoDoc rhinoDoc, out Point3d hitPoint)
    {
        hitPoint = Point3d.Unset;

        // The ray is cast from the end of the view line back along its negated tangent.
        var docRay = new Ray3d(ray.To, -ray.UnitTangent);
        var bestT = double.MaxValue;

        var geomList = new List<GeometryBase>();
        var meshList = new List<Mesh>();
        foreach (var obj in rhinoDoc.Objects)
        {
            // Comment pins are skipped so a dragged pin never lands on itself or on another pin.
            if (!obj.IsHidden && !obj.IsLocked && obj is not CommentRhinoObject)
            {
                CollectGeometry(obj, Transform.Identity, geomList, meshList);
            }
        }

        // One reflection only; ray shooting covers breps and surfaces, meshes are tested
        // separately below.
        var hits = Intersection.RayShoot(geomList, docRay, 1);

        if (hits is not null)
        {
            foreach (var hit in hits)
            {
                var geom = geomList[hit.GeometryIndex];
                var normal = Vector3d.Unset;
                if (geom is Brep brep && hit.BrepFaceIndex >= 0)
                {
                    var face = brep.Faces[hit.BrepFaceIndex];
                    if (face.ClosestPoint(hit.Point, out var u, out var v))
                    {
                        normal = face.NormalAt(u, v);
                    }
                }
                else if (geom is Surface surface)
                {
                    if (surface.ClosestPoint(hit.Point, out var u, out var v))
                    {
                        normal = surface.NormalAt(u, v);
                    }
                }

                // Depth is measured from the ray start so brep and mesh hits compare on one scale.
                var t = docRay.Position.DistanceTo(hit.Point);
                if (TryAcceptHit(t, normal, docRay.Direction, bestT))
                {
                    bestT = t;
                    hitPoint = hit.Point;
                }
            }
        }

        foreach (var mesh in meshList)
        {
            var meshT = Intersection.MeshRay(mesh, docRay);
            if (meshT < 0)
            {
                continue;
            }

            var meshPoint = docRay.PointAt(meshT);
            // The zero max distance means any distance is allowed, so the nearest mesh point is
            // always sought for the normal.
            var closest = mesh.ClosestMeshPoint(meshPoint, 0);
            if (closest is not null && TryAcceptHit(meshT, mesh.NormalAt(closest), docRay.Direction, bestT))
            {
                bestT = meshT;
                hitPoint = meshPoint;
            }
        }

        return hitPoint.IsValid;
    }

    /// <summary>
    /// Collects the brep, surface and mesh geometry of an object, expanding block instances.
    /// </summary>
    private static void CollectGeometry(RhinoObject obj, Transform xform, List<GeometryBase> brepsAndSurfaces, List<Mesh> meshes)
    {
        if (obj is InstanceObject instance)
        {
            var definition = instance.InstanceDefinition;
            if (definition is null)
            {
                return;
            }

            // Parent transform is applied first, so nested blocks compose outward to world space.
            var instanceXform = xform * instance.InstanceXform;
            foreach (var child in definition.GetObjects())
            {
                if (!child.IsHidden && !child.IsLocked)
                {
                    CollectGeometry(child, instanceXform, brepsAndSurfaces, meshes);
                }
            }

            return;
        }

        var geometry = obj.Geometry;
        if (geometry is null)
        {
            return;
        }

        // Shared document geometry is duplicated before being moved, so block definitions are
        // never altered.
        if (!xform.IsIdentity)
        {
            geometry = geometry.Duplicate();
            geometry.Transform(xform);
        }

        if (geometry is Extrusion extrusion)
        {
            // Extrusions are converted because only Brep, Surface and Mesh are collected.
            geometry = extrusion.ToBrep(false);
        }

        if (geometry is Mesh mesh)
        {
            meshes.Add(mesh);
            return;
        }

        if (geometry is Brep || geometry is Surface)
        {
            brepsAndSurfaces.Add(geometry);
        }
    }

    /// <summary>
    /// Returns true when a proposed hit should replace the current best depth.
    /// </summary>
    /// <remarks>
    /// The depth comparison is strict, so on equal depth the earliest accepted hit wins.
    /// Hits with an invalid normal are accepted; otherwise only faces whose normal does not
    /// point along the ray direction are accepted.
    /// </remarks>
    private static bool TryAcceptHit(double t, Vector3d normal, Vector3d rayDirection, double bestT)
    {
        // A dot product of 0 or less means the face points opposite the ray or across it; a
        // missing normal cannot reject a hit.
        return t < bestT && (!normal.IsValid || (normal * rayDirection) <= 0.0);
    }

    /// <summary>
    /// Returns draw-object candidates whose icon bitmap region contains the cursor.
    /// </summary>
    private static CommentRhinoObject? FindCommentIconAt(RhinoViewport viewport, System.Drawing.Point clickPoint, RhinoDoc rhinoDoc)
    {
        // PointRegion distance in the hit-test query is intentionally looser than the icon
        // size; the exact region test below decides.
        var margin = CommentRhinoObject.ScaledIconSize + 5;
        var topLeft = new Point2d(clickPoint.X - margin, clickPoint.Y - margin);
        var bottomRight = new Point2d(clickPoint.X + margin, clickPoint.Y + margin);

        var candidates = rhinoDoc.Objects.FindByWindowRegion(
            viewport,
            topLeft,
            bottomRight,
            true,
            ObjectType.Point);

        // Selected points are also tested, so an already selected pin is found even if the window
        // query misses it.
        var selectedPoints = rhinoDoc.Objects.GetSelectedObjects(
                false,
                false);

        var all = candidates.Concat(selectedPoints);

        var hitRegion = new System.Drawing.Rectangle(
            0,
            0,
            CommentRhinoObject.ScaledIconSize,
            CommentRhinoObject.ScaledIconSize);

        foreach (var obj in all)
        {
            if (obj is not CommentRhinoObject comment)
            {
                continue;
            }

            var worldPt = comment.PointGeometry.Location;
            var clientPoint = viewport.WorldToClient(worldPt);

            hitRegion.X = (int)clientPoint.X;
            // The icon rectangle extends upward from the projected point, so the point sits at the
            // icon's bottom-left corner.
            hitRegion.Y = (int)clientPoint.Y - CommentRhinoObject.ScaledIconSize;

            if (hitRegion.Contains(clickPoint))
            {
                return comment;
            }
        }

        return null;
    }

    /// <summary>
    /// Cancels drag state on the Escape key.
    /// </summary>
    private void OnEscapeKeyPressed(object? sender, EventArgs e)
    {
        // Called from a key event with no view at hand, so the active document is redrawn.
        ClearDragState(RhinoDoc.ActiveDoc);
    }
}
