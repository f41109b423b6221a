using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.WkbGeometry;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Core.Publishing;

/// <summary>
/// Builds one or more Changeset2 messages from change results, chunking so each request stays under a configurable size limit.
/// Oversized single results are sent alone.
/// ModelAssetId is the active asset (Zalsavex2 application-level parameter).
/// </summary>
internal static class ChunkedChangesPublisher2
{
    /// <summary>
    /// Builds and sends one or more Changeset2 messages for the given change results. ModelAssetId is the active asset.
    /// Chunks by size so each request stays under the configured limit; oversized results are sent in their own chunk with a warning.
    /// </summary>
    public static async Task<int> PublishAsync(
        IReadOnlyList<ChangeResult> changeResults,
        DomainProject project,
        Guid modelAssetId,
        IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
        int maxKnownVersion,
        ITransport transport,
        CorePluginOptions corePluginOptions,
        Action<int>? onBatchSent,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        // Checked before chunking, because BuildChunks converts every result to entities just to
        // size them.
        cancellationToken.ThrowIfCancellationRequested();

        // Materialize once so the model assets are not re-enumerated for the size estimate and the send of every chunk.
        var modelAssetsMaterialized = modelAssets as IReadOnlyList<DomainThreeDModelDynamicAsset>
            ?? modelAssets.ToList();
        // Clear-asset results form the first normal chunk, so they are sent before any regular
        // result.
        var chunkedResult = BuildChunks(changeResults, corePluginOptions, modelAssetId, modelAssetsMaterialized);

        try
        {
            // Normal chunks (size <= max): send in order, throw on error
            foreach (var chunk in chunkedResult.NormalChunks)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Skipped as a guard; BuildChunks never adds an empty chunk.
                if (chunk.ChangeResults.Count == 0)
                {
                    continue;
                }

                // The size is recomputed for logging only, converting the chunk's objects a second
                // time.
                var chunkSizeBytes = EstimateChunkSizeBytes(
                    chunk.ChangeResults,
                    corePluginOptions.InstanceProperties,
                    modelAssetId,
                    modelAssetsMaterialized);
                logger.LogInformation(
                    "Publishing chunk with {ChangeResultCount} change result(s) ({DesignAppObjectsCount} design app objects), size {ChunkSizeBytes:N0} bytes (maxKnownVersion {MaxKnownVersion}).",
                    chunk.ChangeResults.Count,
                    chunk.DesignAppObjectsCount,
                    chunkSizeBytes,
                    maxKnownVersion);

                // Each send returns the new version, which is passed to the next send, so chunks
                // must go one after another.
                maxKnownVersion = await transport.SendChangesetStream(
                    ToStreamObjects(chunk.ChangeResults),
                    project,
                    modelAssetId,
                    modelAssetsMaterialized,
                    onBatchSent,
                    maxKnownVersion,
                    cancellationToken).ConfigureAwait(false);
            }

            // Oversized chunks: send each alone, throw on error (after logging warning)
            foreach (var chunk in chunkedResult.OversizedChunks)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var chunkSizeBytes = EstimateChunkSizeBytes(
                    chunk.ChangeResults,
                    corePluginOptions.InstanceProperties,
                    modelAssetId,
                    modelAssetsMaterialized);
                var oversizedDesc = GetOversizedChunkDescription(chunk.ChangeResults);
                logger.LogWarning(
                    "Single change result exceeded max size ({MaxBytes:N0} bytes). Chunk size {ChunkSizeBytes:N0} bytes. Sending alone. {OversizedDescription}Consider splitting the source data.",
                    corePluginOptions.MaxRequestSizeInBytes,
                    chunkSizeBytes,
                    oversizedDesc);

                maxKnownVersion = await transport.SendChangesetStream(
                    ToStreamObjects(chunk.ChangeResults),
                    project,
                    modelAssetId,
                    modelAssetsMaterialized,
                    onBatchSent,
                    maxKnownVersion,
                    cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogError(ex, "Error publishing changes.");
            throw;
        }

        return maxKnownVersion;
    }

    /// <summary>
    /// Streams DomainObjects from ChangeResults for the transport's stream-based API.
    /// Each ChangeResult's primary object is paired with true so the transport can set DesignApp for that entity.
    /// </summary>
    private static IEnumerable<(DomainObject Object, bool IsPrimary)> ToStreamObjects(
        IEnumerable<ChangeResult> changeResults)
        => changeResults.SelectMany(ch =>
        {
            var isDesignApp = ch.ConversionResult.IsDesignAppObject;
            // Only the first object of a design-app result is marked primary; every other object
            // is paired with false.
            return ch.ConversionResult.Objects.Select((obj, index) => (obj, isDesignApp && index == 0));
        });

