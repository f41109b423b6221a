/*
 * Publishes a batch of representable results in two stages. First, one bulk request to the
 * transport reserves a representation id for every mime type. Then each result's data is uploaded
 * to S3 with the post fields for its id. PublishAsync sets the upload concurrency limit and emits
 * the start, finish and error reports, while PublishRepresentationItems hands out the ids by
 * position and starts one upload task per representation. Each task holds a semaphore slot while
 * its upload is retried, and each success advances a shared counter under a static lock, which
 * drives per-item reports and, for Sheets only, numbered progress notifications.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Extensions;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Publishing;

/// <summary>
/// Handles publishing representations to the Zalsavex API and uploading them to S3.
/// </summary>
/// <remarks>
/// This class acts as a workflow orchestration layer above the numerous progress services. 
/// It should not itself communicate directly with the transport layer or streaming layer.
/// </remarks>
internal static class RepresentationsPublisher
{
    /// <summary>
    /// Used when the caller passes zero or a negative maxConcurrentUploads; at most this many S3
    /// uploads then run at once within one PublishAsync call.
    /// </summary>
    private const int DefaultConcurrencyLimit = 20;
    /// <summary>
    /// Static, so progress updates are serialized across every concurrent PublishAsync call in the
    /// process, not only among the uploads of one batch.
    /// </summary>
    private static readonly object updateLock = new();

    /// <summary>
    /// Request a representation session from Zalsavex and upload data for each representation.
    /// </summary>
    public static async Task PublishAsync(
        IEnumerable<IAlmetiaRepresentable> representableResults,
        Guid assetId,
        Guid? changesetId,
        ITransport transport,
        IS3Transport s3Transport,
        IStreamProgressReporter streamProgressReporter,
        DomainProject project,
        ConversionType conversionType,
        int retryAttempts,
        int maxConcurrentUploads,
        PluginProgressUpdatesNotificationService progressNotifications,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // An empty input ends the call before any report, notification or network request, so no
        // started or finished event is emitted for it.
        if (!representableResults.Any())
        {
            return;
        }

        // Initialize concurrency semaphore
        var concurrencyLimit = maxConcurrentUploads > 0 ? maxConcurrentUploads : DefaultConcurrencyLimit;
        // One semaphore per call; every upload task waits on it, so it bounds concurrency for this
        // batch only.
        var uploadSemaphore = new SemaphoreSlim(concurrencyLimit);

        // The outer finally disposes the semaphore however publishing ends, including by
        // cancellation.
        try
        {
            // Used as the denominator of every Sheets progress notification and in the started
            // report; for results with quantities 2 and 3 it is 5.
            var totalRepresentations = representableResults.Sum(r => r.RepresentationsQuantity);
            // Sheets progress starts at 0 of the total; other conversion types get no numbered
            // notifications here or in UpdateProgress.
            if (progressNotifications != null && conversionType == ConversionType.Sheets)
            {
                await progressNotifications.NotifyAsync(new PluginProgressUpdatesEventArgs(project.ProjectId, assetId, conversionType, totalRepresentations, 0, changesetId)).ConfigureAwait(false);
            }

            streamProgressReporter.ReportRepresentationsPublishingStarted(totalRepresentations, conversionType);
            try
            {
                await PublishRepresentationItems(
                    representableResults,
                    transport,
                    s3Transport,
                    streamProgressReporter,
                    project,
                    conversionType,
                    retryAttempts,
                    uploadSemaphore,
                    logger,
                    progressNotifications,
                    assetId,
                    totalRepresentations,
                    changesetId,
                    cancellationToken);

                // Reached only after every upload task has succeeded; one failed upload skips this
                // and lands in a catch below.
                streamProgressReporter.ReportRepresentationsPublishingFinished(conversionType, ConversionStatus.Success);
            }
            catch (HttpRequestException ex)
            {
                // HTTP failures are caught first, so they are logged, reported as errors and
                // wrapped even when cancellation was requested.
                logger.LogError(ex, "Error publishing representations.");
                streamProgressReporter.ReportRepresentationsPublishingFinished(conversionType, ConversionStatus.Error);
                // The original exception stays as the inner exception, while callers see a
                // publishing-specific type.
                throw new PublishRepresentationHttpException(ex.Message, ex);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // Log unexpected errors only - user cancellations are expected
                logger.LogError(ex, "Error publishing representations.");
                // Cancellation skips this branch, whether it arrives as an
                // OperationCanceledException or as any exception raised after the token was
                // cancelled, so it gets neither a log entry nor an error finished report.
                streamProgressReporter.ReportRepresentationsPublishingFinished(conversionType, ConversionStatus.Error);
                // Rethrown with throw; so the original stack trace is kept.
                throw;
            }
        }
        finally
        {
            // All upload tasks have finished by now, because Task.WhenAll completes only after
            // every task ends, so nothing still holds or waits on the semaphore.
            uploadSemaphore?.Dispose();
        }
    }

    /// <summary>
    /// Orchestrates the request and upload logic for multiple representable operations.
    /// </summary>
    private static async Task PublishRepresentationItems(IEnumerable<IAlmetiaRepresentable> representableResults,
                                                        ITransport transport,
                                                        IS3Transport s3Transport,
                                                        IStreamProgressReporter streamProgressReporter,
                                                        DomainProject project,
                                                        ConversionType conversionType,
                                                        int retryAttempts,
                                                        SemaphoreSlim uploadSemaphore,
                                                        ILogger logger,
                                                        PluginProgressUpdatesNotificationService progressNotifications,
                                                        Guid assetId,
                                                        int totalRepresentations,
                                                        Guid? changesetId,
                                                        CancellationToken cancellationToken)
    {
        // Pass over the data to request representations from Zalsavex
        RepresentationBulkResponse response;
        try
        {
            // Mime types are flattened in input order, one per requested representation; the
            // response ids are later matched back to the results by this same order.
            var mimeTypes = representableResults.SelectMany(r => r.MimeTypes).ToList();
            streamProgressReporter.ReportRepresentationsRequesting(mimeTypes.Count, conversionType);
            // A single bulk request whose response supplies both the ids and the presigned post
            // data used by every upload.
            response = await transport.CreateRepresentations(project, mimeTypes, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Log unexpected errors only - user cancellations are expected
            logger.LogError(ex, "Failed to request representations from Zalsavex.");
            // The filter logs any failure except an OperationCanceledException thrown after
            // cancellation was requested; both cases are rethrown unchanged.
            throw;
        }

        // Running offset into the response's id sequence, advanced by each result's quantity.
        var k = 0;
        // Allocate the representations to the bake results
        var representationIds = response.Representations.Select(r => r.RepresentationId);
        var representations = new List<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>();
        foreach (var r in representableResults)
        {
            // Check cancellation before processing each item
            cancellationToken.ThrowIfCancellationRequested();

            // Assignment is purely positional: with quantities 2 then 3, the first result gets ids
            // 0 and 1 and the second gets ids 2 to 4, with k going 0, 2, 5. Skip and Take give a
            // shorter or empty slice if the response holds fewer ids than requested.
            var ids = representationIds.Skip(k).Take(r.RepresentationsQuantity);
            // Each result pairs its ids with the bytes to upload for each one, and the pairs are
            // collected for the upload stage.
            representations.AddRange(r.ApplyRepresentationIds(ids));
            k += r.RepresentationsQuantity;
        }

        // One shared instance per batch, so the completion count starts at 0 for each call. All
        // upload tasks are created at once below, and the semaphore alone throttles how many run.
        var uploadProgress = new UploadProgressState();

        // Upload the data to S3
        await Task.WhenAll(
            representations.Select(r => UploadRepresentationWithSemaphore(
                response,
                r.Key,
                r.Value,
                streamProgressReporter,
                conversionType,
                retryAttempts,
                uploadSemaphore,  // Pass semaphore
                uploadProgress,
                s3Transport,
                logger,
                progressNotifications,
                project,
                assetId,
                totalRepresentations,
                changesetId,
                cancellationToken)));
    }

    /// <summary>
    /// Uploads a single representation with concurrency control via semaphore.
    /// </summary>
    private static async Task UploadRepresentationWithSemaphore(
        RepresentationBulkResponse response,
        DomainRepresentation representation,
        ReadOnlySequence<byte> data,
        IStreamProgressReporter streamProgressReporter,
        ConversionType conversionType,
        int retryAttempts,
        SemaphoreSlim uploadSemaphore,
        UploadProgressState uploadProgress,
        IS3Transport s3Transport,
        ILogger logger,
        PluginProgressUpdatesNotificationService progressNotifications,
        DomainProject project,
        Guid assetId,
        int totalRepresentations,
        Guid? changesetId,
        CancellationToken cancellationToken)
    {
        // Wait for available slot in semaphore before starting upload
        await uploadSemaphore.WaitAsync(cancellationToken);
        // The try begins only after a slot is acquired, so a wait cancelled by the token throws
        // without calling Release, which keeps the semaphore count correct.
        try
        {
            // Upload with existing logic (includes retry)
            await UploadRepresentation(
                response,
                representation,
                data,
                streamProgressReporter,
                conversionType,
                retryAttempts,
                uploadProgress,
                s3Transport,
                progressNotifications,
                project,
                assetId,
                totalRepresentations,
                changesetId,
                logger,
                cancellationToken);
        }
        finally
        {
            // Always release the semaphore slot, even if upload fails
            uploadSemaphore.Release();
        }
    }

    /// <summary>
    /// Uploads a representation using the same framework as Xfeeder.
    /// </summary>
    private static async Task UploadRepresentation(RepresentationBulkResponse response,
                                                DomainRepresentation representation,
                                                ReadOnlySequence<byte> data,
                                                IStreamProgressReporter streamProgressReporter,
                                                ConversionType conversionType,
                                                int retryAttempts,
                                                UploadProgressState uploadProgress,
                                                IS3Transport s3Transport,
                                                PluginProgressUpdatesNotificationService progressNotifications,
                                                DomainProject project,
                                                Guid assetId,
                                                int totalRepresentations,
                                                Guid? changesetId,
                                                ILogger logger,
                                                CancellationToken cancellationToken)
    {
        // This Guid selects the representation's own post fields from the bulk response and
        // identifies it in the progress report.
        var id = representation.ProcessingPath.RepresentationId.Id;

        // On intermittent errors (e.g., network errors), try a few times with an exponential backoff.
        await RetryAndObserve.Policy(retryAttempts, attempt =>
        {
            // Runs for each failed attempt, logging the attempt number before returning the wait
            // that precedes the next try.
            logger.LogError("Attempt {attempt}: Failed to upload representation section {Id}", attempt, id);
            // The delay doubles with each attempt and is measured in milliseconds: attempt 1 waits
            // 2 ms and attempt 3 waits 8 ms.
            return TimeSpan.FromMilliseconds(Math.Pow(2, attempt));
            // If any exception is thrown more than once then allow it to bubble up
        }).ExecuteAsync(async c =>
        {
            // Each upload combines the shared presigned URI and data form fields with this
            // representation's own post fields and its bytes.
            await s3Transport.UploadRepresentation(
                response.PresignedPost.Uri,
                response.RepresentationPostFields[id],
                response.PresignedPost.DataFormFields,
                data,
                cancellationToken);
            return Task.CompletedTask;
        }, cancellationToken);

        // Progress is recorded only after the retried upload succeeds. A failed upload leaves the
        // counter untouched, and its exception propagates to Task.WhenAll.
        await UpdateProgress(streamProgressReporter, uploadProgress, id, conversionType, ConversionStatus.Success, progressNotifications, project, assetId, totalRepresentations, changesetId);
    }

    /// <summary>
    /// Encapsulate progress update when publishing representations.
    /// </summary>
    private static async Task UpdateProgress(IStreamProgressReporter streamProgressReporter,
                                            UploadProgressState uploadProgress,
                                            Guid id,
                                            ConversionType conversionType,
                                            ConversionStatus conversionStatus,
                                            PluginProgressUpdatesNotificationService progressNotifications,
                                            DomainProject project,
                                            Guid assetId,
                                            int totalRepresentations,
                                            Guid? changesetId)
    {
        // Holds the notification task started inside the lock so it can be awaited after the lock
        // is released, since C# does not allow await inside a lock block.
        Task t = null;
        lock (updateLock)
        {
            // Computed before the increment: in a batch of 5, the first completion gives progress
            // 1 and reports index 0, and Math.Min keeps progress from exceeding the total.
            var progress = Math.Min(uploadProgress.UploadIndex + 1, totalRepresentations);
            // The post-increment passes the current index and then advances it, so each completion
            // gets a distinct index in completion order rather than input order.
            streamProgressReporter.ReportRepresentationPublished(uploadProgress.UploadIndex++, id, conversionType, conversionStatus);
            if (conversionType == ConversionType.Sheets)
            {
                // Started under the lock so notifications begin in counter order; with no
                // notification service, t stays null and nothing is awaited.
                t = progressNotifications?.NotifyAsync(new PluginProgressUpdatesEventArgs(project.ProjectId, assetId, conversionType, totalRepresentations, progress, changesetId));
            }
        }
        if (t != null)
        {
            await t.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reference type to allow for dynamic state updates on shared object across different 
    /// representation upload tasks.
    /// </summary>
    private sealed class UploadProgressState
    {
        /// <summary>
        /// Current upload index.
        /// </summary>
        public int UploadIndex;
    }
}
