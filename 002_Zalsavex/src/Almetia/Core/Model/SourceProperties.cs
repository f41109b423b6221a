/*
 * Optional source id, source system and tags for an object.
 */
namespace Almetia.Core.Model;

public sealed class SourceProperties
{
    public SourceProperties()
    {
    }

    public SourceProperties(string? sourceId, ExternalIdType? sourceSystem, IEnumerable<SourceTagsType>? sourceTags = null)
    {
        SourceId = sourceId;
        SourceSystem = sourceSystem;
        // The tag sequence is stored as passed, not copied.
        SourceTags = sourceTags;
    }

    public string? SourceId { get; set; }
    public ExternalIdType? SourceSystem { get; set; }
    public IEnumerable<SourceTagsType>? SourceTags { get; set; }
}
