/*
 * Holds a JSON data payload for one project and metadata id, with creator and modifier names and
 * optional timestamps.
 */
using System.Text.Json;

namespace Almetia.Core.Model;

public sealed class ExternalResourceState
{
    public long ProjectId { get; set; }
    public Guid ExternalResourceStateId { get; set; }
    public string MetadataId { get; set; } = null!;
    public JsonDocument Data { get; set; } = null!;
    public string CreatedBy { get; set; } = null!;
    public DateTime? CreatedAt { get; set; }
    public string ModifiedBy { get; set; } = null!;
    public DateTime? ModifiedAt { get; set; }
}
