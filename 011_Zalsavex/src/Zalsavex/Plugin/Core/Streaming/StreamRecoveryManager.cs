/*
 * Reacts to connection state changes of the backend notification service for every stream the host
 * tracks. Losing the connection stops each enabled stream and marks it as lost. A later Connected
 * event starts a background recovery for each marked stream; the recovery checks login, project
 * and user settings before asking the host to restart the stream. The subscription made in the
 * constructor lasts until Dispose.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Notifications;

namespace Zalsavex.Plugin.Core.Streaming;

/// <summary>
/// Restarts streaming when connection issues are resolved.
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
        // Subscribed here, so Dispose must be called to detach the handler from the notification
        // service.
        notifications.StateChanged += OnDataServiceStateChanged;
    }

    public void Dispose()
    {
        notifications.StateChanged -= OnDataServiceStateChanged;
    }

    private void ScheduleRecovery(StreamingState state)
    {
        // Fire-and-forget: RecoverStreamingAsync catches and logs its own exceptions instead of
        // leaving them to the discarded task.
        _ = RecoverStreamingAsync(state);
    }

    private async Task RecoverStreamingAsync(StreamingState state)
    {
        try
        {
            // When any precondition fails, recovery ends quietly and the lost flag stays set, so
            // the next Connected event tries again.
            if (!userCredentialsProvider.IsUserLoggedIn ||
                state.Project == null ||
                state.Project.IsDisconnected())
            {
                return;
            }

            var userSettingsSynced = await userSettingsManager.WaitForCompletionAsync();
            if (!userSettingsSynced)
            {
                logger.LogWarning(
                    "Streaming recovery: user settings sync did not complete for document {DocumentId}.",
                    state.DocumentId);
                return;
            }

            // The settings fetch doubles as a reachability check; a null result aborts before any
            // restart.
            var userSettings = await userSettingsManager.FetchUserSettingsAsync(CancellationToken.None);
            if (userSettings == null)
            {
                logger.LogWarning("Streaming recovery: HTTP unreachable for document {DocumentId}.", state.DocumentId);
                return;
            }

            await TryRestartStreamingAsync(state);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Streaming recovery failed for document {DocumentId}.", state.DocumentId);
        }
    }

    private async Task TryRestartStreamingAsync(StreamingState state)
    {
        // The in-progress flag stops overlapping restarts of one state, for example when two
        // Connected events arrive close together; the finally block clears it even if
        // RestartStreamAsync throws.
        if (state.IsStreamingResumeInProgress || !state.StreamEnabled || !state.IsConnectionLostDuringStreaming)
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
            state.IsStreamingResumeInProgress = false;
        }
    }

    private void OnDataServiceStateChanged(NotificationsClientState state)
    {
        logger.LogDebug("Notification client state changed to {State}.", state);

        // Only streams that are still enabled and marked lost are recovered; disabled streams are
        // left alone.
        if (state == NotificationsClientState.Connected)
        {
            foreach (var streamingState in host.GetStreamStates())
            {
                if (streamingState.StreamEnabled && streamingState.IsConnectionLostDuringStreaming)
                {
                    ScheduleRecovery(streamingState);
                }
            }

            return;
        }

        // Any other state counts as disconnection; streams already marked are skipped, so repeated
        // non-connected events do not stop them again.
        foreach (var streamingState in host.GetStreamStates())
        {
            if (streamingState.StreamEnabled && !streamingState.IsConnectionLostDuringStreaming)
            {
                host.StopStream(streamingState);
                connectionRecoveryHandler.HandleConnectionLostDuringStreaming(streamingState);
            }
        }
    }
}
