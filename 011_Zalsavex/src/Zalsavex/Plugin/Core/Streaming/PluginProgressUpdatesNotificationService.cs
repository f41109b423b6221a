/*
 * Sends plugin progress updates to the backend one at a time, in call order. Each NotifyAsync call
 * appends a send to a shared task chain under a lock. SendAsync logs and swallows send failures,
 * so one failed update does not stop later ones.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Events;

namespace Zalsavex.Plugin.Core.Streaming;

public sealed class PluginProgressUpdatesNotificationService
{
    private readonly IBackendNotificationService notifications;
    private readonly ILogger logger;
    private readonly object sendLock = new();
    private Task sendChain = Task.CompletedTask;

    public PluginProgressUpdatesNotificationService(IBackendNotificationService notifications, ILogger logger)
    {
        this.notifications = notifications;
        this.logger = logger;
    }

    public Task NotifyAsync(PluginProgressUpdatesEventArgs update)
    {
        lock (sendLock)
        {
            // ContinueWith runs whatever the previous task's outcome was; Unwrap makes the
            // returned task finish when SendAsync finishes, not when it starts.
            sendChain = sendChain.ContinueWith(
                _ => SendAsync(update),
                CancellationToken.None,
                TaskContinuationOptions.RunContinuationsAsynchronously,
                TaskScheduler.Default).Unwrap();
            return sendChain;
        }
    }

    private async Task SendAsync(PluginProgressUpdatesEventArgs update)
    {
        try
        {
            await notifications.SendPluginProgressUpdatesAsync(update, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogDebug(exception, "Failed to send plugin progress update.");
        }
    }
}
