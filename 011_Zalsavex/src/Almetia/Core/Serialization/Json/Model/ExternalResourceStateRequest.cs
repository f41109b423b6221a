/*
 * Request and response shapes for an external resource state: the create and update requests carry
 * only a JSON Data document, while the response adds project, metadata id and audit fields.
 */
using System;
using System.Text.Json;

namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class ExternalResourceStateCreateRequest
    {
        public JsonDocument Data { get; set; }
    }

    public sealed class ExternalResourceStateUpdateRequest
    {
        public JsonDocument Data { get; set; }
    }

    public sealed class ExternalResourceStateResponse
    {
        public long ProjectId { get; set; }
        public string MetadataId { get; set; }
        public JsonDocument Data { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedAt { get; set; }
    }
}
