/*
 * A view whose single child is Target, which CameraTarget aliases, while ContainerId aliases
 * ParentObjectId. Flatten and Unflatten pass Target through the shared extension in a local
 * variable and write it back. After Flatten, Target holds a reference; after Unflatten, it holds
 * the full object, or null when the lookup finds nothing.
 */
using Almetia.Core.Model.BriefcaseObjects;
using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Model;

public sealed class AlmetiaView : AlmetiaObjectBase, IComplexObject, IKnownAlmetiaObject, IViewer, IContainedObject, IMappedRepresentableObject, IDisplayable
{
    public Guid ObjectId { get; set; }
    public Guid? ParentObjectId { get; set; }
    public Guid? ContainerId { get => ParentObjectId; set => ParentObjectId = value; }
    public ContainedProperties? ContainedProperties { get; set; }
    public string? GalleryOrder { get; set; }
    public IRepresentation[]? MappedRepresentations { get; set; }
    public IRepresentation? Thumbnail { get; set; }
    public string? Snapshot { get; set; }
    public IAlmetiaObject? Target { get; set; }
    public IAlmetiaObject? CameraTarget { get => Target; set => Target = value; }
    public Camera? Camera { get; set; }
    public bool? IsConstrained { get; set; }
    public IAlmetiaObject? ViewerReference { get; set; }

    public bool IsFlat => !IsUnflat;
    /// <summary>
    /// Unflat means Target holds a full object rather than a reference; a null Target counts as
    /// flat.
    /// </summary>
    public bool IsUnflat => Target is IReferable referable && referable.IsReferable();
    public Plane Plane { get; set; }

    public ICollection<IAlmetiaObject> Edges => new List<IAlmetiaObject>();

    public void AddEdges(IEnumerable<Edge> edges)
    {
    }

    public IComplexObject Unflatten(IDictionary<IReferable, IReferable> references)
    {
        var target = Target;
        this.ComplexObjectUnflatten(ref target, references);
        Target = target;
        return this;
    }

    public IComplexObject Flatten(ICollection<IReferable> objs)
    {
        var target = Target;
        this.ComplexObjectFlatten(ref target, objs);
        Target = target;
        return this;
    }

    public override bool Equals(object? obj) => this.AlmetiaObjectEquals(obj);
    public override int GetHashCode() => this.AlmetiaObjectGetHashCode();
    /// <summary>
    /// MemberwiseClone is shallow, so the copy shares Target, Camera, representations and other
    /// reference fields with the original; only the two ids are mapped.
    /// </summary>
    public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject? template = null)
    {
        var copy = (AlmetiaView)MemberwiseClone();
        copy.ObjectId = mapper.MapId(ObjectId);
        copy.ParentObjectId = mapper.MapId(ParentObjectId);
        return copy;
    }
}
