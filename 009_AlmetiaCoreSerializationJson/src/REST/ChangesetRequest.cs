using System.ComponentModel.DataAnnotations;
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.REST;

/// <summary>
/// Body for creating a changeset.
/// </summary>
public sealed class ChangesetRequest
{
    /// <summary>
    /// Changeset Id of a new changeset being created. This is created by the client for concurrency support
    /// and should be unique.
    /// </summary>
    [Required]
    public Guid ChangesetId { get; set; }

    /// <summary>
    /// Changeset Id of what is known at the time of change. Server should check if it matches the current
    /// current changeset id, and if not perform a 3-way merge and record a merge changeset.
    /// </summary>
    [Required]
    public Guid? ParentChangesetId { get; set; }

    /// <summary>
    /// The list of changes to create.
    /// </summary>
    [Required]
    [MinLength(1)]
    public IEnumerable<Change> Changes { get; set; } = null!;

    /// <summary>
    /// Current user name that is making the change, mostly for logging purposes.
    /// </summary>
    [Required]
    public string ChangeByUser { get; set; }

    /// <summary>
    /// Legacy. Use the ProjectId route parameter instead.
    /// </summary>
    public long ProjectId { get; set; }

    /// <summary>
    /// Legacy. Use the BoardId route parameter instead.
    /// </summary>
    public Guid? BoardId { get; set; }

    /// <summary>
    /// The name of the changeset being created.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Optional list of labels to apply to the changeset.
    /// </summary>
    public List<string>? Labels { get; set; }
}
