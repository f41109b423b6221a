using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Events;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Publishing;

/// <summary>
/// Publish pipeline for Zalsavex 1 (3.1 and earlier) backends. Preserves the
/// pre-extraction <c>StreamOptimizedChangesAsync</c> flow exactly: resources →
/// chunks → finish, with the same event ordering and the same cancellation
/// semantics.
/// </summary>
internal class Zalsavex1PublishingPipeline(
    DomainProject project,
    ConversionType conversionType,
    ITransport transport,
    IS3Transport? s3Transport,
    IStreamProgressReporter streamProgressReporter,
    PluginProgressUpdatesNotificationService? progressNotifications,
    CorePluginOptions options,
    ILogger logger) : IPublishingPipeline
{
    public async Task<PublishResult> PublishAsync(IEnumerable<ChangeResult> changeResults, Guid assetId, CancellationToken cancellationToken)
    {
        var changeResultsList = changeResults.ToList();

        // Preserves the same-shape early return: return PublishResult.
        // NothingToPublish immediately and never report started/finished.
        if (!ChangeResults.HasPublishableChanges(changeResultsList))
            return PublishResult.NothingToPublish;

        try
        {
            var designAppObjectsCount = ChangeResults.CountDesignAppObjects(changeResultsList);
            streamProgressReporter.ReportPublishingStarted(changeResultsList.Count, designAppObjectsCount, conversionType);

            // Create a single changeset ID that will be shared between all chunks and asset instances Plugin.Progress.Updates messages
            // This allows Dashboard to track publishing progress by grouping messages with the same ChangesetId
            var changesetId = progressNotifications != null ? Guid.NewGuid() : (Guid?)null;

            // The initial zero-progress notification, sent for UpdateAsset only, to match the
            // per-chunk notifications.
            if (progressNotifications != null && conversionType == ConversionType.UpdateAsset)
                await progressNotifications.NotifyAsync(new PluginProgressUpdatesEventArgs(project.ProjectId, assetId, conversionType, designAppObjectsCount, 0, changesetId)).ConfigureAwait(false);

            // CancellationToken plumbing: pass the original caller-supplied
            // token straight through to each phase (no fusion). This makes
            // caller OperationCanceledException unambiguous downstream.
            await RepresentationsPublisher.PublishAsync(ChangeResults.GetRepresentables(changeResultsList), assetId, changesetId, transport, s3Transport, streamProgressReporter, project, conversionType, (int)options.PublishRepresentationsRetryAttempts, options.MaxConcurrentRepresentationUploads, progressNotifications, logger, cancellationToken);

            // Chunked serialize-and-send. Catch arm is in the pipeline: fires the
            // Error progress event then rethrows so the orchestrator can preserve
            // the existing contract for callers parsing that exception.
            var publishedChangesets = await ChunkedChangesPublisher.PublishAsync(changeResultsList, assetId, changesetId, transport, streamProgressReporter, options, project, conversionType, progressNotifications, logger, cancellationToken);

            // Runs only after every chunk's send has completed, using the changesets returned from
            // that step.
            await ArtifactsPublisher.PublishAsync(publishedChangesets, transport, project, logger, cancellationToken);

            return new PublishResult(true, false, changeResultsList, publishedChangesets);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
            logger.LogError(ex, "Error publishing.");
            streamProgressReporter.ReportPublishingFinished(conversionType, ConversionStatus.Error);
            throw;
        }
    }
}
