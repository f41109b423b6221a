/*
 * JSON shapes for an artifact: ids tying it to an object, representation and changeset, an
 * optional type code and raw JsonElement data, plus a wrapper pairing one artifact with its
 * representation.
 */
using System;
using System.Text.Json;

namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class Artifact
    {
        public Guid ObjectId { get; set; }
        public Guid RepresentationId { get; set; }
        public Guid ChangesetId { get; set; }
        public int? ArtifactType { get; set; }
        public JsonElement? Data { get; set; }
    }

    /// <summary>
    /// Includes artifacts and representations data
    /// </summary>
    public class ArtifactWithRepresentation
    {
        public Artifact? Artifact { get; set; }
        public Representation? Representation { get; set; }
    }
}
