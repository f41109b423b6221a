namespace Almetia.Core.Model;

/// <summary>
/// Records which external system and id an object came from.
/// </summary>
public sealed class SourceProperties
{
    public string? SourceId { get; set; }
    public ExternalIdType? SourceSystem { get; set; }
    public IEnumerable<SourceTagsType>? SourceTags { get; set; }
}