    private static int EstimateChunkSizeBytes(
        IReadOnlyList<ChangeResult> changeResults,
        bool instanceProperties,
        Guid modelAssetId,
        IReadOnlyList<DomainThreeDModelDynamicAsset> modelAssets)
    {
        var entities = ConvertResultsToEntities(changeResults, instanceProperties, modelAssetId, modelAssets);
        // Sum is int, so a total above int.MaxValue overflows; the chunking itself adds sizes in a
        // long.
        return entities.Sum(e => e.CalculateSize());
    }

    /// <summary>
    /// Partitions change results into normal chunks and oversized single-result chunks.
    /// Results with IsAssetClearConversion are always placed together in a separate chunk of their own so the transport layer sends them in a dedicated request.
    /// Normal chunks are filled with the remaining results in order, starting a new chunk when the size limit would be exceeded; oversized single results get their own chunk in chunkedResult.OversizedChunks.
    /// </summary>
    private static ChunkedResult BuildChunks(
        IReadOnlyList<ChangeResult> changeResults,
        CorePluginOptions corePluginOptions,
        Guid modelAssetId,
        IReadOnlyList<DomainThreeDModelDynamicAsset> modelAssets)
    {
        var max = corePluginOptions.MaxRequestSizeInBytes;

        var changeResultChunks = new List<ChangeResultChunk>();
        var oversizedChunks = new List<ChangeResultChunk>();

        // Clear-asset results are always sent in their own dedicated request, ahead of the regular results.
        var clearAssetResults = changeResults.Where(i => i.ConversionResult.IsAssetClearConversion).ToList();
        // Both lists keep input order, so regular results are chunked in the order given.
        var regularResults = changeResults.Where(i => !i.ConversionResult.IsAssetClearConversion).ToList();

        if (clearAssetResults.Count > 0)
        {
            changeResultChunks.Add(new ChangeResultChunk(
                clearAssetResults,
                clearAssetResults.Count(r => r.ConversionResult.IsDesignAppObject)));
        }

        var currentChangeResults = new List<ChangeResult>();
        var currentDesignAppObjectsCount = 0;
        long currentChunkSizeBytes = 0;

        foreach (var changeResult in regularResults)
        {
            var entities = ConvertResultToEntities(changeResult, corePluginOptions.InstanceProperties, modelAssetId, modelAssets);
            // A result is skipped only when it has no objects at all.
            if (entities.Count == 0 && changeResult.ConversionResult.Objects.Count == 0)
            {
                continue;
            }

            // A change result with objects that could not be converted is not dropped; it is still sent to the backend as fallback.
            var entitiesSize = entities.Sum(e => e.CalculateSize());
            var newChunkSize = currentChunkSizeBytes + entitiesSize;

            // Tested against the result's own size, not the running total: a 5,000-byte result
            // with max 4,000 goes alone even into an empty chunk.
            if (entitiesSize > max)
            {
                oversizedChunks.Add(new ChangeResultChunk(
                    [changeResult],
                    changeResult.ConversionResult.IsDesignAppObject ? 1 : 0));
            }
            else
            {
                // A chunk is closed only when it is non-empty, so one result that fits is never
                // left out. With max 4,000, chunk at 3,000, and a 1,500-byte result, the chunk
                // closes and the result opens the next one.
                if (currentChangeResults.Count > 0 && newChunkSize > max)
                {
                    // A copy is stored because the working list is cleared and reused for the next
                    // chunk.
                    changeResultChunks.Add(new ChangeResultChunk(
                        new List<ChangeResult>(currentChangeResults),
                        currentDesignAppObjectsCount));
                    currentChangeResults.Clear();
                    currentDesignAppObjectsCount = 0;
                    currentChunkSizeBytes = 0;
                }

                currentChangeResults.Add(changeResult);
                if (changeResult.ConversionResult.IsDesignAppObject)
                {
                    currentDesignAppObjectsCount++;
                }

                currentChunkSizeBytes += entitiesSize;
            }
        }

        if (currentChangeResults.Count > 0)
        {
            // The working list itself is handed over here since it is no longer changed.
            changeResultChunks.Add(new ChangeResultChunk(currentChangeResults, currentDesignAppObjectsCount));
        }

        return new ChunkedResult(changeResultChunks, oversizedChunks);
    }

