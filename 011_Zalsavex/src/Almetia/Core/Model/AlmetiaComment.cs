/*
 * A view object that also lives in a container and points at a Target, which acts as a sixth
 * reference alongside the five view references. Each reference method runs the AViewObject version
 * first and then handles Target the same way, so Target appears in IsUnflat, Edges, AddEdges,
 * Flatten and Unflatten.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Almetia.Core.Model
{
	public sealed class AlmetiaComment : AViewObject, IContainedObject
	{
		public Guid? ContainerId { get; set; }
		public ContainedProperties ContainedProperties { get; set; }
		public string Content { get; set; }
		public Guid? ContentEditedBy { get; set; }
		public DateTime? ContentEditedTimestamp { get; set; }
        public IAlmetiaObject Target { get; set; }
        public double[] TargetTransformationMatrix { get; set; }
		public Guid[] Mentions { get; set; }
		public CommentStatus? Status { get; set; }

		public override bool IsUnflat => (Target is IReferable targetReferable && targetReferable.IsReferable()) || base.IsUnflat;

		public override ICollection<IAlmetiaObject> Edges
		{
			get
			{
				// base.Edges returns a fresh list, so adding Target here changes no stored state.
				var edges = base.Edges;
				if (Target is IKnownAlmetiaObject target)
				{
					edges.Add(target);
				}

				return edges;
			}
		}

		public override void AddEdges(IEnumerable<Edge> edges)
		{
			base.AddEdges(edges);

			// Only a Targets edge leaving this comment sets Target. Duplicates make
			// SingleOrDefault throw, and no match leaves Target unchanged.
			var targetEdge = edges.SingleOrDefault(x => x.EdgeType == EdgeType.Targets && x.OutObjectId == ObjectId);
            if(targetEdge != null)
			{
                Target = new AlmetiaReference { ObjectId = targetEdge.InObjectId };
            }
        }


		public override IComplexObject Unflatten(IDictionary<IReferable, IReferable> references)
		{
			base.Unflatten(references);

			var target = Target;
			this.ComplexObjectUnflatten(ref target, references);
			Target = target;

			return this;
		}

		public override IComplexObject Flatten(ICollection<IReferable> references)
		{
			base.Flatten(references);

			var target = Target;
			this.ComplexObjectFlatten(ref target, references);
			Target = target;

			return this;
		}

		public override bool Equals(object obj)
		{
			return this.AlmetiaObjectEquals(obj);
		}

		public override int GetHashCode()
		{
			return this.AlmetiaObjectGetHashCode();
		}
		public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
		{
			// The clone is shallow. Only ObjectId and ContainerId are remapped, so Target,
			// Mentions and TargetTransformationMatrix keep the original values and share the same
			// arrays.
			AlmetiaComment result = (AlmetiaComment)MemberwiseClone();
            result.ObjectId = mapper.MapId(ObjectId);
            result.ContainerId = mapper.MapId(ContainerId);
            return result;
		}
	}
}
