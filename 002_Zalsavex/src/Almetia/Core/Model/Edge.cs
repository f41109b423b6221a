/*
 * A directed, typed link between the objects named by InObjectId and OutObjectId, with properties,
 * an optional transform and audit fields. It is an IReference, so flattening never replaces it,
 * and it compares by ObjectId.
 */
using Almetia.Core.Model.BriefcaseObjects;
using Almetia.Core.Model.External;
using Almetia.UserManagement.Common.Model;

namespace Almetia.Core.Model;

public class Edge : IReference, IKnownAlmetiaObject
{
    public Guid ObjectId { get; set; }
    public Guid InObjectId { get; set; }
    public Guid OutObjectId { get; set; }
    public EdgeType EdgeType { get; set; }
    public Dictionary<string, string> Properties { get; set; } = null!;
    public double[]? TransformationMatrix { get; set; }
    public User? CreatedByUser { get; set; }
    public User? ModifiedByUser { get; set; }
    public DateTime? CreatedTimestamp { get; set; }
    public DateTime? ModifiedTimestamp { get; set; }
    public ExternalProperties ExternalProperties { get; set; } = null!;
    public SourceProperties SourceProperties { get; set; } = null!;

    public override bool Equals(object? obj) => this.AlmetiaObjectEquals(obj);

    public override int GetHashCode() => this.AlmetiaObjectGetHashCode();


    /// <summary>
    /// The Properties dictionary, the matrix and the property objects stay shared with the
    /// original; mapping both ends keeps the copied edge between the copied objects.
    /// </summary>
    public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject? template = null)
    {
        // The copy gets a mapped ObjectId, InObjectId and OutObjectId.
        var copy = (Edge)MemberwiseClone();
        copy.ObjectId = mapper.MapId(ObjectId);
        copy.InObjectId = mapper.MapId(InObjectId);
        copy.OutObjectId = mapper.MapId(OutObjectId);
        return copy;
    }
}
