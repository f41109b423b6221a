/*
 * Maps artifacts between the domain model and the Almetia Core model in both directions, copying
 * ArtifactType and ObjectId and converting the JSON payload; a null input gives null either way.
 */
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Geometry;

namespace Zalsavex.Plugin.Core.Transport.Converters;

/// <summary>
/// Converts between DomainArtifact and Almetia Core Artifact for payload serialization.
/// </summary>
public static class ArtifactConverter
{
    public static DomainArtifact? ToDomain(Artifact? almetiaArtifact)
    {
        if (almetiaArtifact == null)
        {
            return null;
        }

        object? data = null;
        // For any artifact type other than 3 the domain Data ends up null, so a later ToAlmetia
        // call writes no Data for that artifact.
        if (almetiaArtifact.Data != null)
        {
            // Only bounding box data is deserialized into its typed form
            data = almetiaArtifact.ArtifactType == 3
                ? (object?)System.Text.Json.JsonSerializer.Deserialize<BoundingBoxArtifactData>(almetiaArtifact.Data.RootElement)
                : null;
        }

        return new DomainArtifact
        {
            ArtifactType = almetiaArtifact.ArtifactType,
            ObjectId = almetiaArtifact.ObjectId,
            Data = data
        };
    }

    public static Artifact? ToAlmetia(DomainArtifact? domainArtifact)
    {
        if (domainArtifact == null)
        {
            return null;
        }

        // Whatever object Data holds is serialized into a JsonDocument; null Data stays null
        // instead of producing an empty document.
        var dataDocument = domainArtifact.Data != null
            ? AlmetiaJsonSerializer.SerializeToDocument(domainArtifact.Data)
            : null;

        return new Artifact
        {
            ArtifactType = domainArtifact.ArtifactType,
            ObjectId = domainArtifact.ObjectId,
            Data = dataDocument
        };
    }
}
