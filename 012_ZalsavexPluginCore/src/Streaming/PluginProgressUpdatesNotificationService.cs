using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Events;

namespace Zalsavex.Plugin.Core.Streaming;

/// <summary>
/// Sends fire-and-forget plugin-progress notifications while preserving update order.
/// Failures are logged at debug level and never fail the caller.
/// </summary>
public sealed class PluginProgressUpdatesNotificationService
{
    private readonly IBackendNotificationService notifications;
    private readonly ILogger logger;
    private readonly object sendLock = new object();
    private Task sendChain = Task.CompletedTask;

    public PluginProgressUpdatesNotificationService(
        IBackendNotificationService notifications,
        ILogger logger)
    {
        this.notifications = notifications;
        this.logger = logger;
    }

    /// <summary>
    /// Queues a plugin-progress message for sending and returns the task representing the send operation.
    /// </summary>
    /// <param name="update">The event args to be delivered to the backend client notification.</param>
    /// <returns>A task that completes once the message has been sent or the send has failed.</returns>
    public Task NotifyAsync(PluginProgressUpdatesEventArgs update)
    {
        lock (sendLock)
        {
            // Each send starts only after the previous one finishes, keeping updates in call order
            // even across threads.
            sendChain = sendChain.ContinueWith(
                    _ => SendAsync(update),
                    CancellationToken.None,
                    TaskContinuationOptions.RunContinuationsAsynchronously,
                    TaskScheduler.Default)
                .Unwrap();

            // Returns the tail of the chain, so awaiting it also waits for every earlier queued
            // update.
            return sendChain;
        }
    }

    private async Task SendAsync(PluginProgressUpdatesEventArgs update)
    {
        try
        {
            // SendAsync swallows exceptions, so a failed send never faults the chain and later
            // updates still go out.
            await notifications.SendPluginProgressUpdatesAsync(update, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            logger.LogDebug(e, "Failed to send plugin progress update.");
        }
    }
}
