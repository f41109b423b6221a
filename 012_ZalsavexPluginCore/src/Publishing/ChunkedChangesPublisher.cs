using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Publishing;

/// <summary>
/// Owns the chunk serialize/send pipeline used by the Zalsavex 1 publish path.
/// Extracted so the orchestrator stays focused on cross-cutting concerns
/// (asset-id creation, progress-stage information, error reporting) and the
/// chunking flow is testable in isolation.
///
/// Preserves the original <c>SerializeAndSendChunksAsync</c> behaviour exactly:
///   1. Pull chunks one-at-a-time from the serializer.
///   2. Fire ReportChangesetPublished for serialization progress.
///   3. AWAIT the previous chunk's SendChangesetBulk completion before
///      starting the next chunk's send — so memory holds at most the current
///      and previous chunk at any time, and transport work bounds the
///      publish duration naturally.
///   4. After awaiting, fire ReportChangesetPublished and
///      NotifyPluginProgressUpdatesAsync (UpdateAsset only) for the send
///      progress.
///
/// <para>
/// <b>Concurrency.</b> This call MUST remain serial — no parallel chunk
/// publishing, no <c>Task.WhenAll</c> over transport calls within a publish.
/// The initial-publish atomicity contract requires all chunks of a publish
/// to live under the same backend publish session (captured when
/// <c>ChangesetId</c> is set); parallelizing across publishes would also
/// lose the natural back-pressure. Revisit only with an explicit
/// concurrency-degree knob and a benchmark showing the throughput win.
/// </para>
/// </summary>
internal static class ChunkedChangesPublisher
{
    /// <summary>
    /// Serializes <paramref name="changeResults"/> into bulk-update chunks and
    /// sends them via <paramref name="transport"/>, with progress reporting and
    /// Plugin.Progress.Updates notifications. Returns one
    /// <see cref="PublishedChangeset"/> per chunk produced. Throws on
    /// cancellation or transport failure (cancellation propagates as-is).
    /// </summary>
    public static async Task<IReadOnlyList<PublishedChangeset>> PublishAsync(
        IReadOnlyList<ChangeResult> changeResults,
        Guid assetId,
        Guid? changesetId,
        ITransport transport,
        IStreamProgressReporter streamProgressReporter,
        CorePluginOptions options,
        DomainProject project,
        ConversionType conversionType,
        PluginProgressUpdatesNotificationService? progressNotifications,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Operation-level cancellation gate. ChunksToStringsAsync, SendChangesetBulk,
        // and NotifyAsync below should each handle cancellation independently,
        // but this is the entry point so a caller passing an already-cancelled
        // token gets a deterministic OperationCanceledException instead of
        // whatever subtask happens to throw first.
        cancellationToken.ThrowIfCancellationRequested();

        // The total count for the whole publish, used in the log lines and notifications. Each
        // chunk's own count adds up toward it.
        var designAppObjectsCount = ChangeResults.CountDesignAppObjects(changeResults);
        using var serializer = new ChunkedChangesSerializer(options, logger);
        var publishedChangesets = new List<PublishedChangeset>();

        // SerializeAndSendChunksAsync serialize-and-send loop bounded by the
        // caller's cancellation token.
        Task? previousSendTask = null;
        var previousChunkId = Guid.Empty;
        var previousChunkSize = 0;
        var overallProgress = 0;

        try
        {
            // The serializer yields chunks lazily, so serialization of later chunks interleaves
            // with sending earlier ones.
            foreach (var (chunk, jsonString, chunkDesignAppObjectsCount) in serializer.Serialize(changeResults, project, cancellationToken, changesetId))
            {
                logger.LogInformation("Chunk {ChangeId}, containing {Count} of {TotalCount} items is serialized.", chunk.ChangesetId, chunkDesignAppObjectsCount, designAppObjectsCount);

                publishedChangesets.Add(chunk);
                // Each chunk is counted in two halves: the floor half on serialization here, the
                // rest once its send completes. For a chunk of 7 objects, 3 is added now and 4
                // later, so the total always reaches the full object count, even for odd sizes.
                overallProgress += chunkDesignAppObjectsCount / 2;
                streamProgressReporter.ReportChangesetPublished(overallProgress, conversionType, ConversionStatus.Success);

                if (previousSendTask != null)
                {
                    // AWAIT completion of the previous send BEFORE starting the
                    // next one. This serializes transport calls and keeps memory
                    // bounded (only current + previous chunk in flight).
                    var awaitedSendTask = previousSendTask;
                    // Cleared before awaiting so that, if this await throws, the cancellation
                    // catch below does not await the same task a second time.
                    previousSendTask = null;
                    await awaitedSendTask;

                    // Adds the remaining half of the previous chunk (size minus its floored half),
                    // so the two steps together sum exactly to that chunk's size.
                    overallProgress += previousChunkSize - previousChunkSize / 2;
                    streamProgressReporter.ReportChangesetPublished(overallProgress, conversionType, ConversionStatus.Success, previousChunkId);

                    if (progressNotifications != null && conversionType == ConversionType.UpdateAsset)
                        await progressNotifications.NotifyAsync(new PluginProgressUpdatesEventArgs(project.ProjectId, assetId, conversionType, designAppObjectsCount, overallProgress, changesetId ?? previousChunkId)).ConfigureAwait(false);
                }

                previousChunkId = chunk.ChangesetId;
                previousChunkSize = chunkDesignAppObjectsCount;
                // The send is started but not awaited here. It overlaps with serializing the next
                // chunk and is only awaited at the top of the next iteration or after the loop, so
                // at most one send is ever in flight.
                previousSendTask = transport.SendChangesetBulk(chunk.ChangesetId, jsonString, project, cancellationToken);
            }

            // The last chunk's send is never awaited inside the loop, so it must be awaited and
            // reported here. Without this step the final chunk would go unreported. When there are
            // no chunks at all, this is skipped.
            if (previousSendTask != null)
            {
                await previousSendTask;
                overallProgress += previousChunkSize - previousChunkSize / 2;
                streamProgressReporter.ReportChangesetPublished(overallProgress, conversionType, ConversionStatus.Success, previousChunkId);

                if (progressNotifications != null && conversionType == ConversionType.UpdateAsset)
                    await progressNotifications.NotifyAsync(new PluginProgressUpdatesEventArgs(project.ProjectId, assetId, conversionType, designAppObjectsCount, overallProgress, changesetId ?? previousChunkId)).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (previousSendTask != null)
        {
            // The chunk loop can be cancelled while a previous chunk's
            // SendChangesetBulk is still running. Drain it before unwinding
            // so we don't leave a transport operation in flight after this
            // method returns. Swallow OCE here: callers of PublishAsync
            // already expect it as the cancellation signal and the original
            // serializer-cancel is the one that surfaces.
            try { await previousSendTask; }
            catch (OperationCanceledException) { /* drain — expected when we just requested cancel */ }
            // Rethrows the original cancellation after draining. This filter matches cancellation
            // only when a send is pending. Any other cancellation falls through to the next
            // handler's filter.
            throw;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
            // Any real failure, or a cancellation the caller did not request (such as a transport
            // timeout), is reported as an Error finish before rethrowing. Caller cancellation
            // skips this, so no finish event is reported for it.
            logger.LogError(ex, "Error publishing changes.");
            streamProgressReporter.ReportPublishingFinished(conversionType, ConversionStatus.Error);
            throw;
        }

        // Success is reported only after every chunk's send has completed.
        streamProgressReporter.ReportPublishingFinished(conversionType, ConversionStatus.Success);

        return publishedChangesets;
    }
}
