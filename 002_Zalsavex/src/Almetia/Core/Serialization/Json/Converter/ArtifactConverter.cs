/*
 * Maps artifacts between the JSON request and response models and the core model. The create path
 * turns each request entry into a core artifact bound to the given changeset: an entry either
 * carries inline JSON data or refers to a representation. The read path turns core artifacts back
 * into JSON and pairs each one with its converted representation when there is one. The sequence
 * overloads use Select, so conversion is deferred and runs again on every enumeration.
 */
using System;
using System.Collections.Generic;
using JSON = Almetia.Core.Serialization.Json.Model;
using System.Linq;
using System.Text.Json;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model;

    public class ArtifactConverter
    {
        public static IEnumerable<Core.Artifact> Convert(JSON.ArtifactCreateRequests mappings, Guid changesetId)
        {
            return mappings.Data.Select(artifact =>
            {
                // An entry with inline data is stored with no representation: RepresentationId is
                // Guid.Empty, and a missing ArtifactType falls back to 2. The data is re-parsed
                // from its raw text into a new JsonDocument, so the core artifact does not share
                // the request's document.
                if (artifact.Data.HasValue)
                {
                    return new Core.Artifact
                    {
                        ChangesetId = changesetId,
                        ObjectId = artifact.ObjectId,
                        RepresentationId = Guid.Empty,
                        ArtifactType = artifact.ArtifactType ?? 2,
                        Data = JsonDocument.Parse(artifact.Data.Value.GetRawText()),
                    };
                }
                else
                {
                    // Without inline data, RepresentationId and ArtifactType are copied as sent,
                    // so ArtifactType may stay null.
                    return new Core.Artifact
                    {
                        ChangesetId = changesetId,
                        ObjectId = artifact.ObjectId,
                        RepresentationId = artifact.RepresentationId,
                        ArtifactType = artifact.ArtifactType,
                    };
                }
            });
        }

        /// <summary>
        /// A null Data becomes a null JsonElement. Otherwise the element is rebuilt from the
        /// document's raw text.
        /// </summary>
        public static JSON.Artifact Convert(Core.Artifact artifact)
        {
            return new JSON.Artifact
            {
                RepresentationId = artifact.RepresentationId,
                ChangesetId = artifact.ChangesetId,
                ObjectId = artifact.ObjectId,
                ArtifactType = artifact.ArtifactType,
                Data = artifact.Data == null ? (JsonElement?)null : JsonSerializer.Deserialize<JsonElement>(artifact.Data.RootElement.GetRawText()),
            };
        }

        public static IEnumerable<JSON.ArtifactWithRepresentation> Convert(List<Core.ArtifactWithRepresentation> artifacts)
        {
            return artifacts.Select(x => Convert(x));
        }
        public static JSON.ArtifactWithRepresentation Convert(Core.ArtifactWithRepresentation artWithRep)
        {
            return new JSON.ArtifactWithRepresentation
            {
                Artifact = Convert(artWithRep.Artifact),
                Representation = artWithRep.Representation != null ? RepresentationConverter.Convert(artWithRep.Representation) : null
            };
        }

    }
}
