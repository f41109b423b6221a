/*
 * Cancels a CancellationTokenSource on a thread-pool task, so the caller returns at once and
 * callbacks registered on the token do not run on the caller's thread.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Streaming
{
    public class StreamUtilities
    {
        /// <summary>
        /// Cancels all processing and stops asynchronous stream.
        /// </summary>
        /// <param name="cancellationTokenSource">The cancellation token source.</param>
        /// <param name="logger">The logger instance.</param>
        public static void QueueCancel(CancellationTokenSource cancellationTokenSource, ILogger logger = null)
        {
            Task.Run(() => Cancel(cancellationTokenSource, logger)).ConfigureAwait(false);
        }

        private static void Cancel(CancellationTokenSource cancellationTokenSource,
            ILogger logger = null)
        {
            // A null source is a no-op.
            if (cancellationTokenSource == null)
            {
                return;
            }

            try
            {
                // Cancel runs before Dispose; if the source was already disposed, Cancel throws
                // ObjectDisposedException, which is logged here rather than passed on.
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
            }
            catch (ObjectDisposedException ex)
            {
                logger?.LogError(ex, "Failed to cancel, cancellation token source was already disposed.");
            }
        }
    }
}
