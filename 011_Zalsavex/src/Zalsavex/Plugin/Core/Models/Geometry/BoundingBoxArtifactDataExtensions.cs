/*
 * Wraps bounding-box data as a DomainArtifact of the bounding-box artifact type and ties it to an
 * object through its id.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Models.Geometry;

public static class BoundingBoxArtifactDataExtensions
{
    /// <summary>The bounding-box artifact (ArtifactConstants.BoundingBoxArtifactType) of an object.</summary>
    public static DomainArtifact ToArtifact(this BoundingBoxArtifactData data, Guid objectId) => new()
    {
        ObjectId = objectId,
        ArtifactType = ArtifactConstants.BoundingBoxArtifactType,
        Data = data
    };
}
