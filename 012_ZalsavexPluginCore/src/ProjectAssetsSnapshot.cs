using Almetia.Core;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// Immutable snapshot of a project's assets at a point in time.
/// </summary>
public sealed class ProjectAssetsSnapshot
{
    /// <summary>The project this snapshot belongs to.</summary>
    public DomainProject Project { get; }

    /// <summary>Read-only list of the project's 3D model assets.</summary>
    public IReadOnlyList<DomainThreeDModelDynamicAsset> Assets { get; }

    /// <summary>Latest changeset included in this snapshot, or null if none.</summary>
    public Guid? ChangesetId { get; }

    /// <summary>When this snapshot was last refreshed.</summary>
    public DateTimeOffset Timestamp { get; }

    /// <summary>Sync status of the project's cache at the time of this snapshot.</summary>
    public ProjectSyncStatus Status { get; }

    /// <summary>Creates a new <see cref="ProjectAssetsSnapshot"/>.</summary>
    /// <param name="project">The project this snapshot belongs to.</param>
    /// <param name="assets">Read-only list of this project's 3D model assets.</param>
    /// <param name="changesetId">Latest changeset included, or null if none.</param>
    /// <param name="timestamp">When this snapshot was last refreshed.</param>
    /// <param name="status">Sync status of the project's cache at the time of this snapshot.</param>
    public ProjectAssetsSnapshot(
        DomainProject project,
        IReadOnlyList<DomainThreeDModelDynamicAsset> assets,
        Guid? changesetId,
        DateTimeOffset timestamp,
        ProjectSyncStatus status)
    {
        // Callers are expected to pass a list they will no longer mutate; it is stored as given,
        // not copied.
        Project = project.ThrowIfNull(nameof(project));
        Assets = assets.ThrowIfNull(nameof(assets));
        ChangesetId = changesetId;
        // For an eviction snapshot this is the time of eviction, not of a fetch.
        Timestamp = timestamp;
        Status = status;
    }
}
