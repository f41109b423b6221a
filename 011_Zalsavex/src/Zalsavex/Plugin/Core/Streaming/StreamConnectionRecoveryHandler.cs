using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Notifications;

namespace Zalsavex.Plugin.Core.Streaming;

/// <summary>
/// Determines whether streaming should recover after connection loss.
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
    /// Returns true when the failure should be treated as a backend connection loss.
    /// </summary>
    public bool ShouldHandleAsConnectionLoss(Exception exception)
    {
        // Either signal counts: the notifications client is not connected, or the exception itself
        // is a connection failure.
        return notifications.State != NotificationsClientState.Connected ||
               exception.IsConnectionFailure();
    }

    /// <summary>
    /// Records that streaming stopped due to connection loss.
    /// </summary>
    public void HandleConnectionLostDuringStreaming(StreamingState state)
    {
        state.ThrowIfNull(nameof(state));

        // Streams that were not enabled have nothing to restart later.
        if (!state.StreamEnabled)
        {
            return;
        }

        // The flag is set once per loss, so repeated failures log one warning only.
        if (!state.IsConnectionLostDuringStreaming)
        {
            logger.LogWarning(
                "Connection lost during streaming for document {DocumentId}. Streaming will restart when connection is restored.",
                state.DocumentId);
            state.IsConnectionLostDuringStreaming = true;
        }
    }
}
