namespace Almetia.Core.Model
{
    /// <summary>
    /// Defines all artifact attributes
    /// 
    /// NOTE: We do not define a standard artifact property bag yet
    /// and will use the properties on the almetia object for now as glom, but should true up when
    /// we implement the new almetia object
    /// </summary>
    public static class ArtifactConstants 
    {
        /// <summary>
        /// Artifact type focused on thumbnails
        /// </summary>
        public const int ThumbnailArtifactType = 1;

        /// <summary>
        ///  Artifact type focused on data
        /// </summary>
        public const int DataOnlyArtifactType = 2;

        /// <summary>
        /// the tag name on the almetia object for the artifact type
        /// </summary>
        public const string ArtifactTypeTagName = "artifactType";

        /// <summary>
        /// tag for the diff base source changeset 
        /// </summary>
        public const string ArtifactChangesetIdTagName = "artifactChangesetId";
    }
}
