/*
 * Splits a list of change results into size-limited groups and sends each one through
 * ITransport.SendChangesetStream. Each send gets the version number returned by the send before
 * it. BuildChunks puts every asset-clear result into one leading chunk. It then packs the
 * remaining results in input order, using each result's estimated entity size against
 * MaxRequestSizeInBytes. A result that is too large on its own gets a chunk of its own.
 * PublishAsync sends every normal chunk first and then the oversized chunks, converting results to
 * entities again only to log their sizes.
 */
namespace Zalsavex.Plugin.Core.Publishing;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>
/// Publishes change results in chunks using SendChangesetStream.
/// Splits large changesets into multiple requests to stay under the maximum request size.
/// Chunks are published in order.
/// </summary>
internal static class ChunkedChangesPublisher2
{
    /// <summary>
    /// Returns the version from the last send, or the incoming maxKnownVersion unchanged if nothing
    /// was sent. Oversized results are sent after all normal chunks, so they can arrive after
    /// results that followed them in the input.
    /// </summary>
    public static async Task<int> PublishAsync(
        IReadOnlyList<ChangeResult> changeResults,
        DomainProject project,
        Guid modelAssetId,
        IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
        int maxKnownVersion,
        ITransport transport,
        CorePluginOptions corePluginOptions,
        Action<int> onBatchSent,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Materializes the assets once, because BuildChunks, the size estimates and every send all
        // enumerate them again.
        var modelAssetsList = modelAssets is IReadOnlyList<DomainThreeDModelDynamicAsset> list
            ? list
            : modelAssets.ToList();

        ChunkedResult chunks = BuildChunks(changeResults, corePluginOptions, modelAssetId, modelAssetsList);

        try
        {
            foreach (var chunk in chunks.NormalChunks)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (chunk.ChangeResults.Count == 0)
                {
                    continue;
                }

                var chunkSizeBytes = EstimateChunkSizeBytes(chunk.ChangeResults, corePluginOptions.InstanceProperties, modelAssetId, modelAssetsList);
                logger.LogInformation(
                    "Publishing chunk with {ChangeResultCount} change result(s) ({DesignAppObjectsCount} design app objects), size {ChunkSizeBytes:N0} bytes (maxKnownVersion {MaxKnownVersion}).",
                    chunk.ChangeResults.Count, chunk.DesignAppObjectsCount, chunkSizeBytes, maxKnownVersion);

                // Passes the version returned by the previous chunk into the next one, so the
                // chunks must be sent one after another and in this order.
                maxKnownVersion = await transport.SendChangesetStream(
                    ToStreamObjects(chunk.ChangeResults), project, modelAssetId, modelAssetsList, onBatchSent, maxKnownVersion, cancellationToken).ConfigureAwait(false);
            }

            foreach (var chunk in chunks.OversizedChunks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunkSizeBytes = EstimateChunkSizeBytes(chunk.ChangeResults, corePluginOptions.InstanceProperties, modelAssetId, modelAssetsList);
                var oversizedDetail = GetOversizedChunkDescription(chunk.ChangeResults);
                logger.LogWarning(
                    "Single change result exceeded max size ({MaxBytes:N0} bytes). Chunk size {ChunkSizeBytes:N0} bytes. Sending alone. {OversizedDescription}Consider splitting the source data.",
                    corePluginOptions.MaxRequestSizeInBytes, chunkSizeBytes, oversizedDetail);

                maxKnownVersion = await transport.SendChangesetStream(
                    ToStreamObjects(chunk.ChangeResults), project, modelAssetId, modelAssetsList, onBatchSent, maxKnownVersion, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The catch filter lets an OperationCanceledException through unlogged only when this
            // call's own token was cancelled. Every other failure, including a cancellation from
            // another source, is logged here and then rethrown.
            logger.LogError(e, "Error publishing changes.");
            throw;
        }

        return maxKnownVersion;
    }

    /// <summary>
    /// Flattens results into objects and flags only the first object of a design-app result. For
    /// example, a design-app result with three objects yields true, false, false.
    /// </summary>
    private static IEnumerable<(DomainObject obj, bool isDesignAppObject)> ToStreamObjects(IEnumerable<ChangeResult> changeResults)
    {
        return changeResults.SelectMany(ch =>
        {
            bool isDesignApp = ch.ConversionResult.IsDesignAppObject;
            return ch.ConversionResult.Objects.Select((obj, index) => (obj, isDesignAppObject: isDesignApp && index == 0));
        });
    }

    private static int EstimateChunkSizeBytes(IReadOnlyList<ChangeResult> changeResults, bool instanceProperties, Guid modelAssetId, IReadOnlyList<DomainThreeDModelDynamicAsset> modelAssets)
    {
        // Converts all of the chunk's results as one changeset and sums the entity sizes; the
        // result is used for logging only.
        return ConvertResultsToEntities(changeResults, instanceProperties, modelAssetId, modelAssets).Sum(e => e.CalculateSize());
    }

    /// <summary>
    /// Holds the two kinds of chunk produced by BuildChunks, which PublishAsync sends in separate
    /// passes.
    /// </summary>
    private sealed class ChunkedResult
    {
        public List<ChangeResultChunk> NormalChunks { get; }

        public List<ChangeResultChunk> OversizedChunks { get; }

        public ChunkedResult(List<ChangeResultChunk> normalChunks, List<ChangeResultChunk> oversizedChunks)
        {
            this.NormalChunks = normalChunks;
            this.OversizedChunks = oversizedChunks;
        }
    }

    /// <summary>
    /// DesignAppObjectsCount counts results whose conversion is a design-app object, not individual
    /// objects, and it is used only in the log message.
    /// </summary>
    private sealed class ChangeResultChunk
    {
        public IReadOnlyList<ChangeResult> ChangeResults { get; }

        public int DesignAppObjectsCount { get; }

        public ChangeResultChunk(List<ChangeResult> changeResults, int designAppObjectsCount)
        {
            this.ChangeResults = changeResults;
            this.DesignAppObjectsCount = designAppObjectsCount;
        }
    }

    /// <summary>
    /// Greedy packing, traced with a 100-byte limit and result sizes 40, 50, 30, 120, 20. The 40
    /// and 50 fill a chunk to 90. The 30 would make 120, so [40, 50] is closed and [30] is started.
    /// The 120 goes alone into the oversized list. The 20 joins [30]. The result is normal chunks
    /// [40, 50] and [30, 20], plus one oversized chunk [120].
    /// </summary>
    private static ChunkedResult BuildChunks(IReadOnlyList<ChangeResult> changeResults, CorePluginOptions corePluginOptions, Guid modelAssetId, IReadOnlyList<DomainThreeDModelDynamicAsset> modelAssets)
    {
        var maxChunkSize = corePluginOptions.MaxRequestSizeInBytes;
        var normalChunks = new List<ChangeResultChunk>();
        var oversizedChunks = new List<ChangeResultChunk>();

        // Asset-clear results are grouped into a single first chunk no matter their size, so they
        // are sent before any other change.
        var clearAssetChangeResults = changeResults.Where(i => i.ConversionResult.IsAssetClearConversion).ToList();
        var remainingChangeResults = changeResults.Where(i => !i.ConversionResult.IsAssetClearConversion).ToList();

        if (clearAssetChangeResults.Count > 0)
        {
            normalChunks.Add(new ChangeResultChunk(clearAssetChangeResults, clearAssetChangeResults.Count(r => r.ConversionResult.IsDesignAppObject)));
        }

        var currentChunk = new List<ChangeResult>();
        var currentChunkDesignAppObjectsCount = 0;
        long currentChunkSizeBytes = 0;

        foreach (var changeResult in remainingChangeResults)
        {
            var entities = ConvertResultToEntities(changeResult, corePluginOptions.InstanceProperties, modelAssetId, modelAssets);
            // Only results with no objects at all are dropped. A result whose objects convert to
            // no entities counts as 0 bytes and still joins a chunk.
            if (entities.Count == 0 && changeResult.ConversionResult.Objects.Count == 0)
            {
                continue;
            }

            long resultSizeBytes = entities.Sum(e => e.CalculateSize());
            var newSizeBytes = currentChunkSizeBytes + resultSizeBytes;

            // Each result is checked alone against the limit; a size exactly equal to the limit
            // still counts as normal. An oversized result does not close the chunk being built.
            if (resultSizeBytes > maxChunkSize)
            {
                oversizedChunks.Add(new ChangeResultChunk(new List<ChangeResult> { changeResult }, changeResult.ConversionResult.IsDesignAppObject ? 1 : 0));
                continue;
            }

            // The current chunk is closed only when it is non-empty. Since results reaching this
            // point fit the limit, each normal chunk's summed per-result size stays within the
            // limit.
            if (currentChunk.Count > 0 && newSizeBytes > maxChunkSize)
            {
                // Takes a copy, because currentChunk is cleared and reused for the next chunk.
                normalChunks.Add(new ChangeResultChunk(new List<ChangeResult>(currentChunk), currentChunkDesignAppObjectsCount));
                currentChunk.Clear();
                currentChunkDesignAppObjectsCount = 0;
                currentChunkSizeBytes = 0;
            }

            currentChunk.Add(changeResult);
            if (changeResult.ConversionResult.IsDesignAppObject)
            {
                currentChunkDesignAppObjectsCount++;
            }

            currentChunkSizeBytes += resultSizeBytes;
        }

        if (currentChunk.Count > 0)
        {
            // The final chunk takes the list itself, since it is no longer reused.
            normalChunks.Add(new ChangeResultChunk(currentChunk, currentChunkDesignAppObjectsCount));
        }

        return new ChunkedResult(normalChunks, oversizedChunks);
    }

    /// <summary>
    /// Converts one result by wrapping its objects as changes in a throwaway changeset. A result
    /// with no objects gives an empty list and is never passed to the converter.
    /// </summary>
    private static List<Zalsavex.Api.V1.Entity> ConvertResultToEntities(
        ChangeResult changeResult,
        bool instanceProperties,
        Guid modelAssetId,
        IReadOnlyList<DomainThreeDModelDynamicAsset> modelAssets)
    {
        var changes = GetChangesForResult(changeResult);
        if (changes.Count <= 0)
        {
            return new List<Zalsavex.Api.V1.Entity>();
        }

        var changeset = new Zalsavex.Plugin.Core.Models.Domain.DomainChangeset { Changes = changes };
        return DomainToGrpcChangesetConverter.ToEntities(changeset, modelAssetId, instanceProperties, modelAssets);
    }

    private static List<Zalsavex.Api.V1.Entity> ConvertResultsToEntities(
        IEnumerable<ChangeResult> results,
        bool instanceProperties,
        Guid modelAssetId,
        IReadOnlyList<DomainThreeDModelDynamicAsset> modelAssets)
    {
        var changes = CollectChanges(results);
        if (changes.Count <= 0)
        {
            return new List<Zalsavex.Api.V1.Entity>();
        }

        var changeset = new Zalsavex.Plugin.Core.Models.Domain.DomainChangeset { Changes = changes };
        return DomainToGrpcChangesetConverter.ToEntities(changeset, modelAssetId, instanceProperties, modelAssets);
    }

    /// <summary>
    /// Each object becomes one change that carries the result's single ChangeType.
    /// </summary>
    private static List<Zalsavex.Plugin.Core.Models.Domain.DomainChange> GetChangesForResult(ChangeResult changeResult)
    {
        return changeResult.ConversionResult.Objects
            .Select(o => new Zalsavex.Plugin.Core.Models.Domain.DomainChange { Object = o, ChangeType = changeResult.ChangeType })
            .ToList();
    }

    private static List<Zalsavex.Plugin.Core.Models.Domain.DomainChange> CollectChanges(IEnumerable<ChangeResult> results)
    {
        var changes = new List<Zalsavex.Plugin.Core.Models.Domain.DomainChange>();
        foreach (var changeResult in results)
        {
            changes.AddRange(GetChangesForResult(changeResult));
        }

        return changes;
    }

    /// <summary>
    /// Builds the detail text for the oversized-chunk warning; any chunk that does not hold exactly
    /// one result gets an empty string. Non-empty text ends with ". " so it runs straight into the
    /// next sentence of the log template.
    /// </summary>
    private static string GetOversizedChunkDescription(IReadOnlyList<ChangeResult> changeResults)
    {
        if (changeResults.Count != 1)
        {
            return string.Empty;
        }

        var changes = GetChangesForResult(changeResults[0]);
        if (changes.Count == 0)
        {
            return string.Empty;
        }

        var meshSourceIds = new List<string>();
        var otherObjectTypeNames = new List<string>();
        foreach (var change in changes)
        {
            if (change.Object is Zalsavex.Plugin.Core.Models.Domain.DomainMesh mesh)
            {
                var sourceId = mesh.SourceProperties?.SourceId;
                if (!string.IsNullOrEmpty(sourceId))
                {
                    meshSourceIds.Add(sourceId);
                }
                else
                {
                    otherObjectTypeNames.Add("DomainMesh");
                }
            }
            else
            {
                // A null object is listed under the name "null" instead of throwing.
                otherObjectTypeNames.Add(change.Object?.GetType().Name ?? "null");
            }
        }

        // Mesh source ids take precedence: if any mesh has one, the other type names collected
        // above are left out of the text.
        if (meshSourceIds.Count > 0)
        {
            return "Mesh SourceId(s): " + string.Join(", ", meshSourceIds) + ". ";
        }

        if (otherObjectTypeNames.Count > 0)
        {
            return "DomainChange type(s): " + string.Join(", ", otherObjectTypeNames) + ". ";
        }

        return string.Empty;
    }
}
