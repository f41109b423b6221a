/*
 * Gives an asset container the view settings of a view object plus a list of view-content
 * references, and merges both into one reference graph. IsUnflat, Edges, AddEdges, Flatten and
 * Unflatten each run the container base first, then handle ViewContentReferences, then pass the
 * five single view references to ViewObjectExtensions. This keeps the three parts in step for
 * every operation.
 */
using Almetia.Core.Model.Assets;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Almetia.Core.Model
{
	public abstract class AAssetContainerViewObject : AAssetContainer, IViewObject, IViewContentReferrer
	{
		public IAlmetiaObject ViewReference { get; set; }
		public List<IAlmetiaObject> ViewContentReferences { get; set; }
		public List<IAlmetiaObject> ViewContentReferencesToRemove { get; set; }
		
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
		
		public override bool IsFlat => !IsUnflat;

		public override bool IsUnflat
		{
			get
			{
				if (base.IsUnflat) return true;
				// The checks short-circuit, so the extension check runs only when neither the base
				// nor any view-content entry is referable.
				if (ViewContentReferences is { } && ViewContentReferences.Any(x => x is IReferable referable && referable.IsReferable())) return true;
				return ViewObjectExtensions.IsUnflat(this);
			}
		}

		public override ICollection<IAlmetiaObject> Edges
		{
			get
			{
				var edges = new List<IAlmetiaObject>();
				edges.AddRange(base.Edges);

				// Every entry is added as it is. The five single references in
				// ViewObjectExtensions.Edges only count when they are IKnownAlmetiaObject, but
				// these entries have no such filter.
				if (ViewContentReferences is {})
				{
					edges.AddRange(ViewContentReferences);
				}

				edges.AddRange(ViewObjectExtensions.Edges(this));
				return edges;
			}
		}

		public override void AddEdges(IEnumerable<Edge> edges)
		{
			base.AddEdges(edges);

			// The list is replaced, not merged, and becomes empty when no edge matches. Only edges
			// leaving this object count. For example, two ViewContentReference edges with
			// OutObjectId equal to ObjectId give two AlmetiaReference entries holding their
			// InObjectIds.
			ViewContentReferences = edges
				.Where(x => x.EdgeType == EdgeType.ViewContentReference && x.OutObjectId == ObjectId)
				.Select(x => new AlmetiaReference { ObjectId = x.InObjectId })
				.ToList<IAlmetiaObject>();

			ViewObjectExtensions.AddEdges(this, edges);
		}

		public override IComplexObject Flatten(ICollection<IReferable> referables)
		{
			base.Flatten(referables);

			if (ViewContentReferences is { } viewContentReferences)
			{
				var references = new List<IAlmetiaObject>();
				// A foreach variable cannot be passed by ref, so each entry is copied to a local
				// first. Every flattened entry is kept, so the list keeps its length.
				foreach (var reference in viewContentReferences)
				{
					var almetiaObject = reference;
					this.ComplexObjectFlatten(ref almetiaObject, referables);
					references.Add(almetiaObject);
				}
				ViewContentReferences = references;
			}

			ViewObjectExtensions.Flatten(this, referables);

			return this;
		}

		public override IComplexObject Unflatten(IDictionary<IReferable, IReferable> references)
		{
			base.Unflatten(references);

			if (ViewContentReferences is { } viewContentReferences)
			{
				var resultReferences = new List<IAlmetiaObject>();
				foreach (var reference in viewContentReferences)
				{
					var almetiaObject = reference;
					this.ComplexObjectUnflatten(ref almetiaObject, references);
					// Entries that come back null are dropped, so the list can shrink. For
					// example, three references with one unresolved leave two.
					if (almetiaObject is { })
					{
						resultReferences.Add(almetiaObject);
					}
				}
				ViewContentReferences = resultReferences;
			}

			ViewObjectExtensions.Unflatten(this, references);

			return this;
		}
	}
}
