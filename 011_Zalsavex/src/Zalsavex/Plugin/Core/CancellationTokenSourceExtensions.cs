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
    /// thread; a failing callback is logged. A missing source (nothing started yet, as in the comment
    /// scheduler's first StartNew) has nothing to cancel.
    /// </summary>
    public static void QueueCancel(this CancellationTokenSource? source, ILogger? logger)
    {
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
