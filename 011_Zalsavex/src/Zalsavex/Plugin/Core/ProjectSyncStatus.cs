namespace Zalsavex.Plugin.Core;

/// <summary>
/// Represents the sync status of a single project.
/// </summary>
public enum ProjectSyncStatus
{
    /// <summary>
    /// Same states as ProjectsSyncStatus, but tracked for one project rather than the whole list.
    /// </summary>
    NeverSynced,
    Syncing,
    Synced,
    Stale,
    Error,
}
