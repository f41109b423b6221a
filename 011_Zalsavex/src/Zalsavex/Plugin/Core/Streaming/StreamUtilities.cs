/*
 * Cancels and then disposes a cancellation token source on a thread-pool thread, so the caller
 * does not wait while cancellation callbacks run.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Streaming
{
    public class StreamUtilities
    {
        public static void QueueCancel(CancellationTokenSource cancellationTokenSource, ILogger? logger = null)
        {
            Task.Run(() =>
            {
                Cancel(cancellationTokenSource, logger);
            }).ConfigureAwait(false);
        }

        static void Cancel(CancellationTokenSource? cancellationTokenSource, ILogger? logger = null)
        {
            if (cancellationTokenSource is null)
            {
                return;
            }
            try
            {
                // Cancel runs registered callbacks before Dispose. If the source was already
                // disposed, Cancel throws; that is logged when a logger is given and ignored
                // otherwise.
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
            }
            catch (ObjectDisposedException ex)
            {
                if (logger is not null)
                {
                    logger.LogError(ex, "Failed to cancel, cancellation token source was already disposed.");
                }
            }
        }
    }
}
