namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Base of the published assets. Its member names double as the server's asset field names (see
/// ZalsavexObjectConstants).
/// </summary>
public abstract class DomainAsset : DomainObject
{
    public DomainThumbnail? Thumbnail { get; set; }

    public DomainRepresentation[]? Representations { get; set; }

    /// <summary>
    /// Ids of the objects the asset contains; null means no contained references.
    /// </summary>
    public List<Guid>? ContainedReferenceIds { get; set; }

    /// <summary>
    /// The contained objects under the server's field name.
    /// </summary>
    public IReadOnlyList<Guid>? AlmetiaObjects => ContainedReferenceIds;
}
