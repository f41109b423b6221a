using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Core;

public static class CancellationTokenSourceExtensions
{
    /// <summary>
    /// Cancels and then disposes the source; a source that was already disposed is left alone.
    /// </summary>
    public static void CancelAndDispose(this CancellationTokenSource source)
    {
        source.ThrowIfNull(nameof(source));
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        source.Dispose();
    }

    /// <summary>
    /// Cancels the source on the thread pool, so the token's callbacks do not run on the caller's
    /// thread; a failing callback is logged.
    /// </summary>
    public static void QueueCancel(this CancellationTokenSource? source, ILogger? logger)
    {
        // A scheduler's first start has no source yet: nothing to cancel (as StreamUtilities.QueueCancel).
        if (source is null)
        {
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                source.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                logger?.LogWarning(e, "A cancellation callback failed.");
            }
        });
    }
}
