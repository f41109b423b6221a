/*
 * Request body for creating artifacts in bulk. Unlike Artifact, each item has no changeset id and
 * needs an integer type, with its data kept as raw JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class ArtifactCreateRequests
    {
        public IEnumerable<ArtifactCreateRequest>? Data { get; set; }
    }

    public sealed class ArtifactCreateRequest
    {
        public Guid ObjectId { get; set; }
        public Guid RepresentationId { get; set; }
        public int ArtifactType { get; set; }
        public JsonElement? Data { get; set; }
    }
}
