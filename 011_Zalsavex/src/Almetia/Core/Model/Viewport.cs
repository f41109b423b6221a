/*
 * A sheet viewport that keeps a list of content objects on top of the view state that AViewObject
 * handles, and carries that list through each step of the base graph handling. AddEdges rebuilds
 * the list from ViewContentReference edges, and Edges reports it. Flatten and Unflatten run the
 * base step first, then swap each entry for a reference or back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Model
{
    /// <summary>
    /// Shows a referenced view on a sheet within Bounds at Scale. Besides the view state of
    /// AViewObject it carries the objects that make up the viewport's content.
    /// </summary>
    public sealed class Viewport : AViewObject, IViewContentReferrer, IContainedObject
    {
        public string Name { get; set; }

        public Scale Scale { get; set; }

        public Outline2 Bounds { get; set; }

        public Guid? ContainerId { get; set; }

        public ContainedProperties ContainedProperties { get; set; }

        public List<IAlmetiaObject> ViewContentReferences { get; set; }

        public List<IAlmetiaObject> ViewContentReferencesToRemove { get; set; }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true when any content entry is still a
        /// referable object that reports IsReferable (not yet swapped for a reference), or when the
        /// base is still unflat.
        /// </summary>
        public override bool IsUnflat =>
            ViewContentReferences is { } && ViewContentReferences.Any(x => x is IReferable referable && referable.IsReferable())
            || base.IsUnflat;

        public override ICollection<IAlmetiaObject> Edges
        {
            get
            {
                // The content references go after whatever the base collection holds. A null
                // content list adds nothing.
                var edges = base.Edges;
                if (ViewContentReferences is { })
                {
                    foreach (var reference in ViewContentReferences)
                    {
                        edges.Add(reference);
                    }
                }

                return edges;
            }
        }

        public override void AddEdges(IEnumerable<Edge> edges)
        {
            base.AddEdges(edges);

            // This replaces the list rather than merging into it. Only ViewContentReference edges
            // leaving this viewport count: an edge from it to object A becomes an AlmetiaReference
            // with ObjectId A. When no edge matches, the list is empty, not null.
            ViewContentReferences = edges
                .Where(x => x.EdgeType == EdgeType.ViewContentReference && x.OutObjectId == ObjectId)
                .Select(x => new AlmetiaReference { ObjectId = x.InObjectId })
                .ToList<IAlmetiaObject>();
        }

        public override IComplexObject Flatten(ICollection<IReferable> referables)
        {
            base.Flatten(referables);

            if (ViewContentReferences is { } viewContentReferences)
            {
                var references = new List<IAlmetiaObject>();
                foreach (var reference in viewContentReferences)
                {
                    var almetiaObject = reference;
                    // The entry is passed by ref, so the helper can put a different object, such
                    // as a reference, in its place.
                    this.ComplexObjectFlatten(ref almetiaObject, referables);
                    references.Add(almetiaObject);
                }
                ViewContentReferences = references;
            }

            return this;
        }

        public override IComplexObject Unflatten(IDictionary<IReferable, IReferable> references)
        {
            base.Unflatten(references);

            if (ViewContentReferences is { } viewContentReferences)
            {
                // A content reference that resolves to nothing is dropped.
                var resolved = new List<IAlmetiaObject>();
                foreach (var reference in viewContentReferences)
                {
                    var almetiaObject = reference;
                    // The helper may replace the entry with the resolved object, or set it to
                    // null.
                    this.ComplexObjectUnflatten(ref almetiaObject, references);
                    if (almetiaObject is { })
                    {
                        resolved.Add(almetiaObject);
                    }
                }
                ViewContentReferences = resolved;
            }

            return this;
        }

        public override bool Equals(object obj) => this.AlmetiaObjectEquals(obj);

        public override int GetHashCode() => this.AlmetiaObjectGetHashCode();

        public override IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            // The clone is shallow: the content lists, Bounds, Scale and ContainedProperties stay
            // shared with the source. Ids inside content references are not remapped.
            var copy = (Viewport)MemberwiseClone();
            copy.ObjectId = mapper.MapId(ObjectId);
            copy.ContainerId = mapper.MapId(ContainerId);
            return copy;
        }
    }
}
