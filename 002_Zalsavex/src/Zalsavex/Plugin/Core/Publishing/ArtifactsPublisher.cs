/*
 * Sends conversion artifacts to the transport one chunk at a time, tagged with the chunk id and
 * the project id, under the default exponential-backoff retry policy with no timeout. A failure on
 * one chunk is logged and the loop moves on to the next chunk. Only a cancellation of the caller's
 * token ends the run early.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Publishing
{
    public class ArtifactsPublisher : IDataPublisher
    {
        private readonly ITransport transport;
        private readonly ILogger logger;
        
        public ArtifactsPublisher(ITransport transport, ILogger logger)
        {
            this.transport = transport;
            this.logger = logger;
        }

        public async Task PublishAsync(ChangeResultCollection data, DataPublisherOptions options, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Chunks with no artifacts are skipped, so a collection without artifacts sends
            // nothing.
            foreach (var changesChunk in data.Chunks.Where(c => c.Artifacts.Count > 0))
            {
                // This check sits outside the try, so a cancellation between chunks always
                // propagates instead of being logged.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    await TaskUtilities.RunWithRetriesAndTimeout(
                        RetryPolicy.DefaultExponentialBackoff,
                        Timeout.InfiniteTimeSpan,
                        async c =>
                        {
                            await transport.SendChangesetsArtifacts(changesChunk.Artifacts, changesChunk.Id, options.ProjectId, c);
                            return Task.CompletedTask;
                        },
                        cancellationToken,
                        logger);
                }
                catch (Exception e) when (!(e is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
                {
                    // Every failure is caught here except an OperationCanceledException while this
                    // call's token is cancelled. An OperationCanceledException from another source
                    // is logged like any other error.
                    logger.LogError(e, "Error publishing artifacts.");
                }
            }
        }
    }
}
