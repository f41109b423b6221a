/*
 * Records the changes from one published changeset in one of two forms: by changeset id with its
 * artifacts, or by model asset id and changeset version with no artifacts. Whichever identity is
 * unused is left at Guid.Empty or zero.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Streaming.Results;

public class PublishedChangeset
{
    public PublishedChangeset(Guid changesetId, IReadOnlyList<DomainChange> changes, IReadOnlyList<DomainArtifact> artifacts)
    {
        ChangesetId = changesetId;
        Changes = changes;
        Artifacts = artifacts;
        ModelAssetId = Guid.Empty;
        ChangesetVersion = 0;
    }

    public PublishedChangeset(Guid modelAssetId, int changesetVersion, IReadOnlyList<DomainChange> changes)
    {
        ModelAssetId = modelAssetId;
        ChangesetVersion = changesetVersion;
        Changes = changes;
        ChangesetId = Guid.Empty;
        Artifacts = [];
    }

    public IReadOnlyList<DomainChange> Changes { get; }

    public Guid ChangesetId { get; }

    public IReadOnlyList<DomainArtifact> Artifacts { get; }

    public Guid ModelAssetId { get; }

    public int ChangesetVersion { get; }
}
