/*
 * Converts a set of pending conversions into change results, either sequentially or in parallel,
 * then runs each result through geometry and mesh post converters. When fingerprint options are
 * set, it checks the stored asset before publishing. It then runs three publishers in a fixed
 * order and, when a metadata function is set, sends metadata. Start times Stream, Stream calls
 * Convert, and Convert calls ConvertPendingConversions, which recurses through
 * ConvertPendingConversion whenever a converter returns further pending conversions. Progress
 * counters are shared across that whole recursion and across any parallel workers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Model.Assets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Converters;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Metadata;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Publishing;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Streaming
{
  public class DefaultStreamTask : IStreamTask
  {
    ILogger logger;
    /// <summary>
    /// Used by SortChangeResults to order the results by their ConversionResult.
    /// </summary>
    readonly ConversionResultOrderComparer pendingConversionOrderComparer = new ConversionResultOrderComparer();
    readonly IConverter converter;
    readonly List<IPostConverter> postConverters;
    readonly DataPublisherConfig[] publishers;
    protected readonly CorePluginOptions options;
    /// <summary>
    /// Running totals that start from the initial pending list and grow whenever a conversion
    /// yields nested pending conversions; the new totals are sent to the progress reporter.
    /// </summary>
    int currentPendingConversionsCount;
    int currentDesignObjectsCount;

    public Guid? DocumentId { get; set; }
    public long ProjectId { get; }
    public Guid AssetId { get; }
    public ConversionType ConversionType { get; }
    public IEnumerable<IPendingConversion> PendingConversions { get; }
    public IStreamProgressReporter StreamProgressReporter { get; }
    public ITransport Transport { get; }
    public IS3Transport S3Transport { get; }
    public IUserSettingsSyncManager UserSettingsManager { get; }
    public CancellationToken CancellationToken { get; }

    /// <summary>
    /// Enable parallel conversion of the pending objects.
    /// </summary>
    public bool EnableParallelConversion { get; set; }

    public Action<PublishResult> FinishedAction { get; set; }

    /// <summary>
    /// Function used to create plugin metadata.
    /// </summary>
    public Func<PluginMetadata> PluginMetadataFunction { get; set; }

    /// <summary>
    /// Options used to validate document and project fingerprints.
    /// </summary>
    public FingerprintValidationOptions FingerprintValidationOptions { get; set; }

    public DefaultStreamTask(
      long projectId,
      Guid assetId,
      ConversionType conversionType,
      IEnumerable<IPendingConversion> pendingConversions,
      IConverter objectConverter,
      IStreamProgressReporter streamProgressReporter,
      ITransport transport,
      IS3Transport s3Transport,
      IUserSettingsSyncManager userSettingsManager,
      CorePluginOptions options,
      ILogger logger,
      CancellationToken cancellationToken)
    {
      ProjectId = projectId;
      AssetId = assetId;
      ConversionType = conversionType;
      PendingConversions = pendingConversions;
      StreamProgressReporter = streamProgressReporter;
      Transport = transport;
      S3Transport = s3Transport;
      UserSettingsManager = userSettingsManager;
      converter = objectConverter;
      this.options = options;
      this.logger = logger ?? NullLogger.Instance;
      CancellationToken = cancellationToken;

      // PendingConversions is enumerated here and enumerated again in ConvertPendingConversions.
      currentPendingConversionsCount = PendingConversions.Count();
      currentDesignObjectsCount = PendingConversions.Count(c => c.IsDesignAppObject);

      // Each post-convertible result goes through these converters in list order: first the
      // geometry converter, then either the GLB or the Zalsavex mesh converter, chosen by UseGltf.
      postConverters = new List<IPostConverter>
      {
        new ZalsavexGeometryConverter(),
      };
      if (this.options.UseGltf)
      {
        postConverters.Add(new GlbMeshConverter());
      }
      else
      {
        postConverters.Add(new ZalsavexMeshConverter());
      }

      // Stream runs these in array order, and only the changes publisher has ReturnIfNoChanges
      // set. Representations are therefore published even when there are no changes, while the
      // changes and artifacts publishers run only when changes exist. A MaxChangesCountInSet above
      // zero selects the set-limited ChangesPublisher; otherwise the chunked publisher is used.
      publishers = new []
      {
        new DataPublisherConfig("Publish Representations", false, new RepresentationsPublisher(Transport, S3Transport, StreamProgressReporter, options.MaxConcurrentRepresentationUploads, this.logger)),
        new DataPublisherConfig("Publish Changes", true, options.MaxChangesCountInSet > 0 ?
          new ChangesPublisher(Transport, StreamProgressReporter, options.MaxChangesCountInSet, this.logger) :
          new ChunkedChangesPublisher(Transport, StreamProgressReporter, this.logger)),
        new DataPublisherConfig("Publish Artifacts", false, new ArtifactsPublisher(Transport, this.logger)),
      };
    }

    /// <summary>
    /// Performs conversion and publication tasks.
    /// </summary>
    /// <returns>The result of the stream operation</returns>
    public async Task<PublishResult> Start()
    {
      // The using declaration disposes the measurement only after the awaited Stream completes, so
      // the measurement spans the whole operation.
      using var publishTimeMeasurement = new TimeMeasurement("Publish", logger);
      return await Stream().ConfigureAwait(false);
    }

    protected virtual async Task<PublishResult> Stream()
    {
      // The same stopwatch instance is passed to every timed step below.
      var stopwatch = new Stopwatch();
      var conversionResults = await Convert(stopwatch);
      // A null result means the conversion produced nothing, so the stream ends before any
      // fingerprint check or publishing.
      if (conversionResults == null)
      {
        return PublishResult.NothingToPublish;
      }

      if (FingerprintValidationOptions != null)
      {
        logger.LogInformation("Fingerprint options. Check fingerprints: {CheckFingerprints}, check path: {CheckPath}",
          FingerprintValidationOptions.CheckFingerprints, FingerprintValidationOptions.CheckPath);
        using var message = new TimeMeasurement("Fingerprint validation", logger, stopwatch);
        // A validation failure propagates out of Start, so nothing is published.
        await ValidateFingerprintsOrThrow();
      }

      var publishOptions = new DataPublisherOptions(ConversionType, ProjectId, (int)options.PublishRepresentationsRetryAttempts);
      var changeCollection = new ChangeResultCollection(conversionResults);

      foreach (var publisher in publishers)
      {
        if (publisher.ReturnIfNoChanges && changeCollection.IsNoChanges)
          return PublishResult.NothingToPublish;
        using (_ = new TimeMeasurement(publisher.Name, logger, stopwatch))
          await publisher.Publisher.PublishAsync(changeCollection, publishOptions, CancellationToken);
      }

      // SendMetadata reads DocumentId.Value, so DocumentId must be set whenever a metadata
      // function is supplied.
      if (PluginMetadataFunction != null)
      {
        using (_ = new TimeMeasurement("Send metadata", logger, stopwatch))
          await SendMetadata();
      }

      return new PublishResult(true, changeCollection.Items, changeCollection.ChangeChunks);
    }

    protected virtual Task<IEnumerable<ChangeResult>> Convert(Stopwatch stopwatch)
    {
      IEnumerable<ChangeResult> conversionResults;
      using (_ = new TimeMeasurement("Conversion", logger, stopwatch))
      {
        conversionResults = ConvertPendingConversions();
        // Returning inside the using block still disposes the measurement; Convert reports an
        // empty conversion as null rather than as an empty sequence.
        if (!conversionResults.Any()) return Task.FromResult<IEnumerable<ChangeResult>>(null);
      }
      using (_ = new TimeMeasurement("Post processing", logger, stopwatch))
      {
        // Post conversion replaces ConversionResult on the ChangeResult objects themselves, so the
        // sequence returned below carries the post-converted values.
        PerformPostConversion(conversionResults);
      }

      return Task.FromResult(conversionResults);
    }

    /// <summary>
    /// Converts one pending conversion and, depth-first, any pending conversions its result
    /// contains; each child's result is added to the bag before the parent's. The ref counters are
    /// shared by the whole run, including parallel workers, and are changed only through
    /// Interlocked.
    /// </summary>
    protected void ConvertPendingConversion(
      ConcurrentBag<ChangeResult> changeResults,
      ref int convertedIndex,
      ref int objectIndex,
      ref int errors,
      ref int warnings,
      IPendingConversion pendingConversion,
      CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();
      var internalId = pendingConversion.InternalId;
      var internalTypeName = pendingConversion.InternalTypeName;
      try
      {
        try
        {
          var conversionResult = converter.ToAlmetia(pendingConversion, cancellationToken);
          // Before the children convert, the totals grow by the number of nested items and the
          // reporter receives the updated counts.
          if (conversionResult is IPendingConversionResult pendingConversionResult)
          {
            currentPendingConversionsCount +=
              pendingConversionResult.PendingConversions.Count();
            currentDesignObjectsCount +=
              pendingConversionResult.PendingConversions.Count(c => c.IsDesignAppObject);
            StreamProgressReporter.ReportObjectToConvertCountUpdated(convertedIndex,
              currentPendingConversionsCount, objectIndex, currentDesignObjectsCount, ConversionType);
            foreach (var pc in pendingConversionResult.PendingConversions)
            {
              ConvertPendingConversion(changeResults, ref convertedIndex, ref objectIndex, ref errors, ref warnings, 
                pc, cancellationToken);
            }
          }

          // The parent's result is still added after its children, so both appear in the bag.
          changeResults.Add(new ChangeResult(conversionResult));
        }
        finally
        {
          // This runs in a finally block so the indices advance even when conversion throws, and
          // the exception still reaches the outer handlers.
          Interlocked.Increment(ref convertedIndex);
          if (pendingConversion.IsDesignAppObject)
            Interlocked.Increment(ref objectIndex);
        }

        // On success an objectIndex of 0, meaning no design object has been counted yet, is
        // reported as 1; the warning and error paths report the raw value.
        StreamProgressReporter.ReportObjectConverted(convertedIndex, objectIndex == 0 ? 1 : objectIndex,
          internalId, internalTypeName, ConversionType, ConversionStatus.Success, string.Empty);
      }
      catch (OperationCanceledException)
      {
        // Cancellation is rethrown as is, so it is never counted as an error.
        throw;
      }
      catch (EmptyGeometryException ex)
      {
        // An empty geometry counts as a warning: no result is added and the run continues.
        Interlocked.Increment(ref warnings);
        StreamProgressReporter.ReportObjectConverted(convertedIndex, objectIndex,
          internalId, internalTypeName, ConversionType, ConversionStatus.Warning, ex.Message);
      }
      catch (Exception ex)
      {
        Interlocked.Increment(ref errors);
        StreamProgressReporter.ReportObjectConverted(convertedIndex, objectIndex,
          internalId, internalTypeName, ConversionType, ConversionStatus.Error, ex.Message);

        // Other failures are counted and swallowed unless the pending conversion has
        // CannotContinue set. In that case the exception ends the loop, and under Parallel.ForEach
        // it arrives wrapped in an AggregateException.
        if (pendingConversion.CannotContinue)
        {
          throw;
        }
      }
    }

    protected IEnumerable<ChangeResult> SortChangeResults(IEnumerable<ChangeResult> conversionResults)
    {
      // OrderBy is stable and deferred, so the bag is sorted each time the returned sequence is
      // enumerated.
      return conversionResults.OrderBy(cr => cr.ConversionResult, pendingConversionOrderComparer);
    }

    protected virtual IEnumerable<ChangeResult> ConvertPendingConversions()
    {
      CancellationToken.ThrowIfCancellationRequested();

      // These are the initial totals only; nested conversions are added later through
      // ReportObjectToConvertCountUpdated.
      var pendingConversionsCount = PendingConversions.Count();
      var pendingDesignObjects = PendingConversions.Count(c => c.IsDesignAppObject);
      StreamProgressReporter.ReportConversionStarted(pendingConversionsCount, 
        pendingDesignObjects, ConversionType);

      var changeResults = new ConcurrentBag<ChangeResult>();
      // Both indices are incremented before each report. Starting from 1 and 0, the first
      // converted design object reports convertedIndex 2 and objectIndex 1.
      var convertedIndex = 1;
      var objectIndex = 0;
      var errors = 0;
      var warnings = 0;
      if (EnableParallelConversion)
      {
        // The locals are captured by the lambda, so every worker increments the same counters by
        // ref.
        Parallel.ForEach(PendingConversions, 
          c => { ConvertPendingConversion(changeResults, ref convertedIndex, ref objectIndex, 
            ref errors, ref warnings, c, CancellationToken); });
      }
      else
      {
        foreach (var pendingConversion in PendingConversions)
        {
          ConvertPendingConversion(changeResults, ref convertedIndex, ref objectIndex,
            ref errors, ref warnings, pendingConversion, CancellationToken);
        }
      }

      StreamProgressReporter.ReportConversionFinished(pendingConversionsCount, pendingDesignObjects, warnings, errors, ConversionType);
      // A second check catches cancellation that was requested during the loop but that no
      // conversion observed.
      CancellationToken.ThrowIfCancellationRequested();
      return SortChangeResults(changeResults);
    }

    protected async Task SendMetadata()
    {
      // The fetched metadata is used only to tell SendMetadata, through a flag, whether metadata
      // already exists.
      var assetResponse = await Transport.GetMetadata(ProjectId, DocumentId.Value,
        CancellationToken);
      await Transport.SendMetadata(ProjectId, DocumentId.Value,
        new ZalsavexMetadataRequest { Data = PluginMetadataFunction.Invoke() },
        assetResponse != null, CancellationToken);
      // This runs only after the metadata has been sent, recording the document and project pair
      // in user settings.
      UserSettingsManager.UpdateDocumentAndProjectEntry(DocumentId.Value, ProjectId);
    }

    protected async Task ValidateFingerprintsOrThrow()
    {
      // No asset. Skipping validation.
      var currentAsset = await Transport.GetAsset(ProjectId, AssetId, CancellationToken);
      // If no asset is stored yet, there is nothing to validate against.
      if (currentAsset == null)
      {
        return;
      }
      // A direct cast, so a stored asset of any other type throws InvalidCastException.
      var currentZalsavexModel = (ThreeDModelDynamicAsset)currentAsset;
    
      // Fingerprint check not requested and no changes in timestamps.
      if (!FingerprintValidationOptions.CheckFingerprints && 
          currentZalsavexModel.ModifiedTimestamp == FingerprintValidationOptions.ModifiedTimestamp)
      {
        return;
      }

      // The document ID is checked before the fingerprints, and DocumentId must be set here.
      currentZalsavexModel.ValidateDocumentIdOrThrow(DocumentId.Value);
      currentZalsavexModel.ValidateFingerprintsOrThrow(FingerprintValidationOptions.CurrentFingerprint, FingerprintValidationOptions.CheckPath);
    }

    void PerformPostConversion(IEnumerable<ChangeResult> changeResults)
    {
      // Only results that are IPostConvertible and report HasPostConvertibles are processed.
      var postConvertibles = changeResults.Where(c => c.ConversionResult is IPostConvertible { HasPostConvertibles: true });
      foreach (var changeResult in postConvertibles)
      {
        foreach (var postConverter in postConverters)
        {
          try
          {
            // The type is re-checked on each pass because an earlier post converter may have
            // replaced ConversionResult; each converter sees the previous converter's output.
            if (changeResult.ConversionResult is IPostConvertible postConvertible && postConverter.CanConvert(postConvertible))
            {
              changeResult.ConversionResult = postConverter.Convert(postConvertible, CancellationToken);
            }
          }
          catch (Exception ex)
          {
            // The order number is logged and the exception is rethrown, so one failed post
            // conversion aborts the whole stream.
            logger.LogError(ex, "Failed to perform post conversion for conversion {Order}.",
              changeResult.ConversionResult.OrderNumber);
            throw;
          }
        }
      }
    }
  }
}
