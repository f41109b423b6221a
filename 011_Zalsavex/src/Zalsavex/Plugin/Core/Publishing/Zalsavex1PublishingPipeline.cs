/*
 * Publishes one asset's change results in three stages: representations first, then change sets in
 * chunks, then artifacts built from the change sets the chunk stage returns. Each stage is a
 * static publisher that receives the collaborators this pipeline keeps from its constructor. A
 * correlation id, created only when a notification service is present, is passed to the first two
 * stages so their progress notifications share it. Publishing start is reported before any stage
 * runs; if a stage fails, an error finish is reported and the exception is rethrown.
 */
namespace Zalsavex.Plugin.Core.Publishing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Events;
    using Models.Domain;
    using Options;
    using Progress;
    using Streaming;
    using Streaming.Results;
    using Transport;

    using Microsoft.Extensions.Logging;

    class Zalsavex1PublishingPipeline : IPublishingPipeline
    {
        public Zalsavex1PublishingPipeline(
            DomainProject project,
            ConversionType conversionType,
            ITransport transport,
            IS3Transport s3Transport,
            IStreamProgressReporter streamProgressReporter,
            PluginProgressUpdatesNotificationService? progressNotifications,
            CorePluginOptions options,
            ILogger logger)
        {
            this.project = project;
            this.conversionType = conversionType;
            this.transport = transport;
            this.s3Transport = s3Transport;
            this.streamProgressReporter = streamProgressReporter;
            this.progressNotifications = progressNotifications;
            this.options = options;
            this.logger = logger;
        }

        public async Task<PublishResult> PublishAsync(
            IEnumerable<ChangeResult> changeResults,
            Guid assetId,
            CancellationToken cancellationToken)
        {
            // Materializes the sequence once, because it is checked, counted, filtered and passed
            // whole to several stages; a lazy source would otherwise be enumerated again each
            // time.
            var changes = changeResults.ToList();

            // Returns before reporting any start, so an empty or non-publishable batch raises no
            // progress events.
            if (!ChangeResults.HasPublishableChanges(changes))
            {
                return PublishResult.NothingToPublish;
            }

            try
            {
                var designAppObjectCount = ChangeResults.CountDesignAppObjects(changes);

                streamProgressReporter.ReportPublishingStarted(changes.Count, designAppObjectCount, conversionType);

                // With no notification service the id stays null, and every stage receives null
                // instead of an id.
                var correlationId = progressNotifications is null ? (Guid?)null : Guid.NewGuid();

                // Only ToMsc conversions send this up-front notification, which passes the design
                // app object count and a count of zero.
                if (progressNotifications != null && conversionType == ConversionType.ToMsc)
                {
                    await progressNotifications.NotifyAsync(new PluginProgressUpdatesEventArgs(
                        project.ProjectId,
                        assetId,
                        conversionType,
                        designAppObjectCount,
                        0,
                        correlationId)).ConfigureAwait(false);
                }

                // Only the representable subset of changes goes to this stage. The retry option is
                // cast to int here, and uploads run with at most the configured number in
                // parallel.
                await RepresentationsPublisher.PublishAsync(
                    ChangeResults.GetRepresentables(changes),
                    assetId,
                    correlationId,
                    transport,
                    s3Transport,
                    streamProgressReporter,
                    project,
                    conversionType,
                    (int)options.PublishRepresentationsRetryAttempts,
                    options.MaxConcurrentRepresentationUploads,
                    progressNotifications,
                    logger,
                    cancellationToken).ConfigureAwait(false);

                // The change sets returned here feed both the artifacts stage and the final
                // result.
                var publishedChangesets = await ChunkedChangesPublisher.PublishAsync(
                    changes,
                    assetId,
                    correlationId,
                    transport,
                    streamProgressReporter,
                    options,
                    project,
                    conversionType,
                    progressNotifications,
                    logger,
                    cancellationToken).ConfigureAwait(false);

                await ArtifactsPublisher.PublishAsync(
                    publishedChangesets,
                    transport,
                    project,
                    logger,
                    cancellationToken).ConfigureAwait(false);

                return new PublishResult(true, false, changes, publishedChangesets);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // The filter skips cancellation caused by this call's own token, so a requested
                // cancel propagates without this log or error status. An
                // OperationCanceledException raised while the token is not cancelled is still
                // handled here as an error.
                logger.LogError(ex, "Error publishing.");
                streamProgressReporter.ReportPublishingFinished(conversionType, ConversionStatus.Error);
                // A bare throw keeps the original stack trace for callers.
                throw;
            }
        }

        readonly DomainProject project;

        readonly ConversionType conversionType;

        readonly ITransport transport;

        readonly IS3Transport s3Transport;

        readonly IStreamProgressReporter streamProgressReporter;

        /// <summary>
        /// Null turns off both the notifications and the correlation id.
        /// </summary>
        readonly PluginProgressUpdatesNotificationService? progressNotifications;

        readonly CorePluginOptions options;

        readonly ILogger logger;
    }
}
