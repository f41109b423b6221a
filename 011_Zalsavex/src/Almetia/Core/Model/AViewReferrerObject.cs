/*
 * A lighter version of the view reference handling for objects that only point at a view and hold
 * no view settings. The single ViewReference goes through the same stages as in
 * ViewObjectExtensions: edges set a bare id reference, then Flatten and Unflatten pass it through
 * the shared helpers by ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Almetia.Core.Model
{
    public abstract class AViewReferrerObject : AAlmetiaObjectBase, IViewReferrer
    {
        public abstract IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null);


		public Guid ObjectId { get; set; }

		public IAlmetiaObject ViewReference { get; set; }

		public virtual bool IsFlat => !IsUnflat;

		public virtual bool IsUnflat => ViewReference is IReferable viewReference && viewReference.IsReferable();

		public ICollection<IAlmetiaObject> Edges
		{
			get
			{
				// Only an IKnownAlmetiaObject counts as an edge, so null or a bare reference gives
				// an empty list.
				if (!(ViewReference is IKnownAlmetiaObject))
				{
					return new List<IAlmetiaObject>();
				}

				return new List<IAlmetiaObject>() { ViewReference };
			}
		}

		public void AddEdges(IEnumerable<Edge> edges)
		{
			// FirstOrDefault takes the first match when there are duplicates, whereas
			// ViewObjectExtensions.AddEdges throws in that case.
			var viewReference = edges.FirstOrDefault(e => e.EdgeType == EdgeType.ViewReference && e.OutObjectId == ObjectId);
			if (viewReference != null)
			{
				ViewReference = new AlmetiaReference() { ObjectId = viewReference.InObjectId };
			}
		}

		public IComplexObject Flatten(ICollection<IReferable> referables)
		{
			var viewReference = ViewReference;
			this.ComplexObjectFlatten(ref viewReference, referables);
			ViewReference = viewReference;

			return this;
		}

		public IComplexObject Unflatten(IDictionary<IReferable, IReferable> references)
		{
			var viewReference = ViewReference;
			this.ComplexObjectUnflatten(ref viewReference, references);
			ViewReference = viewReference;

			return this;
		}
	}
}
