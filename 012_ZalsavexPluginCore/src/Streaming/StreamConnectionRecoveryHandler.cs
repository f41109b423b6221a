using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Notifications;

namespace Zalsavex.Plugin.Core.Streaming;

/// <summary>
/// Centralised handler for connection-loss events that occur while streaming.
/// Callers check <see cref="ShouldHandleAsConnectionLoss"/> when a stream fails, then invoke
/// <see cref="HandleConnectionLostDuringStreaming"/> to mark the stream for reconnect recovery.
/// </summary>
public sealed class StreamConnectionRecoveryHandler
{
    private readonly IBackendNotificationService notifications;
    private readonly ILogger<StreamConnectionRecoveryHandler> logger;

    public StreamConnectionRecoveryHandler(
        IBackendNotificationService notifications,
        ILogger<StreamConnectionRecoveryHandler> logger)
    {
        this.notifications = notifications.ThrowIfNull(nameof(notifications));
        this.logger = logger.ThrowIfNull(nameof(logger));
    }

    /// <summary>
    /// Returns true when the stream failure should be treated as a connection-loss event
    /// rather than a generic stream error. True when either the notifications connection is
    /// not <see cref="NotificationsClientState.Connected"/> or the exception itself is a
    /// connection failure.
    /// </summary>
    public bool ShouldHandleAsConnectionLoss(Exception exception) =>
        notifications.State != NotificationsClientState.Connected || exception.IsConnectionFailure();

    /// <summary>
    /// Marks the stream as having been interrupted by a connection loss. No-op if the stream
    /// is not enabled or the interruption has already been recorded. Callers are responsible for
    /// restarting the stream once the connection is re-established.
    /// </summary>
    public void HandleConnectionLostDuringStreaming(StreamingState state)
    {
        state.ThrowIfNull(nameof(state));
        if (!state.StreamEnabled)
        {
            return;
        }

        // The warning is logged only on the first loss; repeated failures keep the flag set
        // without logging again.
        if (!state.IsConnectionLostDuringStreaming)
        {
            logger.LogWarning(
                "Connection lost during streaming for document {DocumentId}. Streaming will restart when connection is restored.",
                state.DocumentId);
            // Only the flag is set here; nothing in this class clears it or restarts the stream.
            state.IsConnectionLostDuringStreaming = true;
        }
    }
}
