using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

using Almetia.Core.Model;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.REST;

using Microsoft.Extensions.Logging;

using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport.Converters;

using ChangeConverter = Zalsavex.Plugin.Core.Transport.Converters.ChangeConverter;

namespace Zalsavex.Plugin.Core.Serialization;

/// <summary>
/// Serializes an enumerable of <see cref="ChangeResult"/> into Json content which would not exceed <see cref="CorePluginOptions.MaxRequestSizeInBytes"/>.
/// </summary>
internal class ChunkedChangesSerializer : IDisposable
{
    /// <summary>
    /// Number of bytes reserved at the end of the buffer to close a just-started chunk before flushal.
    /// </summary>
    private const int BytesReservedToCloseChunk = 64;

    /// <summary>
    /// Default number of changes per chunk.
    /// </summary>
    private const int DefaultMaxChangesPerChunk = 4000;

    private readonly JsonSerializerOptions serializerOptions = new();
    private readonly List<Change> changesInChunk = new();
    private readonly List<Artifact> artifactsInChunk = new();
    private readonly int maxChangesPerChunk;
    private readonly CorePluginOptions corePluginOptions;
    private readonly MemoryStream stream;
    private readonly Utf8JsonWriter writer;
    private readonly ILogger logger;
    private int designObjectsCount;
    private bool disposed;
    private Guid? predeterminedChangesetId;
    private Guid currentChangesetId;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChunkedChangesSerializer"/> class.
    /// </summary>
    /// <param name="corePluginOptions">Zalsavex Plugin options.</param>
    /// <param name="logger">Logger instance.</param>
    public ChunkedChangesSerializer(CorePluginOptions corePluginOptions, ILogger logger)
    {
        stream = new MemoryStream();
        writer = new Utf8JsonWriter(stream);
        AlmetiaJsonSerializerOptions.ApplyServerJsonSerializerOptions(serializerOptions);
        this.corePluginOptions = corePluginOptions;
        // A value of zero or less for MaxChangesCountInSet falls back to 4000 changes per chunk.
        maxChangesPerChunk = corePluginOptions.MaxChangesCountInSet > 0 ? corePluginOptions.MaxChangesCountInSet : DefaultMaxChangesPerChunk;
        this.logger = logger;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (!disposed)
        {
            stream.Dispose();
            writer.Dispose();
            disposed = true;
            GC.SuppressFinalize(this);
        }
    }

