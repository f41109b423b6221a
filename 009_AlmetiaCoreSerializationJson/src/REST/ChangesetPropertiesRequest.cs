namespace Almetia.Core.Serialization.Json.REST;

/// <summary>
/// Only the changeset's name and labels are carried here.
/// </summary>
public sealed class ChangesetPropertiesRequest
{
    /// <summary>
    /// The name of the changeset.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Optional list of labels applied to the changeset.
    /// </summary>
    public List<string>? Labels { get; set; }
}
