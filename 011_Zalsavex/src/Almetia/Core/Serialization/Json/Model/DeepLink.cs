/*
 * Payload of a deep link: project and link ids plus free-form JSON Data, with creator and creation
 * time, all optional.
 */
using System;
using System.Text.Json;

namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class DeepLink
    {
        public long? ProjectId { get; set; }
        public Guid? DeepLinkId { get; set; }
        public JsonDocument Data { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedAt { get; set; }
    }
}
