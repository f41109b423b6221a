using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Immutable snapshot of project assets data emitted to subscribers.
/// </summary>
public sealed class ProjectAssetsSnapshot
{
    /// <summary>
    /// The project these assets belong to.
    /// </summary>
    public DomainProject Project { get; }

    /// <summary>
    /// Assets retrieved from the server.
    /// For delta fetch: only changed/deleted assets. For full fetch: all assets.
    /// </summary>
    public IReadOnlyList<DomainThreeDModelDynamicAsset> Assets { get; }

    /// <summary>
    /// The changeset ID of the latest data retrieved.
    /// </summary>
    public Guid? ChangesetId { get; }

    /// <summary>
    /// Timestamp of when this snapshot was created.
    /// Used by the UI to lock in timestamps for consistent time conversion.
    /// </summary>
    public DateTimeOffset Timestamp { get; }

    /// <summary>
    /// Current sync status for this project at the time this snapshot was created.
    /// </summary>
    public ProjectSyncStatus Status { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectAssetsSnapshot"/> class.
    /// </summary>
    /// <param name="project">The project for this snapshot.</param>
    /// <param name="assets">The assets for this snapshot (changed only for delta, all for full fetch).</param>
    /// <param name="changesetId">The changeset ID.</param>
    /// <param name="timestamp">The timestamp of the snapshot.</param>
    /// <param name="status">The project sync status at the time the snapshot was created.</param>
    public ProjectAssetsSnapshot(DomainProject project, IReadOnlyList<DomainThreeDModelDynamicAsset> assets, Guid? changesetId, DateTimeOffset timestamp, ProjectSyncStatus status)
    {
        // Project and assets are required, so a snapshot never carries a null list; a delta with
        // nothing changed passes an empty list instead. ThrowIfNull returns its argument, letting
        // the check and the assignment share one line.
        Project = project.ThrowIfNull(nameof(project));
        Assets = assets.ThrowIfNull(nameof(assets));
        // A null changeset ID is accepted and stored as is, so consumers must handle a snapshot
        // that has no changeset.
        ChangesetId = changesetId;
        Timestamp = timestamp;
        Status = status;
    }
}