    public IEnumerable<(PublishedChangeset Changeset, string Content, int DesignObjectsCount)> Serialize(IEnumerable<ChangeResult> changeResults, DomainProject project, CancellationToken cancellationToken, Guid? predeterminedChangesetId = null)
    {
        this.predeterminedChangesetId = predeterminedChangesetId;

        try
        {
            // Determine if there is any content besides asset clear conversions.
            bool hasNonAssetClearContent = Filter(changeResults, false).Any();

            (PublishedChangeset Changeset, string Content, int DesignObjectsCount)? chunk;

            // Process .Clear conversions first to keep serialization code paths bit more logical.
            chunk = CollectAssetClearChanges(project.ProjectId, changeResults);
            if (chunk.HasValue)
            {
                yield return chunk.Value;
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (hasNonAssetClearContent)
            {
                StartChunk(project.ProjectId);
                // Sixty-four bytes are held back so the closing array bracket, the changeset id
                // and the closing brace always fit under MaxRequestSizeInBytes.
                int maxChangesSize = corePluginOptions.MaxRequestSizeInBytes - BytesReservedToCloseChunk;

                // Size of the request header within the changeset.
                var requestHeaderSize = (int)WrittenBytes();

                foreach (IConversionResult conversionResult in Filter(changeResults, false))
                {
                    // This flag is per conversion result, so each result counts toward the
                    // design-object total and the artifacts at most once per chunk. It is set
                    // again after a rollover so the new chunk also gets counted.
                    bool firstObjectCommitted = false;
                    List<Change> changes = ToChanges(conversionResult).ToList();

                    foreach (Change change in changes)
                    {
                        // check if we should begin new chunk
                        if (changesInChunk.Count >= maxChangesPerChunk)
                        {
                            yield return EndChunk();
                            StartChunk(project.ProjectId);
                            firstObjectCommitted = false;
                        }

                        // get size of the chunk as it was before we added new changes
                        long sizeBeforeAddingChange = WrittenBytes();

                        // add change to the chunk
                        WriteChange(change);

                        // get size of the chunk after adding change
                        long sizeAfterAddingChange = WrittenBytes();

                        // already exceeded max size, need to handle the change in a new chunk
                        if (sizeAfterAddingChange >= maxChangesSize)
                        {
                            // This throws when the oversized change would be alone in an empty
                            // chunk, or when the change by itself cannot fit even in a fresh
                            // chunk. Rolling over would not help in either case.
                            ThrowIfSingleChangeExceedsLimit(conversionResult, sizeAfterAddingChange - sizeBeforeAddingChange, maxChangesSize - requestHeaderSize);
                            // The change's bytes are copied out and the stream is truncated back,
                            // so the ended chunk does not contain the change that overflowed.
                            byte[] overflowChangeBytes = PrepareChunkRollover(sizeBeforeAddingChange, conversionResult);
                            yield return EndChunk();

                            StartChunk(project.ProjectId);
                            firstObjectCommitted = false;

                            // create a raw json value from bytes copied in the stream
                            writer.WriteRawValue(overflowChangeBytes);

                            // chunk needs to hold all changes in memory for statistics,
                            // need to duplicate it in such cases for better statistics
                            changesInChunk.Add(change);

                            // It could be the only change for the second chunk,
                            // make sure we have filled design objects count.
                            CommitResultToChunkOnce(conversionResult, ref firstObjectCommitted);
                        }
                        else
                        {
                            // chunk needs to hold all changes in memory for statistics
                            changesInChunk.Add(change);

                            CommitResultToChunkOnce(conversionResult, ref firstObjectCommitted);
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                }

                // Only the last chunk releases the buffer and may use the predetermined changeset
                // id.
                yield return EndChunk(true);
            }
        }
        finally
        {
            // The predetermined id is cleared even when the consumer stops enumerating early or
            // cancellation throws, so the next call does not reuse it.
            this.predeterminedChangesetId = null;
        }
    }

    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> when exceeding the limit is caused by processing the first change in a chunk or the single change exceeds the maximum size of a chunk.
    /// </summary>
    /// <param name="conversionResult">Processed conversion.</param>
    /// <param name="length">The upper bound limit of the change bytes.</param>
    /// <exception cref="InvalidOperationException">Thrown when exceeding the limit is caused by processing the first change in a chunk or the single change exceeds the maximum size of a chunk.</exception>
    private void ThrowIfSingleChangeExceedsLimit(IConversionResult conversionResult, long length, int maxChangesSize)
    {
        // The writer is flushed first so stream.Position reports the bytes written so far in the
        // error message.
        if (changesInChunk.Count == 0 || length >= maxChangesSize)
        {
            writer.Flush();
            throw new InvalidOperationException($"Single change of conversion {conversionResult.OrderNumber} " +
                $"exceeds {maxChangesSize:N0} bytes limit ({stream.Position:N0} bytes).");
        }
    }

    private void StartChunk(long projectId, Guid? changesetId = null)
    {
        // The stream is truncated and the writer reset, so each chunk is a standalone JSON object
        // that starts at offset zero.
        stream.Position = 0;
        stream.SetLength(0);
        writer.Reset();
        designObjectsCount = 0;
        changesInChunk.Clear();
        artifactsInChunk.Clear();
        currentChangesetId = changesetId ?? Guid.NewGuid();

        ChangesetRequest cr = CreateChangesetRequest(projectId);
        WritePropertyItems(cr);
        // The Changes array is left open. EndChunk closes it and appends the ChangesetId.
        writer.WritePropertyName(PropertyName(nameof(Changeset.Changes)));
        writer.WriteStartArray();
        writer.Flush();
    }

    private (PublishedChangeset Changeset, string Content, int DesignObjectsCount) EndChunk(bool releaseBuffer = false)
    {
        // Intermediate chunks always keep their own generated ids.
        Guid changesetId = ResolveChunkChangesetId(releaseBuffer);

        writer.WriteEndArray();

        writer.WriteString(PropertyName(nameof(Changeset.ChangesetId)), changesetId);
        writer.WriteEndObject();

        writer.Flush();

        // GetBuffer is used together with Length because the underlying buffer may be larger than
        // the data written to it.
        var chunkContent = Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
        var designObjectsCount = this.designObjectsCount;

        if (releaseBuffer)
        {
            stream.Position = 0;
            stream.SetLength(0);
            // Setting Capacity to zero frees the buffer once the final chunk is done.
            stream.Capacity = 0;
            writer.Reset();
        }

        List<DomainChange> domainChanges = changesInChunk.Select(c => ChangeConverter.ToDomain(c)).Where(c => c != null).Cast<DomainChange>().ToList();
        List<DomainArtifact> domainArtifacts = ObjectConverter.ToDomain(artifactsInChunk).ToList();

        return (new PublishedChangeset(changesetId, domainChanges, domainArtifacts), chunkContent, designObjectsCount);
    }

    /// <summary>
    /// Resolves the changeset id a chunk is finalized with.
    /// <paramref name="releaseBuffer"/> is <see langword="true"/> for the final chunk, which uses <see cref="predeterminedChangesetId"/> when it is set;
    /// all other chunks use the id generated when the chunk was started.
    /// </summary>
    private Guid ResolveChunkChangesetId(bool releaseBuffer)
        => releaseBuffer && predeterminedChangesetId.HasValue ? predeterminedChangesetId.GetValueOrDefault() : currentChangesetId;

    /// <summary>
    /// All asset-clear changes go into a single chunk, and size and count limits are not checked
    /// here. The method returns null when there are none.
    /// </summary>
    private (PublishedChangeset Changeset, string Content, int DesignObjectsCount)? CollectAssetClearChanges(long projectId, IEnumerable<ChangeResult> changeResults)
    {
        var assetClearResults = Filter(changeResults, true);

        if (!assetClearResults.Any())
        {
            return null;
        }

        StartChunk(projectId);

        foreach (IConversionResult conversionResult in assetClearResults)
        {
            changesInChunk.AddRange(ToChanges(conversionResult));
            CommitResultToChunk(conversionResult);
        }

        // "really create" changes
        changesInChunk.ForEach(WriteChange);

        return EndChunk();
    }

    private void WriteChange(Change change)
    {
        Almetia.Core.Serialization.Json.Model.Change ch = Almetia.Core.Serialization.Json.Converter.ChangeConverter.Convert(change);
        JsonSerializer.Serialize(writer, ch, serializerOptions);
    }

    /// <summary>
    /// Bytes still held in the writer are included, so size checks do not need a flush.
    /// </summary>
    private long WrittenBytes() => writer.BytesCommitted + writer.BytesPending;

    private static IEnumerable<Change> ToChanges(IConversionResult conversionResult)
    {
        return conversionResult.Objects
            .Select(o =>
            {
                IAlmetiaObject? almetiaObject = ObjectConverter.ToAlmetia(o);

                return almetiaObject == null
                           ? null
                           : new Change
                             {
                                 AlmetiaObject = almetiaObject,
                                 ChangeType = ChangeConverter.ToAlmetia(conversionResult.ChangeType)
                             };
            })
            .Where(c => c != null);
    }

    private byte[] CopyOverflowChange(long positionBefore, long positionAfter)
    {
        byte[] buffer = stream.GetBuffer();

        // often the recently added objects is inside an array,
        // we need to find first { in case it is there, so the json could be copied to another chunk without causing review issues
        var startIndex = Array.IndexOf(buffer, (byte)'{', (int)positionBefore);
        if (startIndex < 0 || startIndex >= positionAfter)
        {
            startIndex = (int)positionBefore;
        }

        int bytesWritten = (int)positionAfter - startIndex;
        var jsonValue = new byte[bytesWritten];

        Array.Copy(buffer, startIndex, jsonValue, 0, bytesWritten);

        return jsonValue;
    }

    private void RevertStream(long position)
    {
        stream.Position = position;
        stream.SetLength(position);
    }

    private byte[] PrepareChunkRollover(long positionBefore, IConversionResult conversionResult)
    {
        // The writer is flushed so the change's bytes are in the stream and the stream's Position
        // marks where they end.
        writer.Flush();
        long positionAfter = stream.Position;

        // Copy bytes of just-added change to the buffer
        byte[] jsonBytes = CopyOverflowChange(positionBefore, positionAfter);

        logger.LogInformation("DomainChangeset reached {ByteCount} bytes, 1 change of the conversion {Conversion} is moved to the next chunk",
            positionBefore,
            conversionResult.OrderNumber);

        // Revert chunk to position before change is added
        RevertStream(positionBefore);
        return jsonBytes;
    }

    private void CommitResultToChunkOnce(IConversionResult conversionResult, ref bool firstObjectCommitted)
    {
        if (firstObjectCommitted)
        {
            return;
        }

        CommitResultToChunk(conversionResult);
        firstObjectCommitted = true;
    }

    private void CommitResultToChunk(IConversionResult conversionResult)
    {
        if (conversionResult.IsDesignAppObject)
        {
            designObjectsCount++;
        }

        if (conversionResult.Artifacts?.Count > 0)
        {
            artifactsInChunk.AddRange(ObjectConverter.ToAlmetia(conversionResult.Artifacts));
        }
    }

    private static IEnumerable<IConversionResult> Filter(IEnumerable<ChangeResult> changeResults, bool clearAsset)
    {
        return changeResults
            .Where(i => i.ConversionResult.IsAssetClearConversion == clearAsset)
            .Select(i => i.ConversionResult);
    }

    private static ChangesetRequest CreateChangesetRequest(long projectId)
    {
        return
            ChangesetRequestConverter.Convert(
                new Changeset { Changes = new List<Change>(), ParentChangesetId = null, ProjectId = projectId });
    }

    /// <summary>
    /// This follows the server naming policy so the hand-written property names match the
    /// serialized ones.
    /// </summary>
    private string PropertyName(string propertyName) => serializerOptions.PropertyNamingPolicy?.ConvertName(propertyName) ?? propertyName;

    private void WritePropertyItems(ChangesetRequest cr)
    {
        // Opens the request object and writes its header properties;
        // the object is closed when the chunk is ended.
        writer.WriteStartObject();

        // The request is always built with a null parent, so this branch writes nothing for
        // requests from CreateChangesetRequest.
        if (cr.ParentChangesetId != null)
        {
            writer.WriteString(PropertyName(nameof(Changeset.ParentChangesetId)), cr.ParentChangesetId.ToString());
        }

        if (cr.ChangeByUser != null)
        {
            writer.WriteString(PropertyName(nameof(Changeset.ChangeByUser)), cr.ChangeByUser);
        }

        writer.WriteNumber(PropertyName(nameof(Changeset.ProjectId)), cr.ProjectId);
    }
}
