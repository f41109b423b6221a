/*
 * Holds the tag keys for an artifact's type and for its changeset id.
 */
namespace Almetia.Core.Model
{
    public static class ArtifactConstants
    {
        public const string ArtifactTypeTagName = @"artifactType";
        public const string ArtifactChangesetIdTagName = @"artifactChangesetId";
    }
}
