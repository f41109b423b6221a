namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A board of a project, where comments and placed assets live.
/// </summary>
public class DomainBoard
{
    public Guid ObjectId { get; set; }

    public string Name { get; set; } = string.Empty;

    public DomainUser? CreatedByUser { get; set; }

    public DateTime? CreatedTimestamp { get; set; }

    public DateTime? ModifiedTimestamp { get; set; }
}
