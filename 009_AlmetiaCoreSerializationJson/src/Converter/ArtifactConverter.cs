/*
 * Converts artifacts between the core model and the JSON serialization model in both directions.
 * Create requests that carry inline data become core artifacts with an empty representation id and
 * a newly parsed JsonDocument. Requests without data keep the representation id they reference.
 * Going back, the fields are copied and the document is turned into a JsonElement. An artifact
 * that has a representation passes that representation to RepresentationConverter.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Text;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
using AlmetiaSerializationModel = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public class ArtifactConverter
    {
        /// <summary>
        /// Converts artifact mapping request to artifact.
        /// </summary>
        /// <param name="mappings">Mappings to convert</param>
        /// <param name="changesetId">Changeset id for all artifacts.</param>
        /// <returns>Artifact</returns>
        public static IEnumerable<Almetia.Core.Model.Artifact> Convert(
            AlmetiaSerializationModel.ArtifactCreateRequests mappings, Guid changesetId)
        {
            // Select is deferred, so the artifacts are built only when the result is enumerated,
            // and each enumeration builds new objects and parses the data again.
            return mappings.Data.Select(artifact =>
            {
                // Inline data takes precedence: the request's RepresentationId is ignored in this
                // branch and replaced by Guid.Empty.
                if (artifact.Data != null)
                {
                    return new Almetia.Core.Model.Artifact()
                    {
                        ChangesetId = changesetId,
                        ObjectId = artifact.ObjectId,
                        RepresentationId = Guid.Empty,
                        ArtifactType = artifact.ArtifactType,
                        Data = JsonDocument.Parse(artifact.Data.Value.GetRawText())
                    };
                }
                else
                {
                    return new Almetia.Core.Model.Artifact()
                    {
                        ChangesetId = changesetId,
                        ObjectId = artifact.ObjectId,
                        RepresentationId = artifact.RepresentationId,
                        ArtifactType = artifact.ArtifactType
                    };
                }
            });
        }

        public static AlmetiaSerializationModel.Artifact Convert(Almetia.Core.Model.Artifact artifact)
        {
            AlmetiaSerializationModel.Artifact json = new AlmetiaSerializationModel.Artifact()
            {
                RepresentationId = artifact.RepresentationId,
                ChangesetId = artifact.ChangesetId,
                ObjectId = artifact.ObjectId,
                ArtifactType = artifact.ArtifactType,
                Data = artifact.Data == null ? (JsonElement?)null : JsonSerializer.Deserialize<JsonElement>(artifact.Data.RootElement.GetRawText())
            };
            return json;
        }

        public static IEnumerable<AlmetiaSerializationModel.ArtifactWithRepresentation> Convert(List<Almetia.Core.Model.ArtifactWithRepresentation> artifacts)
        {
            return artifacts.Select(x => Convert(x));
        }

        public static AlmetiaSerializationModel.ArtifactWithRepresentation Convert(Almetia.Core.Model.ArtifactWithRepresentation artWithRep)
        {
            return new AlmetiaSerializationModel.ArtifactWithRepresentation()
            {
                Artifact = Convert(artWithRep.Artifact),
                Representation = artWithRep.Representation is not null ? RepresentationConverter.Convert(artWithRep.Representation) : null,
            };
        }
    }
}
