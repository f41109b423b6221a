/*
 * Sends each changeset's artifacts through the transport one changeset at a time, skipping
 * changesets that have none. Each send is retried with the default exponential backoff and no
 * timeout. A failure for one changeset is logged and the loop moves on, but a cancellation the
 * caller requested still propagates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Publishing;

internal static class ArtifactsPublisher
{
    public static async Task PublishAsync(
        IReadOnlyList<PublishedChangeset> changesets,
        ITransport transport,
        DomainProject project,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        foreach (var changeset in changesets.Where(c => c.Artifacts.Count > 0))
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                await TaskUtilities.RunWithRetriesAndTimeout<Task>(
                    RetryPolicy.DefaultExponentialBackoff,
                    Timeout.InfiniteTimeSpan,
                    async c =>
                    {
                        await transport.SendChangesetsArtifacts(
                            changeset.Artifacts,
                            changeset.ChangesetId,
                            project,
                            c);
                        // The retry helper is generic over its result type, so the lambda returns
                        // an already completed task once the send has finished.
                        return Task.CompletedTask;
                    },
                    cancellationToken,
                    logger);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                // Every error except a caller-requested cancellation ends here, so one failing
                // changeset does not stop the rest.
                logger.LogError(ex, "Error publishing artifacts.");
            }
        }
    }
}
