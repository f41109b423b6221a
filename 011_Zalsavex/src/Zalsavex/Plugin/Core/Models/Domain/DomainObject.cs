using Zalsavex.Plugin.Core.Domain.Data.Reference;

namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Base of every published or received object. ObjectId is the Zalsavex id; ParentObjectId is the
/// containing asset, or null at the top.
/// </summary>
public class DomainObject
{
    public Guid ObjectId { get; set; }

    public Guid? ParentObjectId { get; set; }

    /// <summary>
    /// The model asset that owns this object. Objects of one model share the same reference, so
    /// setting its Target later reaches all of them.
    /// </summary>
    public DomainDocumentAssetReference? ParentModel { get; set; }

    public string? Name { get; set; }

    public Dictionary<string, string>? Properties { get; set; }

    public DomainSourceProperties? SourceProperties { get; set; }

    public DomainExternalProperties? ExternalProperties { get; set; }

    /// <summary>
    /// Row-major 4x4 matrix, 16 values, translation in the last row; null means identity.
    /// </summary>
    public double[]? TransformationMatrix { get; set; }

    public DomainUnit Unit { get; set; }

    public DomainReferenceGeometry? ReferenceGeometry { get; set; }

    public bool IsHidden { get; set; }

    public DomainObjectState State { get; set; }

    public DomainUser? CreatedByUser { get; set; }

    public DateTime? CreatedTimestamp { get; set; }

    public DomainUser? ModifiedByUser { get; set; }

    public DateTime? ModifiedTimestamp { get; set; }
}
