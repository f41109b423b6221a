namespace Zalsavex.Plugin.Core;

/// <summary>
/// Indicates what triggered a project details refresh operation.
/// </summary>
public enum RefreshTrigger
{
    /// <summary>
    /// User explicitly clicked the refresh button.
    /// </summary>
    User,

    /// <summary>
    /// Triggered by WebSocket notifications from the server (e.g., ZoneChangeset, BoardUpdates).
    /// </summary>
    Notification,

    /// <summary>
    /// WebSocket connection was re-established after being disconnected.
    /// </summary>
    Reconnection,

    /// <summary>
    /// Triggered after a successful publish operation to sync the updated state.
    /// </summary>
    Publish,

    /// <summary>
    /// First time subscribing to this project's notifications (initial load).
    /// </summary>
    Subscribe,

    ContentReady,
}
