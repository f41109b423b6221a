using System.Text.Json;
using Almetia.Core.Serialization.Json;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Geometry;

namespace Zalsavex.Plugin.Core.Transport.Converters;

    /// <summary>
    /// Converts between domain Artifact and Almetia Artifact objects.
    /// </summary>
    public static class ArtifactConverter
    {
        /// <summary>
        /// Converts an Almetia Artifact to a domain Artifact.
        /// Deserializes Data for known artifact types: BoundingBoxArtifactData (type 3) → <see cref="BoundingBoxArtifactData"/>.
        /// </summary>
        /// <param name="almetiaArtifact">The Almetia Artifact to convert.</param>
        /// <returns>A domain Artifact, or null if input is null.</returns>
        public static DomainArtifact? ToDomain(Almetia.Core.Model.Artifact? almetiaArtifact)
        {
            if (almetiaArtifact == null)
            {
                return null;
            }

            object? data = null;
            if (almetiaArtifact.Data != null)
            {
                // BoundingBoxArtifactData has a fixed schema; deserialize it
                if (almetiaArtifact.ArtifactType.GetValueOrDefault() == 3)
                {
                    // This deserializes with the default JsonSerializer options, while ToAlmetia
                    // serializes with AlmetiaJsonSerializer; both must agree on property names for
                    // the data to survive a round trip.
                    data = JsonSerializer.Deserialize<BoundingBoxArtifactData>(almetiaArtifact.Data.RootElement);
                }
            }

            return new DomainArtifact
            {
                ArtifactType = almetiaArtifact.ArtifactType,
                ObjectId = almetiaArtifact.ObjectId,
                Data = data
            };
        }

        /// <summary>
        /// Converts a domain Artifact to an Almetia Artifact.
        /// </summary>
        /// <param name="domainArtifact">The domain Artifact to convert.</param>
        /// <returns>An Almetia Artifact, or null if input is null.</returns>
        public static Almetia.Core.Model.Artifact? ToAlmetia(DomainArtifact? domainArtifact)
        {
            if (domainArtifact == null)
            {
                return null;
            }

            JsonDocument? jsonDoc = null;
            if (domainArtifact.Data != null)
            {
                // Data is serialized as whatever object it holds, so a type that is not
                // bounding-box data is written through as well.
                jsonDoc = AlmetiaJsonSerializer.SerializeToDocument(domainArtifact.Data);
            }

            return new Almetia.Core.Model.Artifact
            {
                ArtifactType = domainArtifact.ArtifactType,
                ObjectId = domainArtifact.ObjectId,
                Data = jsonDoc
            };
        }
    }
