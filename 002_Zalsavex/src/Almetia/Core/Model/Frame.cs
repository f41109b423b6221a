/*
 * A container whose children sit in AlmetiaObjects. AddEdges builds the child list as references
 * from containment edges. Unflatten swaps those references for full objects, and Flatten swaps
 * them back while collecting the full ones. Both rebuild the list in order rather than editing it
 * in place.
 */
using Almetia.Core.Model.BriefcaseObjects;
using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Model;

/// <summary>
/// A frame whose children sit in AlmetiaObjects. Children are either full objects (unflat) or
/// references (flat).
/// </summary>
public class Frame : AlmetiaObjectBase, IComplexObject, IKnownAlmetiaObject, IContainedObject, IMappedRepresentableObject, IDisplayable
{
    public string? Name { get; set; } = null!;
    public IList<IAlmetiaObject>? AlmetiaObjects { get; set; }
    public Guid ObjectId { get; set; }
    public Guid? ParentObjectId { get; set; }
    public Guid? ContainerId { get => ParentObjectId; set => ParentObjectId = value; }
    public ContainedProperties? ContainedProperties { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public IRepresentation[]? MappedRepresentations { get; set; }
    public IRepresentation? Thumbnail { get; set; }

    public bool IsFlat => !IsUnflat;
    public Plane Plane { get; set; }

    /// <summary>
    /// This returns the live AlmetiaObjects list, not a copy, so it throws if AddEdges or the
    /// setter has not run first.
    /// </summary>
    public ICollection<IAlmetiaObject> Edges => AlmetiaObjects!;

    /// <summary>
    /// True when any child is a full object; an empty list counts as flat.
    /// </summary>
    public bool IsUnflat => AlmetiaObjects!.Any(o => o is IReferable referable && referable.IsReferable());

    public void AddEdges(IEnumerable<Edge> edges)
    {
        // Only Contains edges whose OutObjectId is this frame count, and the edge's InObjectId
        // becomes the child. For example, an edge In=A, Out=this frame gives a reference to A. Any
        // previous list is replaced.
        AlmetiaObjects = edges.Where(e => e.EdgeType == EdgeType.Contains && e.OutObjectId == ObjectId)
                          .Select(e => new AlmetiaReference(e.InObjectId))
                          .ToList<IAlmetiaObject>();
    }

    public IComplexObject Flatten(ICollection<IReferable> referables)
    {
        var flat = new List<IAlmetiaObject>();
        foreach(var almetiaObject in AlmetiaObjects!)
        {
            var target = almetiaObject;
            this.ComplexObjectFlatten(ref target, referables);
            flat.Add(target!);
        }
        AlmetiaObjects = flat;
        return this;
    }

    public IComplexObject Unflatten(IDictionary<IReferable, IReferable> references)
    {
        var newFrames = new List<IAlmetiaObject>();
        foreach (var almetiaObject in AlmetiaObjects! )
        {
            var target = almetiaObject;
            // Unflatten the object
            this.ComplexObjectUnflatten(ref target, references);
            // Children whose reference finds nothing in the dictionary are dropped here, so the
            // list can shrink.
            if (target is null)
                continue;
            newFrames.Add(target);
        }

        AlmetiaObjects = newFrames;
        return this;
    }

    public override bool Equals(object? obj) => this.AlmetiaObjectEquals(obj);
    public override int GetHashCode() => this.AlmetiaObjectGetHashCode();
    public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject? template = null)
    {
        var other = template as Frame;
        // Shallow copy, so the AlmetiaObjects list is shared with the original.
        var copy = (Frame)MemberwiseClone();
        copy.ObjectId = mapper.MapId(ObjectId);
        // A Frame template with a non-null Name supplies the name; otherwise the original name
        // gets a suffix, so "Plan" becomes "Plan Copy".
        copy.Name = other?.Name ?? Name + " Copy";
        copy.ParentObjectId = mapper.MapId(ParentObjectId);
        return copy;
    }
}
