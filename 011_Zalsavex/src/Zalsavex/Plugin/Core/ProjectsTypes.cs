namespace Zalsavex.Plugin.Core;

/// <summary>
/// Represents the server-side sync status of the project list.
/// </summary>
public enum ProjectsSyncStatus
{
    /// <summary>
    /// The project list has never been fetched from the server.
    /// </summary>
    NeverSynced,

    /// <summary>
    /// The project list is currently being fetched from the server.
    /// </summary>
    Syncing,

    /// <summary>
    /// The project list is up-to-date with the server.
    /// </summary>
    Synced,

    /// <summary>
    /// The project list may be outdated and should be refreshed.
    /// </summary>
    Stale,

    /// <summary>
    /// An error occurred while fetching the project list.
    /// </summary>
    Error,
}

/// <summary>
/// Represents the type of change in the project list.
/// Used to communicate granular change information to subscribers.
/// </summary>
public enum ProjectsChangeType
{
    /// <summary>
    /// A new project was added to the list.
    /// </summary>
    Added,

    /// <summary>
    /// A project was removed from the list.
    /// </summary>
    Removed,

    /// <summary>
    /// A project's name was changed.
    /// </summary>
    Renamed,

    /// <summary>
    /// A project's properties changed (e.g., public/restricted status).
    /// </summary>
    AccessChanged,

    /// <summary>
    /// The entire project list was replaced. Subscribers should refresh all their data.
    /// </summary>
    FullRefresh,
}
