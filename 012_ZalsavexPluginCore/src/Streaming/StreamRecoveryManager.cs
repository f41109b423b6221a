/*
 * Reacts to notification-client state changes to pause and resume streaming. On any state other
 * than Connected, it stops each stream that is enabled and not marked lost, and passes that stream
 * to the connection recovery handler. On Connected, it starts a background recovery for each
 * enabled stream marked lost. Recovery checks login and project, waits for user settings sync, and
 * fetches settings to confirm the backend answers over HTTP. It then asks the host to restart the
 * stream. The handler is attached in the constructor and detached in Dispose.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Notifications;

namespace Zalsavex.Plugin.Core.Streaming;

/// <summary>
/// Central coordinator for backend connectivity recovery.
/// 1. Handles RTM connection loss during streaming,
/// </summary>
public sealed class StreamRecoveryManager : IDisposable
{
    private readonly IStreamRecoveryHost host;
    private readonly IUserSettingsSyncManager userSettingsManager;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly StreamConnectionRecoveryHandler connectionRecoveryHandler;
    private readonly IBackendNotificationService notifications;
    private readonly ILogger<StreamRecoveryManager> logger;

    public StreamRecoveryManager(
        IStreamRecoveryHost host,
        IUserSettingsSyncManager userSettingsManager,
        IUserCredentialsProvider userCredentialsProvider,
        StreamConnectionRecoveryHandler connectionRecoveryHandler,
        IBackendNotificationService notifications,
        ILogger<StreamRecoveryManager> logger)
    {
        this.host = host.ThrowIfNull(nameof(host));

        this.userSettingsManager = userSettingsManager.ThrowIfNull(nameof(userSettingsManager));
        this.userCredentialsProvider = userCredentialsProvider.ThrowIfNull(nameof(userCredentialsProvider));

        this.connectionRecoveryHandler = connectionRecoveryHandler.ThrowIfNull(nameof(connectionRecoveryHandler));

        this.notifications = notifications.ThrowIfNull(nameof(notifications));
        this.logger = logger.ThrowIfNull(nameof(logger));

        // Until Dispose removes this handler, the notification service keeps this instance
        // reachable and keeps calling it.
        notifications.StateChanged += OnDataServiceStateChanged;
    }

    public void Dispose()
    {
        notifications.StateChanged -= OnDataServiceStateChanged;
    }

    /// <summary>
    /// Starts recovery without awaiting it, so the event handler returns at once; errors are logged
    /// inside RecoverStreamingAsync rather than surfacing here.
    /// </summary>
    private void ScheduleRecovery(StreamingState state)
    {
        // Intentionally fire-and-forget.
        _ = RecoverStreamingAsync(state);
    }

    private async Task RecoverStreamingAsync(StreamingState state)
    {
        // Recovery is skipped without logging when the user is signed out or when the stream has
        // no project or a disconnected one.
        if (!userCredentialsProvider.IsUserLoggedIn ||
            state.Project == null ||
            state.Project.IsDisconnected())
        {
            return;
        }

        try
        {
            if (!await userSettingsManager.WaitForCompletionAsync())
            {
                logger.LogWarning(
                    "Streaming recovery: user settings sync did not complete for document {DocumentId}.",
                    state.DocumentId);
                return;
            }

            // A null result is treated as the backend being unreachable over HTTP; the settings
            // themselves are not used further here.
            var userSettings = await userSettingsManager.FetchUserSettingsAsync(CancellationToken.None);
            if (userSettings == null)
            {
                logger.LogWarning("Streaming recovery: HTTP unreachable for document {DocumentId}.",
                    state.DocumentId);
                return;
            }

            await TryRestartStreamingAsync(state);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Streaming recovery failed for document {DocumentId}.", state.DocumentId);
        }
    }

    private async Task TryRestartStreamingAsync(StreamingState state)
    {
        // The flags are checked again because they may have changed during the awaits above. The
        // in-progress flag stops a second restart for the same state while one is running.
        if (state.IsStreamingResumeInProgress || state.StreamEnabled == false ||
            state.IsConnectionLostDuringStreaming == false)
        {
            return;
        }

        state.IsStreamingResumeInProgress = true;
        try
        {
            logger.LogInformation(
                "Restarting streaming after connection restored for document {DocumentId}.",
                state.DocumentId);
            await host.RestartStreamAsync(state);
        }
        finally
        {
            // Reset in finally, so a failed restart does not block later recovery of this state.
            state.IsStreamingResumeInProgress = false;
        }
    }

    private void OnDataServiceStateChanged(NotificationsClientState state)
    {
        logger.LogDebug("Notification client state changed to {State}.", state);
        if (state == NotificationsClientState.Connected)
        {
            foreach (var streamState in host.GetStreamStates())
            {
                if (streamState is { StreamEnabled: true, IsConnectionLostDuringStreaming: true })
                {
                    ScheduleRecovery(streamState);
                }
            }
        }
        else
        {
            foreach (var streamState in host.GetStreamStates())
            {
                // Streams already marked lost are skipped here; the Connected branch picks them
                // up.
                if (streamState is { StreamEnabled: true, IsConnectionLostDuringStreaming: false })
                {
                    host.StopStream(streamState);
                    connectionRecoveryHandler.HandleConnectionLostDuringStreaming(streamState);
                }
            }
        }
    }
}
