/*
 * Publishes representation data in two stages. It first asks the transport, in one bulk call, to
 * create representations for every MIME type of every result. It then hands the returned ids to
 * each result by position and uploads each resulting byte sequence through the S3 transport, using
 * the presigned post from the same response. Uploads all start together, are limited by a
 * semaphore, are retried, and each one reports its own progress under a lock. Start and finish of
 * the whole publish are reported around this. The finish is reported with Error on any failure
 * except a cancellation requested through the caller's token.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Model;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Trace;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Logging;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Publishing
{
  public class RepresentationsPublisher : IDataPublisher, IDisposable
  {
    /// <summary>
    /// Applied when the constructor receives zero or a negative limit.
    /// </summary>
    private const int DefaultConcurrencyLimit = 20;

    private readonly IStreamProgressReporter streamProgressReporter;
    private readonly ITransport transport;
    private readonly IS3Transport s3Transport;
    private readonly ILogger logger;
    /// <summary>
    /// Static, so progress reports from every instance are serialized through this one lock.
    /// </summary>
    private readonly static object updateLock = new object();
    private readonly Tracer telemetryTracer;
    private readonly SemaphoreSlim uploadSemaphore;
    /// <summary>
    /// Reset to 1 before each batch of uploads and incremented only inside UpdateProgress, so the
    /// first reported upload carries index 1.
    /// </summary>
    private volatile int uploadIndex = 0;

    public RepresentationsPublisher(ITransport transport, IS3Transport s3Transport, IStreamProgressReporter streamProgressReporter, int maxConcurrentUploads, ILogger logger)
    {
      this.transport = transport;
      this.s3Transport = s3Transport;
      this.streamProgressReporter = streamProgressReporter;
      this.logger = logger;
      // For example, 0 gives 20 upload slots and 5 gives 5 slots.
      int initialConcurrency = maxConcurrentUploads > 0 ? maxConcurrentUploads : DefaultConcurrencyLimit;
      this.uploadSemaphore = new SemaphoreSlim(initialConcurrency, initialConcurrency);
      telemetryTracer = CoreLoggerFactory.Instance.GetTracer();
    }

    public void Dispose()
    {
      uploadSemaphore?.Dispose();
      GC.SuppressFinalize(this);
    }

    public async Task PublishAsync(ChangeResultCollection data, DataPublisherOptions options, CancellationToken cancellationToken)
    {
      var representableResults = data.Representations;
      // With no representations, neither start nor finish is reported.
      if (!representableResults.Any())
      {
        return;
      }

      using var activity = CoreLoggerFactory.Instance.GetTracer()?.StartActiveSpan(nameof(RepresentationsPublisher), SpanKind.Client);
      {
        // For example, two results with quantities 3 and 2 give a total of 5.
        var totalQuantity = representableResults.Sum(r => r.RepresentationsQuantity);
        activity?.SetAttribute("count", totalQuantity);
        this.streamProgressReporter.ReportRepresentationsPublishingStarted(totalQuantity, options.ConversionType);
        try
        {
          await PublishRepresentationItems(representableResults, options, cancellationToken);
          this.streamProgressReporter.ReportRepresentationsPublishingFinished(options.ConversionType, ConversionStatus.Success);
        }
        catch (HttpRequestException e)
        {
          this.logger.LogError(e, "Error publishing representations.");
          this.streamProgressReporter.ReportRepresentationsPublishingFinished(options.ConversionType, ConversionStatus.Error);
          // HTTP failures are wrapped after the Error status is reported; the general handler
          // below rethrows other exceptions unchanged.
          throw new PublishRepresentationHttpException(e.Message, e);
        }
        catch (Exception e) when (!(e is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
        {
          this.logger.LogError(e, "Error publishing representations.");
          this.streamProgressReporter.ReportRepresentationsPublishingFinished(options.ConversionType, ConversionStatus.Error);
          throw;
        }
      }
    }

    private async Task PublishRepresentationItems(IEnumerable<IAlmetiaRepresentable> representableResults, DataPublisherOptions options, CancellationToken cancellationToken)
    {
      var mimeTypes = representableResults.SelectMany(r => r.MimeTypes).ToList();
      var response = default(RepresentationBulkResponse);
      this.streamProgressReporter.ReportRepresentationsRequesting(mimeTypes.Count, options.ConversionType);
      try
      {
        response = await this.transport.CreateRepresentations(options.ProjectId, mimeTypes, cancellationToken);
      }
      catch (Exception e) when (!(e is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
      {
        this.logger.LogError(e, "Failed to request representations from Zalsavex.");
        throw;
      }

      // This field is shared, so concurrent publishes on one instance would interleave the index.
      this.uploadIndex = 1;

      var index = 0;
      // This is a lazy sequence; each Skip below enumerates it again from the beginning.
      var representationIds = response.Representations.Select(r => r.RepresentationId);
      var representationsWithData = new List<KeyValuePair<Representation, ReadOnlySequence<byte>>>();

      foreach (var r in representableResults)
      {
        cancellationToken.ThrowIfCancellationRequested();

        // Ids are assigned by position in result order. For quantities 2 then 3, the first result
        // gets ids 0–1 (Skip 0, Take 2) and the second gets ids 2–4 (Skip 2, Take 3).
        var representationIdsChunk = representationIds.Skip(index).Take(r.RepresentationsQuantity);

        representationsWithData.AddRange(r.ApplyRepresentationIds(representationIdsChunk));
        index += r.RepresentationsQuantity;
      }

      // Every upload task is created at once and the semaphore limits how many run. WhenAll waits
      // for all of them and then rethrows a failure.
      await Task.WhenAll(representationsWithData.Select(r => this.UploadRepresentationWithSemaphore(response, r.Key, r.Value, options, cancellationToken)));
    }

    private async Task UploadRepresentationWithSemaphore(RepresentationBulkResponse response, Representation representation, ReadOnlySequence<byte> data, DataPublisherOptions options, CancellationToken cancellationToken)
    {
      // If cancellation happens while waiting, the exception is thrown before the try block, so no
      // slot is released that was never acquired.
      await this.uploadSemaphore.WaitAsync(cancellationToken);
      try
      {
        await UploadRepresentation(response, representation, data, options, cancellationToken);
      }
      finally
      {
        this.uploadSemaphore.Release();
      }
    }

    private async Task UploadRepresentation(RepresentationBulkResponse response, Representation representation, ReadOnlySequence<byte> data, DataPublisherOptions options, CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();

      // The id selects this upload's post fields, names the span, and identifies the upload in its
      // progress report.
      var id = representation.RepresentationId.Value;

      async Task<Task> UploadBytes(CancellationToken c)
      {
        await s3Transport.UploadRepresentation(response.PresignedPost.Uri, response.RepresentationPostFields[id], response.PresignedPost.DataFormFields, data, cancellationToken);

        return Task.CompletedTask;
      }

      try
      {
        using var activity = telemetryTracer?.StartActiveSpan($"{nameof(UploadRepresentation)} {id}", SpanKind.Client);
        // No time limit applies to an attempt; only the retry policy's attempt count, its delays
        // and the token bound the upload.
        await TaskUtilities.RunWithRetriesAndTimeout(
          new RetryPolicy(new PowerRetryDelayProvider(), options.PublishRepresentationsRetryAttempts),
          Timeout.InfiniteTimeSpan,
          UploadBytes,
          cancellationToken,
          logger
        );

        // Success is reported only once the retry helper returns without an error.
        UpdateProgress(id, options.ConversionType, ConversionStatus.Success);
      }
      catch (Exception e) when (!(e is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
      {
        // The Error status is reported, then the exception is rethrown so that WhenAll and
        // PublishAsync see the failure.
        UpdateProgress(id, options.ConversionType, ConversionStatus.Error);
        throw;
      }
    }

    private void UpdateProgress(Guid id, ConversionType conversionType, ConversionStatus conversionStatus)
    {
      // Holding the lock makes the increment and the report happen together, so each upload gets a
      // distinct index in reporting order; `volatile` alone does not make `++` atomic.
      lock (updateLock)
      {
        streamProgressReporter.ReportRepresentationPublished(uploadIndex++, id, conversionType, conversionStatus);
      }
    }
  } 
}
