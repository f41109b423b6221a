/*
 * Publishes change results one model at a time without streaming. Results are grouped by model
 * asset, and the groups are processed in queue order. For each group, representations are uploaded
 * first. The changes are then sent in up to two changesets. The returned version is written to the
 * group's model asset, to asset instances in still-queued groups that reference that model, and to
 * every matching model asset, so later sends build on it. Progress follows the design app objects
 * written, and the result lists each model's new version and its changes.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Publishing;

/// <summary>
/// Non-streaming (HTTP-based) implementation of Zalsavex 2.0 publishing.
/// Delegates representation upload to the existing <see cref="RepresentationsPublisher"/>.
/// </summary>
internal class Zalsavex2PublishingPipeline : IPublishingPipeline
{
    private readonly DomainProject project;
    private readonly ConversionType conversionType;
    private readonly ITransport transport;
    private readonly IS3Transport s3Transport;
    private readonly IStreamProgressReporter streamProgressReporter;
    /// <summary>
    /// Supplies the retry count and the upload concurrency for representation publishing.
    /// </summary>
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
        // Materialized once because the list is checked, counted, grouped and returned in the
        // result.
        var changeResultsList = changeResults.ToList();

        if (!ChangeResults.HasPublishableChanges(changeResultsList))
        {
            // Returns before the started report, so a run with nothing to publish emits no
            // progress.
            return PublishResult.NothingToPublish;
        }

        streamProgressReporter.ReportPublishingStarted(
            changeResultsList.Count,
            ChangeResults.CountDesignAppObjects(changeResults),
            conversionType);

        var modelGroups = ModelPublishGrouper.GroupByModelDeepestFirst(changeResultsList);
        // Groups are handled in the order the grouper returns them; version write-back reaches
        // only groups still in this queue.
        var pending = new Queue<ModelPublishGrouper.ModelPublishGroup>(modelGroups.Values);
        // Lazy query over the groups' model assets, so each enumeration sees the versions already
        // updated on those same objects.
        var allModels = modelGroups.Values.Select(g => g.ModelAsset).OfType<DomainThreeDModelDynamicAsset>();
        var publishedChangesets = new List<PublishedChangeset>();

        // Running total of design app objects written across all groups; the batch callback
        // updates it and it is the value in changeset progress reports.
        int overallProgress = 0;
        try
        {
            while (pending.Count > 0)
            {
                var modelGroup = pending.Dequeue();
                var toPublish = modelGroup.ChangeResults;
                // Groups with no changes or no model asset are skipped, so they publish nothing
                // and get no entry in the result.
                if (toPublish.Count < 1 || modelGroup.ModelAsset is null)
                {
                    continue;
                }

                // Representations first
                var representables = toPublish.Select(x => x.ConversionResult).OfType<IAlmetiaRepresentable>();
                // Checked before publishing because RepresentationsPublisher returns silently on
                // an empty sequence and sends no report.
                var hasRepresentations = representables.Any();
                // Published without a changeset id and without external notifications; a failure
                // here propagates and stops the whole loop.
                await RepresentationsPublisher.PublishAsync(
                    representables,
                    assetId,
                    null,
                    transport,
                    s3Transport,
                    streamProgressReporter,
                    project,
                    conversionType,
                    (int)options.PublishRepresentationsRetryAttempts,
                    options.MaxConcurrentRepresentationUploads,
                    progressNotifications: null,
                    logger,
                    cancellationToken);

                // Only emit a progress event when representations were published.
                if (hasRepresentations)
                {
                    // Reports the running total as it stands before any of this group's objects
                    // are written.
                    streamProgressReporter.ReportChangesetPublished(
                        overallProgress, conversionType, ConversionStatus.Success);
                }

                var modelId = modelGroup.ModelAsset.ObjectId;
                // The model asset's current version is the base that the first changeset of this
                // group is sent against.
                var maxKnownVersion = modelGroup.ModelAsset.ChangesetVersion;

                logger.LogDebug(
                    "Publishing model {ModelId} with maxKnownVersion {MaxKnownVersion} from model asset ChangesetVersion.",
                    modelId, maxKnownVersion);

                var newVersion = await PublishChanges(
                    toPublish,
                    allModels,
                    modelId,
                    maxKnownVersion,
                    onBatchSent: designAppObjectsWritten =>
                    {
                        // Runs once per batch the transport reports and adds to the total across
                        // groups: after a prior 20, batches of 10 and 5 report 30, then 35.
                        overallProgress += designAppObjectsWritten;
                        streamProgressReporter.ReportChangesetPublished(
                            overallProgress, conversionType, ConversionStatus.Success);
                    },
                    cancellationToken);

                publishedChangesets.Add(new PublishedChangeset(
                    modelId,
                    newVersion,
                    ToDomainChanges(toPublish)));

                // Stored on the group's own asset so that any later use of it starts from the new
                // version.
                modelGroup.ModelAsset.ChangesetVersion = newVersion;

                // A model id of Guid.Empty skips the write-back to other groups and assets.
                if (modelId != Guid.Empty)
                {
                    UpdateModelVersionInInstances(pending, modelId, newVersion);
                    UpdateModelChangesetVersion(allModels, modelId, newVersion);
                }
            }

            streamProgressReporter.ReportPublishingFinished(conversionType, ConversionStatus.Success);
            return new PublishResult(true, isZalsavex2: true, changeResultsList, publishedChangesets);
        }
        catch (ChangesetResponseErrorException)
        {
            // Changeset response errors propagate without logging and without an error finished
            // report.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A cancellation from this call's token skips this handler, so no finished report is
            // sent for it.
            logger.LogError(ex, "Error publishing.");
            streamProgressReporter.ReportPublishingFinished(conversionType, ConversionStatus.Error);
            throw;
        }
    }

    /// <summary>
    /// Sends the changes of a model in up to two changesets:
    /// <list type="bullet">
    /// <item><description><b>Asset clears</b> — conversions that clear an asset are sent first, in their own changeset.</description></item>
    /// <item><description><b>Other changes</b> — all remaining changes, sent afterwards.</description></item>
    /// </list>
    /// Returns the latest known changeset version.
    /// </summary>
    private async Task<int> PublishChanges(
        List<ChangeResult> changeResults,
        IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
        Guid modelAssetId,
        int maxKnownVersion,
        Action<int> onBatchSent,
        CancellationToken cancellationToken)
    {
        // Splits the changes by IsAssetClearConversion, keeping the input order within each list.
        var assetClearChanges = new List<ChangeResult>();
        var otherChanges = new List<ChangeResult>(changeResults.Count);

        foreach (var changeResult in changeResults)
        {
            if (changeResult.ConversionResult.IsAssetClearConversion)
            {
                assetClearChanges.Add(changeResult);
            }
            else
            {
                otherChanges.Add(changeResult);
            }
        }

        // Versions are chained: the other changes are sent against the version returned by the
        // asset-clear send, if that send happened.
        var currentMaxKnownVersion = maxKnownVersion;

        if (assetClearChanges.Count > 0)
        {
            currentMaxKnownVersion = await transport.SendChangesetStream(
                ToStreamObjects(assetClearChanges),
                project,
                modelAssetId,
                modelAssets,
                onBatchSent,
                currentMaxKnownVersion,
                cancellationToken).ConfigureAwait(false);
        }

        if (otherChanges.Count > 0)
        {
            currentMaxKnownVersion = await transport.SendChangesetStream(
                ToStreamObjects(otherChanges),
                project,
                modelAssetId,
                modelAssets,
                onBatchSent,
                currentMaxKnownVersion,
                cancellationToken).ConfigureAwait(false);
        }

        // Equals the input version when both lists are empty.
        return currentMaxKnownVersion;
    }

    /// <summary>
    /// Flattens every result's objects and flags only the first object of a design app result:
    /// objects A, B, C yield (A, true), (B, false), (C, false).
    /// </summary>
    private static IEnumerable<(DomainObject, bool)> ToStreamObjects(
        IEnumerable<ChangeResult> changeResults)
    {
        return changeResults.SelectMany(changeResult =>
        {
            var isDesignApp = changeResult.ConversionResult.IsDesignAppObject;
            return changeResult.ConversionResult.Objects
                .Select((domainObject, index) => (domainObject, isDesignApp && index == 0));
        });
    }

    /// <summary>
    /// Pairs each object with the change type of its result, in input order, for the published
    /// changeset record.
    /// </summary>
    private static List<DomainChange> ToDomainChanges(
        IEnumerable<ChangeResult> changeResults)
    {
        return changeResults
            .SelectMany(cr => cr.ConversionResult.Objects
                .Select(o => new DomainChange { Object = o, ChangeType = cr.ChangeType }))
            .ToList();
    }

    /// <summary>
    /// Sets Version on every asset instance whose ReferenceAssetId is the published model, in every
    /// group passed in.
    /// </summary>
    private static void UpdateModelVersionInInstances(
        IEnumerable<ModelPublishGrouper.ModelPublishGroup> groups,
        Guid modelId,
        int newVersion)
    {
        foreach (var group in groups)
        {
            foreach (var changeResult in group.ChangeResults)
            {
                foreach (var domainObject in changeResult.ConversionResult.Objects)
                {
                    if (domainObject is DomainAssetInstance instance &&
                        instance.ReferenceAssetId == modelId)
                    {
                        instance.Version = newVersion;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Changes only assets that have IsModel set and an ObjectId equal to the published model id.
    /// </summary>
    private static void UpdateModelChangesetVersion(
        IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
        Guid modelId,
        int newVersion)
    {
        foreach (var domainAsset in modelAssets)
        {
            if (domainAsset.IsModel && domainAsset.ObjectId == modelId)
            {
                domainAsset.ChangesetVersion = newVersion;
            }
        }
    }
}
