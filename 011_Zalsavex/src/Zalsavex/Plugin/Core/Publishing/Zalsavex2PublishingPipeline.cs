/*
 * Publishes converted change results one model at a time. PublishAsync groups the results per
 * model asset and works through the groups as a queue. For each group it first uploads any Almetia
 * representations, then streams the group's objects as changesets through the transport. The
 * changeset version each publish returns is written back to the model asset and to asset instances
 * in still-queued groups that reference that model, so later groups send the updated version.
 * Progress goes to the stream reporter at start, after every batch as a running total, and at the
 * end with a success or error status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Publishing
{
    /// <summary>
    /// Holds one project, conversion type and set of transports for its lifetime; PublishAsync
    /// keeps its working state in locals and changes only the domain objects it is given.
    /// </summary>
    internal class Zalsavex2PublishingPipeline : IPublishingPipeline
    {
        private readonly DomainProject project;
        private readonly ConversionType conversionType;
        private readonly ITransport transport;
        private readonly IS3Transport s3Transport;
        private readonly IStreamProgressReporter streamProgressReporter;
        private readonly CorePluginOptions options;
        private readonly ILogger logger;

        public Zalsavex2PublishingPipeline(
            DomainProject project,
            ConversionType conversionType,
            ITransport transport,
            IS3Transport s3Transport,
            IStreamProgressReporter streamProgressReporter,
            CorePluginOptions options,
            ILogger logger)
        {
            this.project = project;
            this.conversionType = conversionType;
            this.transport = transport;
            this.s3Transport = s3Transport;
            this.streamProgressReporter = streamProgressReporter;
            this.options = options;
            this.logger = logger;
        }

        public async Task<PublishResult> PublishAsync(
            IEnumerable<ChangeResult> changeResults,
            Guid assetId,
            CancellationToken cancellationToken)
        {
            // The input is materialized once so the publishable check and the grouping work on the
            // same list.
            var results = changeResults.ToList();
            if (!ChangeResults.HasPublishableChanges(results))
            {
                // Returning here skips all progress reporting, so no started or finished event is
                // emitted for input with nothing to publish.
                return PublishResult.NothingToPublish;
            }

            streamProgressReporter.ReportPublishingStarted(
                results.Count,
                ChangeResults.CountDesignAppObjects(changeResults),
                conversionType);

            try
            {
                var groups = ModelPublishGrouper.GroupByModelDeepestFirst(results);

                // Groups are dequeued in the order groups.Values yields them; the queue doubles as
                // the set of not-yet-published groups whose instances receive version updates.
                var queue = new Queue<ModelPublishGrouper.ModelPublishGroup>(groups.Values);

                // Models across all groups (updated in place on ChangesetVersion)
                var modelAssets = groups.Values
                    .Select(g => g.ModelAsset)
                    .OfType<DomainThreeDModelDynamicAsset>();

                var publishedChangesets = new List<PublishedChangeset>();
                int overallProgress = 0;

                // Local function passed to the transport as the per-batch callback; it adds each
                // batch's count to the captured overallProgress and reports the cumulative total,
                // so batches of 3 and then 5 objects report 3 and then 8, carried across all
                // groups.
                void ReportBatch(int designAppObjectsWritten)
                {
                    overallProgress += designAppObjectsWritten;
                    streamProgressReporter.ReportChangesetPublished(overallProgress, conversionType, ConversionStatus.Success);
                }

                while (queue.Count > 0)
                {
                    var group = queue.Dequeue();
                    var groupedChanges = group.ChangeResults;
                    // Groups with no changes or no model asset are skipped entirely: nothing is
                    // sent, no version is updated and no PublishedChangeset is recorded for them.
                    if (groupedChanges.Count < 1) continue;
                    if (group.ModelAsset == null) continue;

                    // Separate out any almetia representable objects from the change list
                    var changesWithAlmetiaRepresentation = groupedChanges.Select(x => x.ConversionResult).OfType<IAlmetiaRepresentable>();

                    // The deferred OfType query is enumerated here and again by the publisher,
                    // each time re-filtering the group's list.
                    var hasRepresentations = changesWithAlmetiaRepresentation.Any();
                    // Representations are uploaded before the group's changeset stream, with the
                    // configured retry count and upload concurrency; an exception here reaches the
                    // handlers below and stops the remaining groups.
                    await RepresentationsPublisher.PublishAsync(
                        changesWithAlmetiaRepresentation,
                        assetId,
                        null,
                        transport,
                        s3Transport,
                        streamProgressReporter,
                        project,
                        conversionType,
                        (int)options.PublishRepresentationsRetryAttempts,
                        options.MaxConcurrentRepresentationUploads,
                        null,
                        logger,
                        cancellationToken);

                    // Emit elements change progress with existing counter
                    if (hasRepresentations)
                    {
                        // overallProgress is unchanged at this point, so this only repeats the
                        // current total after the representation upload.
                        streamProgressReporter.ReportChangesetPublished(overallProgress, conversionType, ConversionStatus.Success);
                    }

                    var modelId = group.ModelAsset.ObjectId;
                    // The asset's current ChangesetVersion is the starting version for this
                    // group's streams; an earlier group's publish may already have raised it
                    // through UpdateModelChangesetVersion.
                    var maxKnownVersion = group.ModelAsset.ChangesetVersion;

                    logger.LogDebug(
                        "Publishing model {ModelId} with maxKnownVersion {MaxKnownVersion} from model asset ChangesetVersion.",
                        modelId,
                        maxKnownVersion);

                    // modelAssets is a deferred query, so the transport sees each group's
                    // ModelAsset as it is when enumerated; the returned version is the last one
                    // the sends produced.
                    var version = await PublishChanges(
                    groupedChanges,
                    modelAssets,
                    modelId,
                    maxKnownVersion,
                    ReportBatch, // tells the pipeline how many design app objs were written
                    cancellationToken);

                    // One history entry per processed group, holding one DomainChange per
                    // converted object.
                    publishedChangesets.Add(new PublishedChangeset(modelId, version, ToDomainChanges(groupedChanges)));

                    // Update the model and all in-scope instances to the returned version
                    group.ModelAsset.ChangesetVersion = version;
                    // With an empty model id only this group's asset gets the new version; no
                    // instances or other model assets are matched.
                    if (modelId != Guid.Empty)
                    {
                        // Only groups still in the queue are touched, so instances in groups
                        // already published keep the version they were sent with.
                        UpdateModelVersionInInstances(queue, modelId, version);
                        UpdateModelChangesetVersion(modelAssets, modelId, version);
                    }
                }

                streamProgressReporter.ReportPublishingFinished(conversionType, ConversionStatus.Success);
                return new PublishResult(true, true, results, publishedChangesets);
            }
            catch (ChangesetResponseErrorException)
            {
                // Changeset response errors propagate without the error log and the error finished
                // event that the general handler emits.
                throw;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                // The filter lets an OperationCanceledException pass unlogged only when this
                // method's token requested cancellation; any other exception, including
                // cancellation from another token, is logged and reported as an error before being
                // rethrown.
                logger.LogError(ex, "Error publishing.");
                streamProgressReporter.ReportPublishingFinished(conversionType, ConversionStatus.Error);
                throw;
            }
        }

        private async Task<int> PublishChanges(
            List<ChangeResult> changeResults,
            IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
            Guid modelAssetId,
            int maxKnownVersion,
            Action<int>? onBatchSent,
            CancellationToken cancellationToken)
        {
            // Results are split so asset-clear conversions are streamed before all other data,
            // with the input order kept within each list.
            var clears = new List<ChangeResult>();
            var data = new List<ChangeResult>(changeResults.Count);

            foreach (var cr in changeResults)
            {
                if (cr.ConversionResult.IsAssetClearConversion)
                {
                    clears.Add(cr);
                }
                else
                {
                    data.Add(cr);
                }
            }

            // The version threads through both sends: with maxKnownVersion 4, if the clear stream
            // returns 5, the data stream is sent with 5 and its result is returned; if both lists
            // are empty, 4 is returned unchanged.
            int version = maxKnownVersion;

            if (clears.Count > 0)
            {
                version = await transport.SendChangesetStream(
                    ToStreamObjects(clears),
                    project,
                    modelAssetId,
                    modelAssets,
                    onBatchSent,
                    version,
                    cancellationToken).ConfigureAwait(false);
            }

            if (data.Count > 0)
            {
                version = await transport.SendChangesetStream(
                    ToStreamObjects(data),
                    project,
                    modelAssetId,
                    modelAssets,
                    onBatchSent,
                    version,
                    cancellationToken).ConfigureAwait(false);
            }

            return version;
        }

        /// <summary>
        /// Flattens domain objects from conversion results, flagging the root object of each design app conversion.
        /// </summary>
        private static IEnumerable<(DomainObject Object, bool IsDesignAppRootObject)> ToStreamObjects(IEnumerable<ChangeResult> changeResults)
        {
            // Lazy projection; a design app result with objects a, b, c yields (a, true), (b,
            // false), (c, false), while results that are not design app objects flag no object.
            return changeResults
                .SelectMany(changeResult =>
                {
                    var isDesignApp = changeResult.ConversionResult.IsDesignAppObject;
                    return changeResult.ConversionResult.Objects
                        .Select((domainObject, index) => (
                            Object: domainObject,
                            IsDesignAppRootObject: isDesignApp && index == 0));
                });
        }

        /// <summary>
        /// Converts change results to domain changes for publish history.
        /// One DomainChange per converted object.
        /// </summary>
        private static List<DomainChange> ToDomainChanges(IEnumerable<ChangeResult> changeResults)
        {
            // Every object takes the change type of the result it came from, and the list is built
            // immediately rather than deferred.
            return changeResults
                .SelectMany(cr => cr.ConversionResult.Objects.Select(o => new DomainChange
                {
                    Object = o,
                    ChangeType = cr.ChangeType
                }))
                .ToList();
        }

        /// <summary>
        /// Updates Version in all instances that reference the given model.
        /// Called after model publish during cascade so referencing instances
        /// use the correct version. Uses the remaining groups (queue) for instances
        /// </summary>
        private static void UpdateModelVersionInInstances(
            IEnumerable<ModelPublishGrouper.ModelPublishGroup> groups,
            Guid modelId,
            int newVersion)
        {
            // Enumerating the queue reads its remaining groups without dequeuing them.
            foreach (var g in groups)
            {
                foreach (var cr in g.ChangeResults)
                {
                    foreach (var obj in cr.ConversionResult.Objects)
                    {
                        // Matching is by ReferenceAssetId alone, so every instance of the model in
                        // any remaining group is overwritten, whatever its previous version.
                        if (obj is DomainAssetInstance instance && instance.ReferenceAssetId == modelId)
                        {
                            instance.Version = newVersion;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates ChangesetVersion for the published model.
        /// </summary>
        private static void UpdateModelChangesetVersion(
            IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
            Guid modelId,
            int newVersion)
        {
            foreach (var asset in modelAssets)
            {
                // Assets with a matching id but IsModel false are left unchanged; because
                // modelAssets is deferred, each call re-reads the current groups' assets.
                if (asset.IsModel && asset.ObjectId == modelId)
                {
                    asset.ChangesetVersion = newVersion;
                }
            }
        }
    }
}
