/*
 * Publishes conversion results chunk by chunk, serializing each chunk and sending it with its own
 * retry loop. The serialize-and-send loop runs inside a task started with Task.Factory.StartNew,
 * so blocking sends and backoff waits hold that task's thread and not the caller's. The caller
 * awaits the task before reporting Success. Each failed attempt that will be retried is also
 * reported as a conversion error.
 */
using Almetia.Core.Model;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utils;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Publishing
{
  public partial class ChunkedChangesPublisher : IDataPublisher
  {
    private readonly ITransport transport;

    private readonly IStreamProgressReporter streamProgressReporter;

    private readonly ILogger logger;

    public ChunkedChangesPublisher(ITransport transport, IStreamProgressReporter streamProgressReporter, ILogger logger)
    {
      this.transport = transport;
      this.streamProgressReporter = streamProgressReporter;
      this.logger = logger;
    }

    

    public async Task PublishAsync(ChangeResultCollection data, DataPublisherOptions options, CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();
      this.streamProgressReporter.ReportPublishingStarted(data.Items.Count, data.DesignAppObjectsCount, options.ConversionType);
      var chunkedChangesSerializer = new ChunkedChangesSerializer();
      var chunks = GetChunksFromData(data);

      var serializeAndUploadTask = Task.Factory.StartNew(() =>
      {
        var designAppObjectsCount = 0;
        foreach (var serializedChunk in GetSerializedChunks(chunks, chunkedChangesSerializer))
        {
          // Item1 is the chunk and Item2 is its serialized form sent to the transport; a chunk
          // with no changes is skipped with a warning.
          if (serializedChunk.Item1.Changes.Count == 0)
          {
            this.logger.LogWarning("Chunk change list is empty {Chunk}", serializedChunk.Item1);
            continue;
          }

          var success = false;
          // retries publish chunk a number of times
          foreach (var i in Ranges.Between(0, options.PublishRepresentationsRetryAttempts))
          {
            try
            {
              transport.CreateAndSendChangeset(serializedChunk.Item2, serializedChunk.Item1.Id, options.ProjectId, cancellationToken);
              // Running total of design app objects across sent chunks, added only after a send
              // succeeds.
              designAppObjectsCount += serializedChunk.Item1.DesignAppObjectsCount;
              this.streamProgressReporter.ReportChangesetPublished(designAppObjectsCount, options.ConversionType, ConversionStatus.Success);
              success = true;
              break;
            }
            catch (Exception ex) when
            (ex is not OperationCanceledException || cancellationToken.IsCancellationRequested is false)
            {
              // Any attempt whose index is not PublishRepresentationsRetryAttempts waits and then
              // retries; that attempt instead logs, reports Error and rethrows. The wait grows
              // linearly: after attempt 0 the retry is immediate, after attempt 1 it waits 2000
              // ms, after attempt 2 it waits 4000 ms. A cancellation from this token skips the
              // filter and propagates without retry.
              if (i != options.PublishRepresentationsRetryAttempts)
              {
                this.logger.LogDebug(ex, "Failed to publish changes, retrying...");
                this.streamProgressReporter.ReportConversionError(ex);
                Task.Delay(2000 * i).Wait();
                continue;
              }
              this.logger.LogError(ex, "Error publishing changes.");
              this.streamProgressReporter.ReportPublishingFinished(options.ConversionType, ConversionStatus.Error);
              throw;
            }
          }

          // Reached when the retry loop ends with no successful send and no rethrow; publishing
          // then stops with OperationCanceledException.
          if (!success)
            throw new OperationCanceledException("Failed to publish changes, no more attempts left. Aborting...");
        }
      });

      await serializeAndUploadTask.ConfigureAwait(false);
      this.streamProgressReporter.ReportPublishingFinished(options.ConversionType, ConversionStatus.Success);
    }
  }
}
