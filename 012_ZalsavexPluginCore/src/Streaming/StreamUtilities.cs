/*
 * Cancels and then disposes a token source on a thread-pool thread, so the caller does not run the
 * token's registered callbacks itself. A null source is ignored, and an already-disposed one is
 * logged as an error.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Streaming;

public class StreamUtilities
{
    public static void QueueCancel(CancellationTokenSource? cancellationTokenSource, ILogger? logger = null)
    {
        _ = Task.Run(() => { Cancel(cancellationTokenSource, logger); }).ConfigureAwait(false);
    }

    private static void Cancel(CancellationTokenSource? cancellationTokenSource, ILogger? logger = null)
    {
        if (cancellationTokenSource == null)
        {
            return;
        }

        try
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
        }
        catch (ObjectDisposedException e)
        {
            logger?.LogError(e, "Failed to cancel, cancellation token source was already disposed.");
        }
    }
}
