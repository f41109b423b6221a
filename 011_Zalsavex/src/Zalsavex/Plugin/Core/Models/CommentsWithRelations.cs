/*
 * Holds one asset's comments together with lookups, keyed by comment id, of the asset instances
 * and boards each comment is attached to. The constructor turns null inputs into empty
 * collections, so readers never need null checks.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Models;

/// <summary>
/// The comments of one asset with, per comment id, the asset instances and boards it is attached
/// to.
/// </summary>
public sealed class CommentsWithRelations
{
    /// <summary>
    /// A single shared instance with Guid.Empty as its asset id and empty collections.
    /// </summary>
    public static CommentsWithRelations Empty { get; } = new CommentsWithRelations(Guid.Empty, new List<DomainComment>(), null, null);

    public Guid AssetId { get; }

    public IReadOnlyList<DomainComment> Comments { get; }

    /// <summary>
    /// A comment with no key here has no recorded instances, rather than an empty list.
    /// </summary>
    public IDictionary<Guid, List<Guid>> AssetInstanceIds { get; }

    public IDictionary<Guid, List<Guid>> BoardIds { get; }

    public CommentsWithRelations(
        Guid assetId,
        IReadOnlyList<DomainComment> comments,
        IDictionary<Guid, List<Guid>>? assetInstanceIds,
        IDictionary<Guid, List<Guid>>? boardIds)
    {
        AssetId = assetId;
        Comments = comments ?? new List<DomainComment>();
        AssetInstanceIds = assetInstanceIds ?? new Dictionary<Guid, List<Guid>>();
        BoardIds = boardIds ?? new Dictionary<Guid, List<Guid>>();
    }
}
