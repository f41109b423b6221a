/*
 * Converts a task's pending host objects into change results and publishes them, reporting
 * progress at each stage. Start times the whole run around Stream, which calls Convert. Convert
 * runs ConvertPendingConversions to push each pending conversion, and any nested conversions a
 * result yields, through the converter into a shared bag, then sorts the results. If anything was
 * converted, Stream may check the target asset's fingerprints, may swap large meshes for glTF
 * data, and then hands the results to the publishing pipeline chosen in the constructor. Progress
 * counters pass by ref through recursive and possibly parallel calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Metadata;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Publishing;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Streaming
{
  public class DefaultStreamTask : IStreamTask
  {
    private readonly ILogger logger;
    private readonly IConverter converter;
    /// <summary>
    /// Orders conversion results in SortChangeResults. The sort is deferred, so it reruns each time
    /// the sorted sequence is enumerated.
    /// </summary>
    private readonly ConversionResultOrderComparer pendingConversionOrderComparer = new ConversionResultOrderComparer();
    private readonly PluginProgressUpdatesNotificationService progressNotifications;
    private readonly IPublishingPipeline publishingPipeline;

    protected readonly CorePluginOptions options;

    /// <summary>
    /// These running totals start from the constructor's counts of PendingConversions and grow
    /// whenever a converter returns further pending conversions.
    /// </summary>
    private int currentPendingConversionsCount;
    private int currentDesignObjectsCount;

    public Guid? DocumentId { get; set; }
    public DomainProject Project { get; }
    public long ProjectId => Project.ProjectId;
    public Guid AssetId { get; }
    public ConversionType ConversionType { get; }
    public IEnumerable<IPendingConversion> PendingConversions { get; }

    public IStreamProgressReporter StreamProgressReporter { get; }
    public ITransport Transport { get; }
    public IS3Transport S3Transport { get; }
    public CancellationToken CancellationToken { get; }
    /// <summary>
    /// When true, ConvertPendingConversions fans the top-level conversions out with
    /// Parallel.ForEach instead of a plain loop.
    /// </summary>
    public bool EnableParallelConversion { get; set; } = false;
    public Action<PublishResult> FinishedAction { get; set; }

    public FingerprintValidationOptions FingerprintValidationOptions { get; set; }

    public DefaultStreamTask(
      DomainProject project,
      Guid assetId,
      ConversionType conversionType,
      IEnumerable<IPendingConversion> pendingConversions,
      IConverter objectConverter,
      IStreamProgressReporter streamProgressReporter,
      ITransport transport,
      IS3Transport s3Transport,
      CorePluginOptions options,
      ILogger logger,
      CancellationToken cancellationToken)
      : this(project, assetId, conversionType, pendingConversions, objectConverter, streamProgressReporter, transport, s3Transport, options, null, null, null, null, logger, cancellationToken)
    { }

    public DefaultStreamTask(
      DomainProject project,
      Guid assetId,
      ConversionType conversionType,
      IEnumerable<IPendingConversion> pendingConversions,
      IConverter objectConverter,
      IStreamProgressReporter streamProgressReporter,
      ITransport transport,
      IS3Transport s3Transport,
      CorePluginOptions options,
      Guid? documentId,
      FingerprintValidationOptions fingerprintValidationOptions,
      PluginProgressUpdatesNotificationService progressNotifications,
      Action<PublishResult> finishedAction,
      ILogger logger,
      CancellationToken cancellationToken)
    {
      // Only the project is checked for null here; a null logger is replaced with NullLogger
      // below.
      project.ThrowIfNull(nameof(project));
      Project = project;
      AssetId = assetId;
      ConversionType = conversionType;
      PendingConversions = pendingConversions;
      StreamProgressReporter = streamProgressReporter;
      Transport = transport;
      S3Transport = s3Transport;
      this.converter = objectConverter;
      this.options = options;
      DocumentId = documentId;
      FingerprintValidationOptions = fingerprintValidationOptions;
      FinishedAction = finishedAction;
      this.progressNotifications = progressNotifications;
      this.logger = logger ?? NullLogger.Instance;
      CancellationToken = cancellationToken;

      // PendingConversions is enumerated here and again in ConvertPendingConversions, so the
      // sequence must give the same items each time.
      currentPendingConversionsCount = PendingConversions.Count();
      currentDesignObjectsCount = PendingConversions.Count(c => c.IsDesignAppObject);

      // The pipeline is fixed at construction from options.IsZalsavex2, so changing that option later
      // has no effect on this task.
      publishingPipeline = options.IsZalsavex2
        ? new Zalsavex2PublishingPipeline(Project, ConversionType, Transport, S3Transport, StreamProgressReporter, options, this.logger)
        : new Zalsavex1PublishingPipeline(Project, ConversionType, Transport, S3Transport, StreamProgressReporter, progressNotifications, options, this.logger);
    }

    public async Task<PublishResult> Start()
    {
      using var totalTime = new TimeMeasurement("Total task", logger);
      return await Stream().ConfigureAwait(false);
    }

    /// <summary>
    /// If Convert returns null, the reporter still gets a zero-count publishing start and a success
    /// finish, so listeners see the stage complete.
    /// </summary>
    protected virtual async Task<PublishResult> Stream()
    {
      var stopwatch = new Stopwatch();

      IEnumerable<ChangeResult> changes = await Convert(stopwatch);
      if (changes == null) // Nothing to publish, we are done
      {
        StreamProgressReporter.ReportPublishingStarted(0, 0, ConversionType);
        StreamProgressReporter.ReportPublishingFinished(ConversionType, ConversionStatus.Success);
        return PublishResult.NothingToPublish;
      }

      // Check fingerprints
      if (FingerprintValidationOptions != null)
      {
        logger.LogInformation("Fingerprint options. Check fingerprints: {CheckFingerprints}", FingerprintValidationOptions.CheckFingerprints);
        using (var _ = new TimeMeasurement("Fingerprint validation", logger, stopwatch))
        {
          try
          {
            await ValidateFingerprintsOrThrow();
          }
          catch (Exception e) when (e is not OperationCanceledException && e is not AssetValidationException)
          {
            // Only unexpected failures are reported as a publishing error here. Cancellation and
            // asset validation failures propagate without this report.
            StreamProgressReporter.ReportPublishingFinished(ConversionType, ConversionStatus.Error);
            throw;
          }
        }
      }

      // Upgrade oversized DomainMesh objects to glTF format
      if (options.UseGltf || !options.IsZalsavex2)
      {
        // This step runs when glTF is forced, or always on the non-Zalsavex2 path; see
        // UpgradeDomainMeshesToGltf for the size rule.
        using var gltfTime = new TimeMeasurement("Domain mesh glTF upgrade", logger, stopwatch);
        UpgradeDomainMeshesToGltf(changes);
      }

      // Publish
      using (var _ = new TimeMeasurement("Publish", logger, stopwatch))
      {
        // The publishing pipeline fixed in the constructor receives the sorted, possibly
        // glTF-wrapped results.
        return await publishingPipeline.PublishAsync(changes, AssetId, CancellationToken).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// This returns null rather than an empty sequence when nothing was converted, and Stream
    /// depends on that null to skip publishing. The work runs synchronously before the task is
    /// returned.
    /// </summary>
    protected virtual Task<IEnumerable<ChangeResult>> Convert(Stopwatch stopwatch)
    {
      using (var _ = new TimeMeasurement("Conversion", logger, stopwatch, logFinish: true))
      {
        var conversionResults = ConvertPendingConversions();
        return conversionResults.Any() ? Task.FromResult(conversionResults) : Task.FromResult<IEnumerable<ChangeResult>>(null);
      }
    }

    protected void ConvertPendingConversion(
      ConcurrentBag<ChangeResult> changeResults,
      ref int convertedIndex, ref int objectIndex,
      ref int errors, ref int warnings,
      IPendingConversion pendingConversion,
      CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();

      var currentId = pendingConversion.InternalId;
      var currentType = pendingConversion.InternalTypeName;

      try
      {
        try
        {
          // The converter may return an IPendingConversionResult. That result carries further
          // conversions, which this method handles recursively before the result itself is added.
          var conversionResult = converter.ToAlmetia(pendingConversion, cancellationToken);

          if (conversionResult is IPendingConversionResult pcr)
          {
            // The totals grow before the nested items are converted, so the reporter's denominator
            // covers them. For example, 10 items plus 3 nested ones give a total of 13.
            currentPendingConversionsCount += pcr.PendingConversions.Count();
            currentDesignObjectsCount += pcr.PendingConversions.Count(c => c.IsDesignAppObject);
            StreamProgressReporter.ReportObjectToConvertCountUpdated(convertedIndex, currentPendingConversionsCount, objectIndex, currentDesignObjectsCount, ConversionType);
            foreach (var subChange in pcr.PendingConversions)
            {
              ConvertPendingConversion(changeResults, ref convertedIndex, ref objectIndex, ref errors, ref warnings, subChange, cancellationToken);
            }
          }

          // A parent's result is added after all of its nested results. The final order comes from
          // SortChangeResults, not from this order of insertion.
          changeResults.Add(new ChangeResult(conversionResult));
        }
        finally
        {
          // The indices advance in finally, so a failed or empty-geometry object still counts as
          // processed. convertedIndex starts at 1 in ConvertPendingConversions, so after the first
          // object it reads 2.
          Interlocked.Increment(ref convertedIndex);
          if (pendingConversion.IsDesignAppObject)
          {
            Interlocked.Increment(ref objectIndex);
          }
        }

        // Before any design object has been counted, 1 is reported instead of 0.
        var objectProgressIndex = objectIndex == 0 ? 1 : objectIndex;
        StreamProgressReporter.ReportObjectConverted(convertedIndex, objectProgressIndex, currentId, currentType, ConversionType, ConversionStatus.Success, "");
      }
      catch (OperationCanceledException)
      {
        // Cancellation is rethrown unchanged, so it is neither counted nor reported per object.
        throw;
      }
      catch (EmptyGeometryException ege)
      {
        // Empty geometry counts as a warning. No ChangeResult is added for that object, and
        // conversion moves on.
        Interlocked.Increment(ref warnings);
        StreamProgressReporter.ReportObjectConverted(convertedIndex, objectIndex, currentId, currentType, ConversionType, ConversionStatus.Warning, ege.Message);
      }
      catch (Exception e)
      {
        // Any other failure counts as an error and conversion goes on. A nested item marked
        // CannotContinue rethrows into its parent's catch, and it spreads further only if that
        // parent is also marked CannotContinue.
        Interlocked.Increment(ref errors);
        StreamProgressReporter.ReportObjectConverted(convertedIndex, objectIndex, currentId, currentType, ConversionType, ConversionStatus.Error, e.Message);

        if (pendingConversion.CannotContinue)
        {
          throw;
        }
      }
    }

    /// <summary>
    /// OrderBy is lazy, so sorting happens on enumeration: once for Any() in Convert and again for
    /// each later pass.
    /// </summary>
    protected IEnumerable<ChangeResult> SortChangeResults(IEnumerable<ChangeResult> conversionResults)
    {
      return conversionResults.OrderBy(cr => cr.ConversionResult, pendingConversionOrderComparer);
    }

    /// <summary>
    /// Reports conversion start with the top-level counts, converts every pending item into a
    /// concurrent bag, reports the warning and error totals, and returns the results sorted.
    /// </summary>
    protected virtual IEnumerable<ChangeResult> ConvertPendingConversions()
    {
      CancellationToken.ThrowIfCancellationRequested();
      var totalObjCount = PendingConversions.Count();
      var designAppObjCount = PendingConversions.Count(c => c.IsDesignAppObject);
      StreamProgressReporter.ReportConversionStarted(totalObjCount, designAppObjCount, ConversionType);
      var changeResults = new ConcurrentBag<ChangeResult>();

      var convertedIndex = 1;
      var objectWithGeometryIndex = 0;
      var errors = 0;
      var warnings = 0;

      if (EnableParallelConversion)
      {
        // Exceptions that escape ConvertPendingConversion here arrive wrapped in an
        // AggregateException, per Parallel.ForEach.
        Parallel.ForEach(PendingConversions, c =>
        {
          ConvertPendingConversion(changeResults, ref convertedIndex, ref objectWithGeometryIndex, ref errors, ref warnings, c, CancellationToken);
        });
      }
      else
      {
        foreach (var pendingConversion in PendingConversions)
        {
          ConvertPendingConversion(changeResults, ref convertedIndex, ref objectWithGeometryIndex, ref errors, ref warnings, pendingConversion, CancellationToken);
        }
      }

      // This is skipped if an exception escapes the loop, so no finish report is sent in that
      // case.
      StreamProgressReporter.ReportConversionFinished(totalObjCount, designAppObjCount, warnings, errors, ConversionType);

      // A second check catches a cancellation that arrived after the last object, before anything
      // is returned for publishing.
      CancellationToken.ThrowIfCancellationRequested();
      return SortChangeResults(changeResults);
    }

    protected async Task ValidateFingerprintsOrThrow()
    {
      // Validation is skipped when the fetched asset is not a DomainThreeDModelDynamicAsset. A
      // warning is logged only when something was returned.
      DomainObject latestAsset = await Transport.GetAsset(Project, AssetId, CancellationToken);
      if (latestAsset is not DomainThreeDModelDynamicAsset target)
      {
        if (latestAsset != null)
        {
          logger.LogWarning("Target asset is not a DomainThreeDModelDynamicAsset.");
        }
        return;
      }
      // Validation is skipped only when CheckFingerprints is false and the stored timestamp equals
      // the asset's. If CheckFingerprints is false but the timestamp differs, validation still
      // runs.
      if (!FingerprintValidationOptions.CheckFingerprints && target.ModifiedTimestamp == FingerprintValidationOptions.ModifiedTimestamp)
        return;

      // A null DocumentId is passed as Guid.Empty. Either helper can throw to abort the publish.
      FingerprintHelper.ValidateDocumentIdOrThrow(target, DocumentId ?? Guid.Empty);
      FingerprintHelper.ValidateFingerprintsOrThrow(target, FingerprintValidationOptions.CurrentFingerprint);
    }

    /// <summary>
    /// Iterates over the conversion results and wraps each result holding oversized DomainMesh
    /// objects in a glTF result. When
    /// <see cref="Zalsavex.Plugin.Core.Options.CorePluginOptions.UseGltf"/> is set every mesh is
    /// unconditionally converted to glTF.
    /// </summary>
    private void UpgradeDomainMeshesToGltf(IEnumerable<ChangeResult> conversionResults)
    {
      var upgradedCount = 0;
      bool alwaysGltf = options.UseGltf;
      foreach (var result in conversionResults)
      {
        // The upgraded meshes are gathered per result, so each result is wrapped at most once.
        var upgradeResults = new List<(DomainMesh mesh, System.Buffers.ReadOnlySequence<byte> glbData)>();
        foreach (var domainObject in result.ConversionResult.Objects)
        {
          if (domainObject is not DomainMesh mesh || mesh.Vertices == null || mesh.Faces == null) continue;

          // Approximate uncompressed size: 4 floats per vertex (x,y,z,w) + 2 ints per face (uint, 4 bytes each)
          long approxBytes = mesh.Vertices.Count * 4L * sizeof(float)
                           + mesh.Faces.Count * 2L * sizeof(uint)
                           + 512L;

          // The size estimate is 16 bytes per vertex, 8 per face and 512 extra. For example, 1000
          // vertices and 500 faces give 16000 + 4000 + 512 = 20512 bytes. Unless glTF is forced,
          // meshes at or under the threshold are left as they are.
          if (!alwaysGltf && approxBytes <= options.LargeMeshThresholdBytes) continue;

          var meshId = BuildMeshId(mesh);
          if (alwaysGltf)
            logger.LogDebug("Mesh {MeshId} ({ApproxSize} bytes), upgrading to glTF representation.", meshId, approxBytes);
          else
            logger.LogInformation("Mesh {MeshId} exceeds threshold ({ApproxSize} bytes), upgrading to glTF representation.", meshId, approxBytes);

          // The GLB data is produced while the mesh still holds its vertices and faces; they are
          // cleared only afterwards.
          var reference = MeshExtensions.GetGlbMesh(mesh);
          upgradeResults.Add((mesh, reference));
          // Clear the raw mesh data of the upgraded mesh
          mesh.Vertices = null;
          // With both lists now null, the null check at the top of the loop skips this mesh on any
          // later pass.
          mesh.Faces = null;
        }
        if (upgradeResults.Count > 0)
        {
          // The original result is wrapped, not replaced, and the wrapper keeps the list of meshes
          // with their GLB data.
          result.ConversionResult = new LargeMeshGltfResult(result.ConversionResult, upgradeResults);
          upgradedCount += upgradeResults.Count;
        }
      }
      if (upgradedCount > 0)
        logger.LogInformation("Upgraded {Count} mesh(es) to glTF representations.", upgradedCount);
    }

    /// <summary>
    /// Builds a log label from host IDs and the source ID. For example, Revit element 42 and source
    /// ID abc give "#42:abc". With no IDs the label is "unknown".
    /// </summary>
    private static string BuildMeshId(DomainMesh mesh)
    {
      var sb = new System.Text.StringBuilder();

      // Host native object ID
      if (mesh.ExternalProperties?.RevitObjectBase is { } revit)
        sb.Append($"#{revit.ElementId}");
      if (mesh.ExternalProperties?.RhinoObjectBase is { } rhino)
        sb.Append($"#{rhino.RhinoObjectId}");

      // Source ID
      if (mesh.SourceProperties?.SourceId is { } sourceId)
      {
        if (sb.Length > 0) sb.Append(':');
        sb.Append(sourceId);
      }

      return sb.Length > 0 ? sb.ToString() : "unknown";
    }
  }
}
