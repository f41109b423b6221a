/*
 * Publishes binary representations in two phases. First it asks the transport to create one
 * representation per MIME type across all results in a single bulk request. Then it hands the
 * returned ids back to each result by position and uploads every resulting payload to a presigned
 * S3 POST target. Uploads run concurrently, capped by a semaphore, and each one retries on
 * failure. Each finished upload advances a shared counter under a static lock, which drives
 * per-item progress reports and, for sheet conversions, external notifications. PublishAsync
 * brackets all of this with started and finished reports and wraps HTTP failures in a publishing
 * exception.
 */
using System.Buffers;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Publishing;

/// <summary>
/// Uploads representations for a set of results. Used during the non-streaming
/// (HTTP versioning) publish flow.
/// </summary>
internal static class RepresentationsPublisher
{
    /// <summary>
    /// Used when the caller passes zero or a negative maxConcurrentUploads.
    /// </summary>
    private const int DefaultConcurrencyLimit = 20;
    /// <summary>
    /// Static, so progress updates are serialized across every concurrent PublishAsync call in the
    /// process, not only within one call's uploads.
    /// </summary>
    private static readonly object updateLock = new();

    /// <summary>
    /// Mutable counter shared by reference among all upload tasks of one publish; it is read and
    /// incremented only while updateLock is held.
    /// </summary>
    private sealed class UploadProgressState
    {
        /// <summary>
        /// Number of uploads that have reported so far, whether they succeeded or failed; its value
        /// before the increment becomes the reported index.
        /// </summary>
        public int UploadIndex;
    }
    
    /// <summary>
    /// Publishes representations for the given representable results.
    /// </summary>
    /// <param name="representableResults">The results to publish representations for.</param>
    /// <param name="assetId">The asset identifier.</param>
    /// <param name="changesetId">The changeset identifier (optional).</param>
    /// <param name="transport">The transport for creating representations.</param>
    /// <param name="s3Transport">The S3 transport for uploading data.</param>
    /// <param name="streamProgressReporter">The progress reporter.</param>
    /// <param name="project">The Zalsavex project.</param>
    /// <param name="conversionType">The conversion type.</param>
    /// <param name="retryAttempts">The number of retry attempts for S3 upload.</param>
    /// <param name="maxConcurrentUploads">Maximum concurrent S3 uploads (default: 20).</param>
    /// <param name="cancellationToken">The cancellation token.</param>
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
        PluginProgressUpdatesNotificationService? progressNotifications,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Returns without any progress report when there is nothing to publish; the sequence is
        // enumerated again below, so it must yield the same items in the same order every time.
        if (!representableResults.Any())
        {
            return;
        }

        // Owned by this call and disposed when it returns; Task.WhenAll below waits for every
        // upload first, so no task releases it afterwards.
        using var uploadSemaphore = new SemaphoreSlim(
            maxConcurrentUploads > 0 ? maxConcurrentUploads : DefaultConcurrencyLimit);

        // Total expected uploads: results with 2 and 3 representations give 5. This is the
        // progress total and the cap for the notified index.
        var representationsCount = representableResults.Sum(r => r.RepresentationsQuantity);
        
        // Only sheet conversions send external notifications; this first one reports zero of the
        // total as completed.
        if (progressNotifications is not null && conversionType == ConversionType.Sheets)
        {
            await progressNotifications
                .NotifyAsync(new PluginProgressUpdatesEventArgs(
                    project.ProjectId, assetId, conversionType, representationsCount, 0, changesetId))
                .ConfigureAwait(false);
        }
        
