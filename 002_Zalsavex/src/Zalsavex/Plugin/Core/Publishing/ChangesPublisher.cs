/*
 * Sorts conversion results into chunks, then sends each chunk in order to the transport as one
 * bulk changeset. ToChunks stores the chunk list on the collection, so PublishAsync reads
 * data.Chunks only after calling it. Progress is reported as started, then once per sent chunk
 * with a running count of design app objects, then as finished. The first failed chunk stops
 * publishing and is rethrown, with no retry.
 */
using Almetia.Core.Model;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Publishing
{
  public class ChangesPublisher : IDataPublisher
  {
    private readonly ITransport transport;

    private readonly IStreamProgressReporter streamProgressReporter;

    private readonly ILogger logger;
    /// <summary>
    /// Upper limit on changes per chunk for results that are not asset-clear; one result's objects
    /// are never split across chunks.
    /// </summary>
    private readonly int chunkSize;

    public ChangesPublisher(ITransport transport, IStreamProgressReporter streamProgressReporter, int chunkSize, ILogger logger)
    {
      this.transport = transport;
      this.streamProgressReporter = streamProgressReporter;
      this.chunkSize = chunkSize;
      this.logger = logger;
    }

    public async Task PublishAsync(ChangeResultCollection data, DataPublisherOptions options, CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();
      streamProgressReporter.ReportPublishingStarted(data.Items.Count, data.DesignAppObjectsCount, options.ConversionType);
      ToChunks(data);

      var publishedObjects = 0;
      foreach (var chunk in data.Chunks)
      {
        cancellationToken.ThrowIfCancellationRequested();
        // ToChunks can produce empty chunks, and they are skipped with a warning instead of being
        // sent.
        if (chunk.Changes.Count == 0)
        {
          logger.LogWarning("Changes batch list is empty.");
          continue;
        }
        try
        {
          await this.transport.CreateAndSendChangesetBulk(chunk.Changes, chunk.Id, options.ProjectId, cancellationToken)
                       .ConfigureAwait(false);
          // The running total counts design app objects, not changes, and grows only after a send
          // succeeds.
          publishedObjects += chunk.DesignAppObjectsCount;
          streamProgressReporter.ReportChangesetPublished(publishedObjects, options.ConversionType, ConversionStatus.Success);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
          // The filter lets a cancellation from this token pass straight through, with no log and
          // no Error report; any other exception is reported as Error and rethrown.
          logger.LogError(ex, "Error publishing changes.");
          this.streamProgressReporter.ReportPublishingFinished(options.ConversionType, ConversionStatus.Error);
          throw;
        }
      }
      streamProgressReporter.ReportPublishingFinished(options.ConversionType, ConversionStatus.Success);
    }

    

    /// <summary>
    /// All asset-clear results go into one leading chunk whatever chunkSize is, and that chunk's
    /// count is the number of those results. The remaining results are packed in input order.
    /// </summary>
    private void ToChunks(ChangeResultCollection data)
    {
      var chunks = new List<ChangeChunk>();

      var acResults = data.Items.Where(i => i.ConversionResult.IsAssetClearConversion);
      var acChanges = acResults.SelectMany(cr => cr.ConversionResult.AlmetiaObjects.Select(o => CreateChange(o, cr.ChangeType))).ToList();
      if (acChanges.Count > 0)
      {
        chunks.Add(new ChangeChunk(acChanges, new List<Artifact>(), acResults.Count()));
      }

      var changes = new List<Change>();
      List<Artifact> artifacts = new List<Artifact>();
      int daoCountInChunk = 0;
      foreach (var changeResult in data.Items.Where(i => !i.ConversionResult.IsAssetClearConversion))
      {
        // Flushes before a result that would overflow the chunk: with chunkSize 100 and 80 changes
        // held, a result with 30 objects gives 110 > 100, so the 80 go out and the 30 start a new
        // chunk. When nothing is held and one result alone exceeds chunkSize, an empty chunk is
        // added.
        if (changes.Count + changeResult.ConversionResult.AlmetiaObjects.Count > chunkSize)
        {
          chunks.Add(new ChangeChunk(changes, artifacts, daoCountInChunk));
          changes = new List<Change>();
          artifacts = new List<Artifact>();
          daoCountInChunk = 0;
        }
        if (changeResult.ConversionResult.IsDesignAppObject)
        {
          daoCountInChunk++;
        }
        changes.AddRange(changeResult.ConversionResult.AlmetiaObjects.Select(o => CreateChange(o, changeResult.ChangeType)));
        if (changeResult.ConversionResult.Artifacts != null && changeResult.ConversionResult.Artifacts.Count > 0)
        {
          artifacts.AddRange(changeResult.ConversionResult.Artifacts);
        }
      }
      // Adds the last partial chunk, if any changes remain.
      if (changes.Count > 0)
      {
        chunks.Add(new ChangeChunk(changes, artifacts, daoCountInChunk));
      }
      data.Chunks = chunks;
    }

    private static Change CreateChange(IAlmetiaObject almetiaObject, ChangeType changeType) =>
     new Change
     {
       AlmetiaObject = almetiaObject,
       ChangeType = changeType
     };
  }
}
