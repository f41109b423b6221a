using ChangesetProperties = Almetia.Core.Model.ChangesetProperties;
using Almetia.Core.Serialization.Json.Model;
using NodaTime;

namespace Almetia.Core.Serialization.Json.REST;

/// <summary>
/// Timestamp is a DateTime, so the registered IsoDateTimeConverter writes it as UTC text with
/// millisecond precision.
/// </summary>
public sealed class ChangesetResponse
{
    /// <summary>
    /// Serialized as a string because the shared options write numbers as strings.
    /// </summary>
    public long ProjectId { get; set; }

    /// <summary>
    /// Newly created changeset ID.
    /// </summary>
    public Guid ChangesetId { get; set; }

    /// <summary>
    /// Changeset Id of what is known at the time of change.
    /// </summary>
    public Guid? ParentChangesetId { get; set; }

    /// <summary>
    /// The list of changes.
    /// </summary>
    public IEnumerable<Change> Changes { get; set; } = null!;

    /// <summary>
    /// Current properties of the changeset.
    /// </summary>
    public ChangesetProperties? Properties { get; set; }

    /// <summary>
    /// Current user name that is making the change, mostly for logging purposes.
    /// </summary>
    public string ChangeByUser { get; set; }

    /// <summary>
    /// The date and time the changeset was created.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