        streamProgressReporter.ReportRepresentationsPublishingStarted(representationsCount, conversionType);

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
                representationsCount,
                changesetId,
                cancellationToken);

            // Reached only when every upload succeeded, because awaiting Task.WhenAll rethrows if
            // any upload failed.
            streamProgressReporter.ReportRepresentationsPublishingFinished(conversionType, ConversionStatus.Success);
        }
        catch (HttpRequestException httpEx)
        {
            // HTTP failures are reported as an error and rethrown as
            // PublishRepresentationHttpException, with the original exception kept as the inner
            // exception.
            logger.LogError(httpEx, "Error publishing representations.");
            streamProgressReporter.ReportRepresentationsPublishingFinished(conversionType, ConversionStatus.Error);
            throw new PublishRepresentationHttpException(httpEx.Message, httpEx);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Handles any other failure, including a cancellation not caused by this token; a
            // cancellation from this token skips both handlers and propagates with no finished
            // report.
            logger.LogError(ex, "Error publishing representations.");
            streamProgressReporter.ReportRepresentationsPublishingFinished(conversionType, ConversionStatus.Error);
            throw;
        }
    }
    
    /// <summary>
    /// Requests all representation ids in one bulk call, gives them out to the results by position,
    /// then starts every upload and waits for all of them.
    /// </summary>
    private static async Task PublishRepresentationItems(
        IEnumerable<IAlmetiaRepresentable> representableResults,
        ITransport transport,
        IS3Transport s3Transport,
        IStreamProgressReporter streamProgressReporter,
        DomainProject project,
        ConversionType conversionType,
        int retryAttempts,
        SemaphoreSlim uploadSemaphore,
        ILogger logger,
        PluginProgressUpdatesNotificationService? progressNotifications,
        Guid assetId,
        int totalRepresentations,
        Guid? changesetId,
        CancellationToken cancellationToken)
    {
        // Declared outside the try so the response stays usable after the request block.
        Almetia.Core.Serialization.Json.REST.RepresentationBulkCreateResponse response;
        try
        {
            // One entry per representation, flattened in result order; assigning ids by position
            // below assumes the response lists its ids in this same order.
            var mimeTypes = representableResults
                .SelectMany(r => r.MimeTypes)
                .ToList();
            
            streamProgressReporter.ReportRepresentationsRequesting(mimeTypes.Count, conversionType);
            response = await transport.CreateRepresentations(project, mimeTypes, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Logs and rethrows, so PublishAsync's handlers still send the error finished report.
            logger.LogError(ex, "Failed to request representations from Zalsavex.");
            throw;
        }
        
        // Assign representation IDs from the API response to the corresponding representations
        var assignedCount = 0;
        // Lazy, and re-enumerated by Skip/Take for each result; a representation with no id yields
        // Guid.Empty instead of throwing.
        var representationIds = response.Representations.Select(r => r.RepresentationId.GetValueOrDefault());
        
        var uploadTasks = new List<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>();

        foreach (var representableResult in representableResults)
        {
            // Checked per result, so a cancellation here stops everything before any upload
            // starts.
            cancellationToken.ThrowIfCancellationRequested();
            // Positional slicing: with quantities 2 and 3, the first result gets ids 0–1 and the
            // second ids 2–4; if the response has fewer ids, Take simply yields fewer.
            var idsForRepresentable = representationIds
                .Skip(assignedCount)
                .Take(representableResult.RepresentationsQuantity);
            // Each returned pair holds a representation, now carrying its id, and the bytes to
            // upload for it.
            uploadTasks.AddRange(representableResult.ApplyRepresentationIds(idsForRepresentable));
            assignedCount += representableResult.RepresentationsQuantity;
        }

        // Upload all representations with concurrency limit
        var uploadProgress = new UploadProgressState();
        
        // Creates one task per payload at once; the semaphore, not the task count, limits how many
        // upload at the same time. WhenAll waits for every task even after one fails, then
        // rethrows.
        await Task.WhenAll(
            uploadTasks.Select(r => UploadRepresentationWithSemaphore(
                response, r.Key, r.Value,
                streamProgressReporter, conversionType, retryAttempts,
                uploadSemaphore,
                uploadProgress,
                s3Transport,
                logger,
                progressNotifications,
                project,
                assetId,
                totalRepresentations,
                changesetId,
                cancellationToken))
        );
    }

    /// <summary>
    /// Holds a semaphore slot for the whole upload, retries included, and always releases it, so a
    /// failed upload frees its slot for the next one.
    /// </summary>
    private static async Task UploadRepresentationWithSemaphore(
        Almetia.Core.Serialization.Json.REST.RepresentationBulkCreateResponse response,
        DomainRepresentation representation,
        ReadOnlySequence<byte> data,
        IStreamProgressReporter streamProgressReporter,
        ConversionType conversionType,
        int retryAttempts,
        SemaphoreSlim uploadSemaphore,
        UploadProgressState uploadProgress,
        IS3Transport s3Transport,
        ILogger logger,
        PluginProgressUpdatesNotificationService? progressNotifications,
        DomainProject project,
        Guid assetId,
        int totalRepresentations,
        Guid? changesetId,
        CancellationToken cancellationToken)
    {
        // If cancellation happens while waiting, WaitAsync throws before the try, so a slot that
        // was never taken is not released.
        await uploadSemaphore.WaitAsync(cancellationToken);
        try
        {
            await UploadRepresentation(
                response, representation, data, streamProgressReporter,
                conversionType, retryAttempts, uploadProgress,
                s3Transport, progressNotifications, project, assetId,
                totalRepresentations, changesetId,
                logger, cancellationToken);
        }
        finally
        {
            uploadSemaphore.Release();
        }
    }

    /// <summary>
    /// Uploads one payload with retries, then reports success or failure through UpdateProgress;
    /// failures are rethrown after they are reported.
    /// </summary>
    private static async Task UploadRepresentation(
        Almetia.Core.Serialization.Json.REST.RepresentationBulkCreateResponse response,
        DomainRepresentation representation,
        ReadOnlySequence<byte> data,
        IStreamProgressReporter streamProgressReporter,
        ConversionType conversionType,
        int retryAttempts,
        UploadProgressState uploadProgress,
        IS3Transport s3Transport,
        PluginProgressUpdatesNotificationService? progressNotifications,
        DomainProject project,
        Guid assetId,
        int totalRepresentations,
        Guid? changesetId,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Skips the upload if cancellation was requested while this task waited for a slot.
        cancellationToken.ThrowIfCancellationRequested();
        var representationId = representation.RepresentationId;
        try
        {
            // The retry policy is built from PowerRetryDelayProvider(2) and retryAttempts, with no
            // overall timeout.
            await TaskUtilities.RunWithRetriesAndTimeout(new RetryPolicy(new PowerRetryDelayProvider(2), retryAttempts),
                Timeout.InfiniteTimeSpan,
                async _ =>
                {
                    // Every upload posts to the same presigned URL with the shared form fields;
                    // only the per-representation fields, looked up by id, differ.
                    await s3Transport.UploadRepresentation(response.PresignedPost.Uri.ToString(),
                        response.RepresentationPostFields[representationId],
                        response.PresignedPost.DataFormFields, data, cancellationToken);
                    return Task.CompletedTask;
                }, cancellationToken, logger);
            
            await UpdateProgress(streamProgressReporter, uploadProgress, representationId, conversionType,
                ConversionStatus.Success, progressNotifications, project, assetId, totalRepresentations, changesetId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Failures also advance the counter, so the reported indexes cover every attempted
            // upload.
            await UpdateProgress(streamProgressReporter, uploadProgress, representationId, conversionType,
                ConversionStatus.Error, progressNotifications, project, assetId, totalRepresentations, changesetId);
            
            throw;
        }
    }

    /// <summary>
    /// Updates progress state atomically, using a lock to prevent race conditions
    /// when multiple representations are uploaded concurrently.
    /// </summary>
    private static async Task UpdateProgress(
        IStreamProgressReporter streamProgressReporter,
        UploadProgressState uploadProgress,
        Guid representationId,
        ConversionType conversionType,
        ConversionStatus conversionStatus,
        PluginProgressUpdatesNotificationService? progressNotifications,
        DomainProject project,
        Guid assetId,
        int totalRepresentations,
        Guid? changesetId)
    {
        int currentIndex;
        Task? notifyAnnotationsTask = null;

        lock (updateLock)
        {
            // One-based count after this update, capped at the total. With a total of 5 and
            // UploadIndex at 2, the reporter gets index 2, the notification gets 3, and
            // UploadIndex becomes 3.
            currentIndex = Math.Min(uploadProgress.UploadIndex + 1, totalRepresentations);
            streamProgressReporter.ReportRepresentationPublished(
                uploadProgress.UploadIndex++,
                representationId,
                conversionType,
                conversionStatus);
        
            // NotifyAsync is called inside the lock, so notifications start in counter order; with
            // no notification service the task stays null and nothing is awaited.
            if (conversionType == ConversionType.Sheets)
            {
                notifyAnnotationsTask = progressNotifications?.NotifyAsync(new PluginProgressUpdatesEventArgs(
                    project.ProjectId, assetId, conversionType, totalRepresentations, currentIndex, changesetId));
            }
        }
        
        // Await the network call outside the lock to avoid blocking other threads.
        if (notifyAnnotationsTask is not null)
        {
            await notifyAnnotationsTask.ConfigureAwait(false);
        }
    }
}