    /// <summary>
    /// Converts a single ChangeResult's objects to Zalsavex2 entities only (for size estimation).
    /// </summary>
    private static List<Entity> ConvertResultToEntities(
        ChangeResult changeResult,
        bool instanceProperties,
        Guid modelAssetId,
        IReadOnlyList<DomainThreeDModelDynamicAsset> modelAssets)
    {
        // Each object becomes its own change with the result's change type, so a result's size is
        // the sum of its entities.
        var changes = GetChangesForResult(changeResult);
        if (changes.Count == 0)
        {
            return [];
        }

        var changeset = new DomainChangeset { Changes = changes };
        return DomainToGrpcChangesetConverter.ToEntities(changeset, modelAssetId, instanceProperties, modelAssets);
    }

    /// <summary>Converts multiple ChangeResults to Zalsavex2 entities.</summary>
    private static List<Entity> ConvertResultsToEntities(
        IEnumerable<ChangeResult> results,
        bool instanceProperties,
        Guid modelAssetId,
        IReadOnlyList<DomainThreeDModelDynamicAsset> modelAssets)
    {
        var changes = CollectChanges(results);
        if (changes.Count == 0)
        {
            return [];
        }

        var changeset = new DomainChangeset { Changes = changes };
        return DomainToGrpcChangesetConverter.ToEntities(changeset, modelAssetId, instanceProperties, modelAssets);
    }

    private static List<DomainChange> GetChangesForResult(ChangeResult changeResult)
        => changeResult.ConversionResult.Objects
            .Select(o => new DomainChange { Object = o, ChangeType = changeResult.ChangeType })
            .ToList();

    private static List<DomainChange> CollectChanges(IEnumerable<ChangeResult> results)
    {
        var changes = new List<DomainChange>();
        foreach (var ch in results)
        {
            changes.AddRange(GetChangesForResult(ch));
        }

        return changes;
    }

    /// <summary>
    /// Returns a short description of the oversized chunk for logging (e.g. mesh SourceIds), or empty string.
    /// Used only when a single ChangeResult exceeds the configured max size and is sent alone.
    /// </summary>
    private static string GetOversizedChunkDescription(IReadOnlyList<ChangeResult> changeResults)
    {
        // Oversized chunks always hold a single result; any other count gives no description.
        if (changeResults.Count != 1)
        {
            return string.Empty;
        }

        var changes = GetChangesForResult(changeResults[0]);
        if (changes.Count == 0)
        {
            return string.Empty;
        }

        var sourceIds = new List<string>();
        var other = new List<string>();
        foreach (var change in changes)
        {
            if (change.Object is DomainMesh mesh)
            {
                var sourceId = mesh.SourceProperties?.SourceId;
                if (!string.IsNullOrEmpty(sourceId))
                {
                    sourceIds.Add(sourceId);
                }
                else
                {
                    // A mesh with no SourceId is named by type instead, so it still appears in the
                    // description.
                    other.Add("DomainMesh");
                }
            }
            else
            {
                other.Add(change.Object?.GetType().Name ?? "null");
            }
        }

        // When any mesh SourceId is found only SourceIds are reported and the other type names are
        // left out.
        if (sourceIds.Count > 0)
        {
            // The trailing ". " lets the log template put its next sentence straight after this
            // text.
            return "Mesh SourceId(s): " + string.Join(", ", sourceIds) + ". ";
        }

        return other.Count > 0
            ? "DomainChange type(s): " + string.Join(", ", other) + ". "
            : string.Empty;
    }

    private sealed class ChangeResultChunk
    {
        public IReadOnlyList<ChangeResult> ChangeResults { get; }
        public int DesignAppObjectsCount { get; }

        public ChangeResultChunk(
            List<ChangeResult> changeResults,
            int designAppObjectsCount)
        {
            ChangeResults = changeResults;
            DesignAppObjectsCount = designAppObjectsCount;
        }
    }

    private sealed class ChunkedResult
    {
        public List<ChangeResultChunk> NormalChunks { get; }
        public List<ChangeResultChunk> OversizedChunks { get; }

        public ChunkedResult(List<ChangeResultChunk> normalChunks, List<ChangeResultChunk> oversizedChunks)
        {
            NormalChunks = normalChunks;
            OversizedChunks = oversizedChunks;
        }
    }
}
