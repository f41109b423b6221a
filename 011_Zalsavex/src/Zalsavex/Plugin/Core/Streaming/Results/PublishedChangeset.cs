using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Streaming.Results
{
    /// <summary>
    /// Result of a successful publish operation for a changeset or ModelAsset snapshot.
    /// Contains the changeset ID and the artifacts that were produced/updated.
    /// </summary>
    public class PublishedChangeset
    {
        /// <summary>
        /// The changes contained in the published changeset.
        /// </summary>
        public IReadOnlyList<DomainChange> Changes { get; }

        /// <summary>
        /// The ID of the published changeset.
        /// </summary>
        public Guid ChangesetId { get; }

        /// <summary>
        /// The artifacts that were produced or updated during publish.
        /// These are the artifacts associated with the changes in this changeset.
        /// </summary>
        public IReadOnlyList<DomainArtifact> Artifacts { get; }

        /// <summary>
        /// The ModelAsset ID that was published (snapshot publish).
        /// Empty for a changeset publish.
        /// </summary>
        public Guid ModelAssetId { get; }

        /// <summary>
        /// The ModelAsset changeset version that was published (snapshot publish).
        /// 0 for a changeset publish.
        /// </summary>
        public int ChangesetVersion { get; }

        /// <summary>
        /// Changeset publish: ModelAssetId stays Guid.Empty and ChangesetVersion stays 0, which
        /// marks it as a changeset result.
        /// </summary>
        public PublishedChangeset(
            Guid changesetId,
            IReadOnlyList<DomainChange> changes,
            IReadOnlyList<DomainArtifact> artifacts)
        {
            ChangesetId = changesetId;
            Changes = changes;
            Artifacts = artifacts;
            ModelAssetId = Guid.Empty;
            ChangesetVersion = 0;
        }

        /// <summary>
        /// Snapshot publish: ChangesetId stays Guid.Empty and Artifacts is always an empty list,
        /// never null.
        /// </summary>
        public PublishedChangeset(
            Guid modelAssetId,
            int changesetVersion,
            IReadOnlyList<DomainChange> changes)
        {
            ModelAssetId = modelAssetId;
            ChangesetVersion = changesetVersion;
            Changes = changes;
            ChangesetId = Guid.Empty;
            Artifacts = [];
        }
    }
}
