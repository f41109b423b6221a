/*
 * Turns a sequence of change results into one or more JSON changeset requests and yields each
 * chunk's changes, artifacts and JSON text. Asset-clear results are collected first into a chunk
 * of their own. All other results are streamed through one Utf8JsonWriter over a MemoryStream,
 * which StartChunk resets and EndChunk closes. When a result pushes the stream past
 * MaxChangesSize, that result's bytes are cut out and the chunk is emitted without them. The cut
 * bytes then open a fresh chunk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Almetia.CacheFormat.Core.Serialization;
using Almetia.CacheFormat.WriteOrReadHandlers;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.Model;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Change = Almetia.Core.Model.Change;
using Artifact = Almetia.Core.Model.Artifact;
using ChangesetRequest = Almetia.Core.Serialization.Json.Model.ChangesetRequest;

namespace Zalsavex.Plugin.Core.Serialization
{
    internal class ChunkedChangesSerializer : IDisposable
    {
        /// <summary>
        /// This byte limit is compared against the stream position after each conversion result is
        /// written.
        /// </summary>
        private const int MaxChangesSize = 499_990_000;
        private MemoryStream stream;
        private Utf8JsonWriter writer;
        /// <summary>
        /// Counts the results in the current chunk that are flagged IsDesignAppObject.
        /// </summary>
        private int designObjectsCount;
        /// <summary>
        /// These lists belong to the current chunk. StartChunk clears them and EndChunk copies them
        /// out.
        /// </summary>
        private readonly List<Change> changesInChunk = new List<Change>();
        private readonly List<Artifact> artifactsInChunk = new List<Artifact>();
        private readonly JsonSerializerOptions serializerOptions = new JsonSerializerOptions();

        public ChunkedChangesSerializer()
        {
            // The library's server settings supply the naming policy that PropertyName applies to
            // header keys.
            AlmetiaJsonSerializerOptions.ApplyServerJsonSerializerOptions(serializerOptions);
        }

        public void Dispose()
        {
            // The guard makes a second Dispose, such as one after EndChunk(true), do nothing.
            if (stream != null && writer != null)
            {
                stream.Dispose();
                writer.Dispose();
                stream = null;
                writer = null;
                GC.SuppressFinalize(this);
            }
        }

        public IEnumerable<(ChangeChunk, string)> Serialize(IEnumerable<ChangeResult> changeResults,
            long projectId, CancellationToken cancellationToken)
        {
            // Because the method is an iterator, this runs only on the first enumeration. The
            // final EndChunk disposes these buffers.
            stream = new MemoryStream();
            writer = new Utf8JsonWriter(stream);

            //send asset clears, it cannot be too big
            var clearResult = CollectAssetClearChanges(projectId, changeResults);
            if (clearResult.HasValue)
                yield return clearResult.Value;

            cancellationToken.ThrowIfCancellationRequested();

            StartChunk(projectId);

            foreach (var conversionResult in
                     changeResults.Select(i => i.ConversionResult).Where(i => !i.IsAssetClearConversion))
            {
                // The positions recorded before and after each result let an overflow be cut back
                // to exactly that result's bytes.
                var positionBeforeChange = stream.Position;

                var changes = ToChanges(conversionResult);

                WriteChanges(changes);

                // Flushing makes stream.Position include what the writer has buffered.
                writer.Flush();

                var positionAfterChange = stream.Position;

                // Example: a chunk at 499,000,000 bytes takes a 2,000,000-byte result and reaches
                // 501,000,000. That result is then moved to a new chunk. If the chunk held no
                // earlier changes, or the result alone is 499,990,000 bytes or more, the method
                // throws instead.
                if (stream.Position >= MaxChangesSize)
                {
                    //a single change result is exceeding the chunk limit, not handled
                    if (changesInChunk.Count == 0 || positionAfterChange - positionBeforeChange >= MaxChangesSize)
                        throw new InvalidOperationException(
                            $"Single change result exceed {MaxChangesSize:N0} bytes limit, current size is {stream.Position} bytes.");

                    // The copy starts at the result's first '{', which drops the separator comma
                    // the writer put before it. The stream is then truncated back to
                    // positionBefore.
                    var nextChange = CopyAndRevertLastChanges(positionBeforeChange, positionAfterChange);

                    // The moved result's changes are not yet in changesInChunk, because AddToChunk
                    // runs after this block.
                    yield return EndChunk();

                    StartChunk(projectId);

                    // The moved bytes are written raw, so they are not serialized a second time.
                    writer.WriteRawValue(nextChange);

                    writer.Flush();
                }

                // AddToChunk runs after any split, so the result's changes and artifacts land in
                // the chunk that holds its JSON.
                AddToChunk(conversionResult, changes);
                
                cancellationToken.ThrowIfCancellationRequested();
            }

            // The last chunk is always emitted, with an empty Changes array if no non-clear
            // results exist. It also disposes the buffers.
            yield return EndChunk(true);
        }

        private void StartChunk(long projectId)
        {
            stream.Position = 0;
            stream.SetLength(0);
            // Reset drops the writer's nesting state from the previous chunk, so the same stream
            // and writer can be reused.
            writer.Reset();

            designObjectsCount = 0;
            changesInChunk.Clear();
            artifactsInChunk.Clear();

            // Each chunk gets a new changeset id and no parent.
            var changeset = CreateChangesetRequest(projectId);

            WritePropertyItems(changeset);

            // The "Changes" name is written as-is, while the header keys go through PropertyName.
            writer.WritePropertyName(nameof(ChangesetRequest.Changes));

            writer.WriteStartArray();

            writer.Flush();
        }

        private (ChangeChunk, string) EndChunk(bool dispose = false)
        {
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.Flush();

            stream.Flush();
            // GetBuffer returns the whole backing array, so the stream length limits the decode to
            // the written bytes.
            var content = Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);

            if (dispose)
                Dispose();

            // The lists are copied, so the next StartChunk's Clear does not empty a chunk that was
            // already returned.
            return (new ChangeChunk(
                    changesInChunk.ToList(),
                    artifactsInChunk.ToList(),
                    designObjectsCount
                ),
                content
            );
        }

        private (ChangeChunk, string)? CollectAssetClearChanges(long projectId,
            IEnumerable<ChangeResult> changeResults)
        {
            // This query is lazy. Any and the foreach below each evaluate it.
            var assetClearResults = changeResults.Where(i => i.ConversionResult.IsAssetClearConversion)
                .Select(i => i.ConversionResult);

            if (assetClearResults.Any())
            {
                StartChunk(projectId);

                foreach (var conversionResult in assetClearResults)
                    AddToChunk(conversionResult, ToChanges(conversionResult));

                // If every clear result yields no objects, no clear chunk is returned.
                if (changesInChunk.Count > 0)
                {
                    WriteChanges(changesInChunk);
                    return EndChunk();
                }
            }

            return null;
        }

        private void WriteChanges(IEnumerable<Change> changes)
        {
            foreach (var change in changes)
            {
                var jsonChange = ChangeConverter.Convert(change);

                JsonSerializer.Serialize(writer, jsonChange, serializerOptions);
            }
        }

        /// <summary>
        /// Each enumeration builds new Change objects, one for each object in the result, all with
        /// the result's change type.
        /// </summary>
        private IEnumerable<Change> ToChanges(IConversionResult conversionResult)
        {
            return conversionResult.AlmetiaObjects.Select(o => new Change()
                { AlmetiaObject = o, ChangeType = conversionResult.ChangeType });
        }

        private byte[] CopyAndRevertLastChanges(long positionBefore, long positionAfter)
        {
            var buffer = stream.GetBuffer();

            var startOfChange = Array.IndexOf(buffer, (byte)'{', (int)positionBefore);

            var diff = (int)positionAfter - startOfChange;
            var lastChange = new byte[diff];

            Array.Copy(buffer, startOfChange, lastChange, 0, diff);

            //revert back
            stream.Position = positionBefore;
            stream.SetLength(positionBefore);

            return lastChange;
        }

        private void AddToChunk(IConversionResult conversionResult, IEnumerable<Change> changes)
        {
            if (conversionResult.IsDesignAppObject)
                designObjectsCount++;

            changesInChunk.AddRange(changes);

            if (conversionResult.Artifacts != null && conversionResult.Artifacts.Count > 0)
                artifactsInChunk.AddRange(conversionResult.Artifacts);
        }

        private Almetia.Core.Serialization.Json.Model.ChangesetRequest CreateChangesetRequest(long projectId)
        {
            return ChangesetRequestConverter.Convert(new Almetia.Core.Model.Changeset
            {
                ChangesetId = Guid.NewGuid(),
                Changes = new List<Change>(),
                ParentChangesetId = null,
                ProjectId = projectId
            });
        }

        private string PropertyName(string propertyName)
        {
            // When the options set no naming policy, the name is used unchanged.
            return serializerOptions.PropertyNamingPolicy?.ConvertName(propertyName) ?? propertyName;
        }
        
        /// <summary>
        /// Opens the changeset object and writes the header fields. ParentChangesetId and
        /// ChangeByUser are written only when set. EndChunk closes this object.
        /// </summary>
        private void WritePropertyItems(ChangesetRequest cr)
        {
            writer.WriteStartObject();

            writer.WriteString(PropertyName(nameof(ChangesetRequest.ChangesetId)), cr.ChangesetId);

            if (cr.ParentChangesetId.HasValue)
                writer.WriteString(PropertyName(nameof(ChangesetRequest.ParentChangesetId)), cr.ParentChangesetId.ToString());


            if (cr.ChangeByUser != null)
                writer.WriteString(PropertyName(nameof(ChangesetRequest.ChangeByUser)), cr.ChangeByUser);

            writer.WriteNumber(PropertyName(nameof(ChangesetRequest.ProjectId)), cr.ProjectId);
        }
    }
}
