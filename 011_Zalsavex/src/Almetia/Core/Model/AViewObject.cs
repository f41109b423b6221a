/*
 * Holds the camera, clipping, visibility and display settings of a view, together with five
 * references to other objects. ViewObjectExtensions does the reference work for any IViewObject:
 * AddEdges sets bare id references from stored edges, Unflatten and Flatten pass each reference
 * through ComplexObjectUnflatten or ComplexObjectFlatten, and Edges and IsUnflat report the
 * current references. AViewObject's virtual members only delegate to these helpers, so a subclass
 * extends them by calling base and then handling its own references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Almetia.Core.Model.Assets;


namespace Almetia.Core.Model
{
    /// <summary>
    /// Concrete view types supply Copy; the rest of the reference handling is inherited and can be
    /// overridden.
    /// </summary>
    public abstract class AViewObject : AAlmetiaObjectBase, IViewObject
    {
        public abstract IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null);

		/// <summary>
		/// AddEdges matches edges whose OutObjectId equals this id, so it must be set before edges
		/// are applied.
		/// </summary>
		public Guid ObjectId { get; set; }

		public IAlmetiaObject ViewReference { get; set; }

		public Camera Camera { get; set; }

		public IAlmetiaObject CameraTarget { get; set; }

		public bool? IsConstrained { get; set; }

		public IAlmetiaObject ViewerReference { get; set; }

		public List<double[]> ClippingPlanes { get; set; }

		public List<Almetia.Core.Model.Geometry2.Plane> ClippingPlanesWithTransforms { get; set; }

		public VisibilityOption? ClippingPlanesVisibility { get; set; }

		public VisibilityOption? ClippedObjectsVisibility { get; set; }

		public VisibilityOption? ShadowsVisibility { get; set; }

		public VisibilityOption? EdgesVisibility { get; set; }

        public IEnumerable<TypeVisibility> TypeVisibility { get; set; }

		public IEnumerable<ObjectChainVisibility> ObjectVisibility { get; set; }

		public JsonDocument CustomSceneVisibility { get; set; }

		public IAlmetiaObject VisibilityReference { get; set; }

		public DisplayMode? SceneDisplayMode { get; set; }

		public DisplayModifierOption? AmbientOcclusionDisplayModifier { get; set; }

		public IEnumerable<TypeDisplayMode> TypeDisplayMode { get; set; }

		public IEnumerable<ObjectChainDisplayMode> ObjectDisplayMode { get; set; }

		public JsonDocument CustomSceneDisplay { get; set; }

		public IAlmetiaObject DisplayReference { get; set; }
        
		/// <summary>
		/// IsFlat is derived from IsUnflat, so an override of IsUnflat, as in AlmetiaComment,
		/// changes both.
		/// </summary>
		public virtual bool IsFlat => !IsUnflat;

		public virtual bool IsUnflat => ViewObjectExtensions.IsUnflat(this);

        /// <summary>
        /// Each read builds a new list, so a subclass can add its own references to the result
        /// without touching stored state.
        /// </summary>
        public virtual ICollection<IAlmetiaObject> Edges => ViewObjectExtensions.Edges(this);

        public virtual void AddEdges(IEnumerable<Edge> edges)
        {
            ViewObjectExtensions.AddEdges(this, edges);
        }

        public virtual IComplexObject Unflatten(IDictionary<IReferable, IReferable> references)
        {
            return ViewObjectExtensions.Unflatten(this, references);
        }

        public virtual IComplexObject Flatten(ICollection<IReferable> referables)
        {
            return ViewObjectExtensions.Flatten(this, referables);
        }
    }

    /// <summary>
    /// Shared reference logic for every IViewObject. Keeping it in extensions lets AViewObject and
    /// AAssetContainerViewObject use the same code even though their base classes differ.
    /// </summary>
    public static class ViewObjectExtensions
    {
        /// <summary>
        /// Any one referable reference, the view reference included, makes the object unflat, as
        /// Edges, Flatten and Unflatten cover the same five references.
        /// </summary>
        public static bool IsUnflat(this IViewObject viewObject)
        {
            // Each && pair binds tighter than ||, so every line is one complete test, and the
            // first referable reference ends the check.
            return viewObject.ViewReference is IReferable viewReferable && viewReferable.IsReferable()
                   || viewObject.CameraTarget is IReferable cameraTargetReferable && cameraTargetReferable.IsReferable()
                   || viewObject.ViewerReference is IReferable viewerReferable && viewerReferable.IsReferable()
                   || viewObject.VisibilityReference is IReferable visibilityReferable && visibilityReferable.IsReferable()
                   || viewObject.DisplayReference is IReferable displayReferable && displayReferable.IsReferable();
        }

        /// <summary>
        /// Only references that are IKnownAlmetiaObject become edges. Null or other reference
        /// kinds are skipped, so the list holds zero to five entries.
        /// </summary>
        public static ICollection<IAlmetiaObject> Edges(this IViewObject viewObject)
        {
            // A new list is built on every call. AlmetiaComment adds its Target to this result.
            var edges = new List<IAlmetiaObject>();
            if (viewObject.ViewReference is IKnownAlmetiaObject viewReference)
            {
                edges.Add(viewReference);
            }
            if (viewObject.CameraTarget is IKnownAlmetiaObject cameraTarget)
            {
                edges.Add(cameraTarget);
            }
            if (viewObject.ViewerReference is IKnownAlmetiaObject viewerReference)
            {
                edges.Add(viewerReference);
            }
            if (viewObject.VisibilityReference is IKnownAlmetiaObject visibilityReference)
            {
                edges.Add(visibilityReference);
            }
            if (viewObject.DisplayReference is IKnownAlmetiaObject displayReference)
            {
                edges.Add(displayReference);
            }
            return edges;
        }

        public static void AddEdges(this IViewObject viewObject, IEnumerable<Edge> edges)
		{
            // SingleOrDefault throws InvalidOperationException if two ViewReference edges leave
            // this object. When none matches, the property keeps its current value instead of
            // being cleared.
            var viewReference = edges.SingleOrDefault(x => x.EdgeType == EdgeType.ViewReference && x.OutObjectId == viewObject.ObjectId);
            if(viewReference != null)
			{
                // The resolved edge becomes a bare AlmetiaReference holding only the target id.
                // Unflatten later replaces it with the real object.
                viewObject.ViewReference = new AlmetiaReference() { ObjectId = viewReference.InObjectId };
			}

            // The CameraTargets edge type fills the single CameraTarget property, so at most one
            // such edge per object is allowed.
            var cameraTarget = edges.SingleOrDefault(x => x.EdgeType == EdgeType.CameraTargets && x.OutObjectId == viewObject.ObjectId);
            if (cameraTarget != null)
			{
                viewObject.CameraTarget = new AlmetiaReference() { ObjectId = cameraTarget.InObjectId };
			}

            var viewerReference = edges.SingleOrDefault(x => x.EdgeType == EdgeType.ViewerReference && x.OutObjectId == viewObject.ObjectId);
            if (viewerReference != null)
			{
                viewObject.ViewerReference = new AlmetiaReference() { ObjectId = viewerReference.InObjectId };
			}

			var visibilityReference = edges.SingleOrDefault(x => x.EdgeType == EdgeType.VisibilityReference && x.OutObjectId == viewObject.ObjectId);
			if (visibilityReference != null)
			{
				viewObject.VisibilityReference = new AlmetiaReference() { ObjectId = visibilityReference.InObjectId };
			}

			var displayReference = edges.SingleOrDefault(x => x.EdgeType == EdgeType.DisplayReference && x.OutObjectId == viewObject.ObjectId);
			if (displayReference != null)
			{
				viewObject.DisplayReference = new AlmetiaReference() { ObjectId = displayReference.InObjectId };
			}
		}

		/// <summary>
		/// Properties cannot be passed by ref, so each reference is copied to a local, handed to
		/// ComplexObjectUnflatten, and written back. Whatever the call leaves, including null,
		/// replaces the property. The same instance is returned so calls can be chained.
		/// </summary>
		public static IComplexObject Unflatten(this IViewObject viewObject, IDictionary<IReferable, IReferable> references)
		{
			var viewReference = viewObject.ViewReference;
			viewObject.ComplexObjectUnflatten(ref viewReference, references);
			viewObject.ViewReference = viewReference;

			var cameraTarget = viewObject.CameraTarget;
			viewObject.ComplexObjectUnflatten(ref cameraTarget, references);
			viewObject.CameraTarget = cameraTarget;

			var viewerReference = viewObject.ViewerReference;
			viewObject.ComplexObjectUnflatten(ref viewerReference, references);
			viewObject.ViewerReference = viewerReference;

			var visibilityReference = viewObject.VisibilityReference;
			viewObject.ComplexObjectUnflatten(ref visibilityReference, references);
			viewObject.VisibilityReference = visibilityReference;

			var displayReference = viewObject.DisplayReference;
			viewObject.ComplexObjectUnflatten(ref displayReference, references);
			viewObject.DisplayReference = displayReference;

			return viewObject;
		}

        /// <summary>
        /// Mirrors Unflatten with the same five references in the same order and the same copy,
        /// call and write-back pattern, using the referables collection instead of the lookup.
        /// </summary>
        public static IComplexObject Flatten(this IViewObject viewObject, ICollection<IReferable> referables)
		{
			var viewReference = viewObject.ViewReference;
			viewObject.ComplexObjectFlatten(ref viewReference, referables);
			viewObject.ViewReference = viewReference;

			var cameraTarget = viewObject.CameraTarget;
			viewObject.ComplexObjectFlatten(ref cameraTarget, referables);
			viewObject.CameraTarget = cameraTarget;

			var viewerReference = viewObject.ViewerReference;
			viewObject.ComplexObjectFlatten(ref viewerReference, referables);
			viewObject.ViewerReference = viewerReference;

			var visibilityReference = viewObject.VisibilityReference;
			viewObject.ComplexObjectFlatten(ref visibilityReference, referables);
			viewObject.VisibilityReference = visibilityReference;

			var displayReference = viewObject.DisplayReference;
			viewObject.ComplexObjectFlatten(ref displayReference, referables);
			viewObject.DisplayReference = displayReference;

			return viewObject;
		}
	}
}
