namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A set of changes sent to or read from a project; ParentChangesetId links it to the changeset it
/// follows, null for a changeset that stands alone.
/// </summary>
public class DomainChangeset
{
    public Guid ChangesetId { get; set; }

    public Guid? ParentChangesetId { get; set; }

    public long ProjectId { get; set; }

    public Guid? ProjectGuid { get; set; }

    public Guid? BoardId { get; set; }

    public string? ChangeByUser { get; set; }

    public ICollection<DomainChange> Changes { get; set; } = new List<DomainChange>();
}
