/*
 * Converts artifacts between the core model and the JSON model. Create requests become core
 * artifacts tied to a given changeset, core artifacts become JSON artifacts, and core
 * artifact-with-representation pairs are converted together. Inline artifact data is re-parsed
 * from its raw JSON text at each crossing instead of passing the same object along.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;
using Almetia.UserManagement.Common.Model;

namespace Almetia.Core.Serialization.Json.Converter;

public class ArtifactConverter
{
    public static IEnumerable<Core.Model.Artifact> Convert(ArtifactCreateRequests mappings, Guid changesetId)
    {
        // Select is lazy, so the artifacts are built, and inline data is parsed, each time the
        // returned sequence is enumerated.
        return mappings.Data.Select(artifact =>
        {
            // With inline data, RepresentationId is forced to Guid.Empty and the data's raw text
            // is parsed into a new JsonDocument. Without it, the request's RepresentationId is
            // kept and Data stays unset.
            if (artifact.Data.HasValue)
            {
                return new Core.Model.Artifact
                {
                    ChangesetId = changesetId,
                    ObjectId = artifact.ObjectId,
                    RepresentationId = Guid.Empty,
                    ArtifactType = artifact.ArtifactType,
                    Data = JsonDocument.Parse(artifact.Data.Value.GetRawText())
                };
            }
            return new Core.Model.Artifact
            {
                ChangesetId = changesetId,
                ObjectId = artifact.ObjectId,
                RepresentationId = artifact.RepresentationId,
                ArtifactType = artifact.ArtifactType,
            };
        });
    }

    public static Model.Artifact Convert(Core.Model.Artifact artifact)
    {
        // Data is turned back into text and deserialized to a JsonElement, so the JSON model gets
        // an element parsed from the document's raw text rather than the document's own
        // RootElement. A null document gives null Data.
        return new Model.Artifact
        {
            RepresentationId = artifact.RepresentationId,
            ChangesetId = artifact.ChangesetId,
            ObjectId = artifact.ObjectId,
            ArtifactType = artifact.ArtifactType,
            Data = artifact.Data != null ? JsonSerializer.Deserialize<JsonElement>(artifact.Data.RootElement.GetRawText()) : null,
        };
    }

    public static IEnumerable<Model.ArtifactWithRepresentation> Convert(List<Core.Model.ArtifactWithRepresentation> artifacts)
    {
        // Lazy projection: each element is converted only when the result is enumerated.
        return artifacts.Select(x => ArtifactConverter.Convert(x));
    }

    public static Model.ArtifactWithRepresentation Convert(Core.Model.ArtifactWithRepresentation artWithRep)
    {
        // A missing representation stays null instead of being passed to RepresentationConverter.
        return new Model.ArtifactWithRepresentation
        {
            Artifact = Convert(artWithRep.Artifact),
            Representation = artWithRep.Representation != null ? RepresentationConverter.Convert(artWithRep.Representation) : null
        };
    }
}
