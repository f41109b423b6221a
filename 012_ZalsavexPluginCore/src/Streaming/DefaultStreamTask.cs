using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SharpGLTF.Schema2;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Metadata;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Publishing;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Streaming;

/// <summary>
/// A unit of work for converting and transferring design objects from a source to a destination.
/// </summary>
public class DefaultStreamTask : IStreamTask
{
    /// <summary>
    /// Falls back to NullLogger.Instance in the constructor, so it is never null after
    /// construction.
    /// </summary>
    private readonly ILogger logger;
    private readonly IConverter converter;
    private readonly PluginProgressUpdatesNotificationService? progressNotifications;
    private readonly IPublishingPipeline publishingPipeline;
    protected readonly CorePluginOptions options;
    /// <summary>
    /// Grows as converters return nested pending conversions, so progress totals can rise during
    /// conversion.
    /// </summary>
    private int currentPendingConversionsCount;
    private int currentDesignObjectsCount;
    private readonly ConversionResultOrderComparer pendingConversionOrderComparer = new ConversionResultOrderComparer();

    /// <summary>
    /// Gets or sets the opened source document's ID.
    /// If not provided, DocumentId validation will be skipped.
    /// </summary>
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

    public bool EnableParallelConversion { get; set; }
    public Action<PublishResult>? FinishedAction { get; set; }

    /// <summary>
    /// Gets or sets the <see cref="FingerprintValidationOptions"/> for this stream.
    /// If not provided, fingerprint validation will be skipped.
    /// </summary>
    public FingerprintValidationOptions? FingerprintValidationOptions { get; set; }

    /// <summary>
    /// Short form: no document ID, fingerprint options, progress notifications or finished action,
    /// so fingerprint and document checks are skipped.
    /// </summary>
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
        CancellationToken cancellationToken) : this(project, assetId, conversionType,
            pendingConversions, objectConverter, streamProgressReporter, transport, s3Transport, options,
            null, null, null, null, logger, cancellationToken)
    {
    }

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
        FingerprintValidationOptions? fingerprintValidationOptions,
        PluginProgressUpdatesNotificationService? progressNotifications,
        Action<PublishResult>? finishedAction,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        // Only the project is null-checked here; the other arguments are stored as given.
        project.ThrowIfNull(nameof(project));
        Project = project;
        AssetId = assetId;
        ConversionType = conversionType;
        PendingConversions = pendingConversions;
        StreamProgressReporter = streamProgressReporter;
        Transport = transport;
        S3Transport = s3Transport;
        converter = objectConverter;
        this.options = options;
        DocumentId = documentId;
        FingerprintValidationOptions = fingerprintValidationOptions;
        FinishedAction = finishedAction;
        this.progressNotifications = progressNotifications;
        this.logger = logger ?? NullLogger.Instance;
        CancellationToken = cancellationToken;
        // Enumerates PendingConversions here and again during conversion, so the sequence must
        // yield the same items each time it is enumerated.
        currentPendingConversionsCount = PendingConversions.Count();
        currentDesignObjectsCount = PendingConversions.Count(c => c.IsDesignAppObject);
        // The pipeline is chosen once here; changing options.IsZalsavex2 afterwards has no effect on
        // this task.
        IPublishingPipeline publishingPipeline = options.IsZalsavex2
            ? new Zalsavex2PublishingPipeline(Project, ConversionType, Transport, S3Transport, StreamProgressReporter, options, this.logger)
            : new Zalsavex1PublishingPipeline(Project, ConversionType, Transport, S3Transport, StreamProgressReporter, this.progressNotifications, options, this.logger);
        this.publishingPipeline = publishingPipeline;
    }

    
    /// <summary>
    /// Converts all pending conversions from the source application,
    /// validates fingerprints when configured,
    /// and publishes the converted objects to the server.
    /// </summary>
    public async Task<PublishResult> Start()
    {
        return await Stream().ConfigureAwait(false);
    }

    /// <summary>
    /// Orchestrates a stream: converts pending conversions, validates fingerprints, and publishes.
    /// </summary>
    protected virtual async Task<PublishResult> Stream()
    {
        Stopwatch stopwatch = new();
        // Null means the conversion produced no results, not that it failed.
        IEnumerable<ChangeResult>? conversionResults = await Convert(stopwatch);

        // Nothing to convert and publish, complete streaming state
        if (conversionResults == null)
        {
            // report completion
            StreamProgressReporter.ReportPublishingStarted(0, 0, ConversionType);
            StreamProgressReporter.ReportPublishingFinished(ConversionType, ConversionStatus.Success);
            return PublishResult.NothingToPublish;
        }

        // pre-publish validation
        if (FingerprintValidationOptions != null)
        {
            logger.LogInformation("Fingerprint options. Check fingerprints: {CheckFingerprints}",
                FingerprintValidationOptions.CheckFingerprints);
            using var timer = new TimeMeasurement("Fingerprint validation", logger, stopwatch, true);
            try
            {
                await ValidateFingerprintsOrThrow();
            }
            catch (Exception e) when (e is not OperationCanceledException and not AssetValidationException)
            {
                StreamProgressReporter.ReportPublishingFinished(ConversionType, ConversionStatus.Error);
                throw;
            }
        }

        // Upgrade oversized DomainMeshes to glTF representation before publishing.
        // When UseGltf is set, all meshes are upgraded regardless of size; otherwise only large meshes are upgraded.
        if (options.UseGltf || !options.IsZalsavex2)
        {
            using var meshUpgradeTimer = new TimeMeasurement("Domain mesh glTF upgrade", logger, stopwatch, true);
            UpgradeDomainMeshesToGltf(conversionResults);
        }

        using var publishTimer = new TimeMeasurement("Publish", logger, stopwatch, true);
        return await publishingPipeline.PublishAsync(conversionResults, AssetId, CancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts pending conversions and returns the results, or null when there is nothing to publish.
    /// </summary>
    protected virtual Task<IEnumerable<ChangeResult>?> Convert(Stopwatch stopwatch)
    {
        using var timer = new TimeMeasurement("Conversion", logger, stopwatch, true);
        IEnumerable<ChangeResult> result = ConvertPendingConversions();
        return result.Any() ? Task.FromResult<IEnumerable<ChangeResult>?>(result) : Task.FromResult<IEnumerable<ChangeResult>?>(null);
    }

    /// <summary>
    /// Converts a <see cref="IPendingConversion"/> to <see cref="ChangeResult"/> and adds it to the changeResults.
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
                IConversionResult result = converter.ToAlmetia(pendingConversion, cancellationToken);
                if (result is IPendingConversionResult pendingConversionResult)
                {
                    // Plain += is not atomic, so with EnableParallelConversion these totals can
                    // lose updates and serve only as progress figures.
                    currentPendingConversionsCount += pendingConversionResult.PendingConversions.Count();
                    currentDesignObjectsCount += pendingConversionResult.PendingConversions.Count(c => c.IsDesignAppObject);
                    StreamProgressReporter.ReportObjectToConvertCountUpdated(convertedIndex, currentPendingConversionsCount,
                        objectIndex, currentDesignObjectsCount, ConversionType);
                    foreach (IPendingConversion subConversion in pendingConversionResult.PendingConversions)
                    {
                        // Children are converted depth-first before the parent result is added; a
                        // CannotContinue failure in a child rethrows and skips adding the parent.
                        ConvertPendingConversion(changeResults, ref convertedIndex, ref objectIndex, ref errors, ref warnings,
                            subConversion, cancellationToken);
                    }
                }
                // order does not matter at this stage
                changeResults.Add(new ChangeResult(result));
            }
            finally
            {
                // Counts the object as processed even when conversion throws, so failed objects
                // still advance progress.
                Interlocked.Increment(ref convertedIndex);
                if (pendingConversion.IsDesignAppObject)
                {
                    Interlocked.Increment(ref objectIndex);
                }
            }
            // Reports 1 when no design-app object has been seen yet, presumably so the object
            // position never shows as zero.
            StreamProgressReporter.ReportObjectConverted(convertedIndex, objectIndex == 0 ? 1 : objectIndex, internalId,
                internalTypeName, ConversionType, ConversionStatus.Success, "");
        }
        catch (OperationCanceledException)
        {
            // allow the cancellation to propagate up to a clean cancellation in calling code
            throw;
        }
        catch (EmptyGeometryException e)
        {
            // don't treat empty geometries as errors
            Interlocked.Increment(ref warnings);
            StreamProgressReporter.ReportObjectConverted(convertedIndex, objectIndex, internalId, internalTypeName,
                ConversionType, ConversionStatus.Warning, e.Message);
        }
        catch (Exception e)
        {
            Interlocked.Increment(ref errors);
            StreamProgressReporter.ReportObjectConverted(convertedIndex, objectIndex, internalId, internalTypeName,
                ConversionType, ConversionStatus.Error, e.Message);
            // Other failures are counted and skipped, so one bad object does not abort the stream.
            if (pendingConversion.CannotContinue)
            {
                throw;
            }
        }
    }
    
    /// <summary>
    /// OrderBy is lazy; the comparer runs each time the returned sequence is enumerated.
    /// </summary>
    protected IEnumerable<ChangeResult> SortChangeResults(IEnumerable<ChangeResult> conversionResults)
    {
        // sort to convert dependent types in the proper order
        return conversionResults.OrderBy(cr => cr.ConversionResult, pendingConversionOrderComparer);
    }
    
    /// <summary>
    /// Converts all pending conversions to Almetia changes.
    /// </summary>
    /// <returns>sorted change results</returns>
    protected virtual IEnumerable<ChangeResult> ConvertPendingConversions()
    {
        CancellationToken.ThrowIfCancellationRequested();
        var currentPendingConversions = PendingConversions.Count();
        var currentDesignObjects = PendingConversions.Count(c => c.IsDesignAppObject);
        StreamProgressReporter.ReportConversionStarted(currentPendingConversions, currentDesignObjects, ConversionType);
        ConcurrentBag<ChangeResult> changeResults = [];
        // Starts at 1 while objectIndex starts at 0, so the converted index reported after an
        // increment runs one ahead of the count.
        int convertedIndex = 1;
        int objectIndex = 0;
        int errors = 0;
        int warnings = 0; 

        if (EnableParallelConversion)
        {
            // Parallel.ForEach wraps a CannotContinue or cancellation exception in
            // AggregateException, unlike the sequential path.
            Parallel.ForEach(PendingConversions,
                c => ConvertPendingConversion(changeResults, ref convertedIndex, ref objectIndex, ref errors, ref warnings, c,
                    CancellationToken));
        }
        else
        {
            foreach (IPendingConversion pendingConversion in PendingConversions)
            {
                ConvertPendingConversion(changeResults, ref convertedIndex, ref objectIndex, ref errors, ref warnings,
                    pendingConversion, CancellationToken);
            }
        }
        StreamProgressReporter.ReportConversionFinished(currentPendingConversions, currentDesignObjects, warnings, errors,
            ConversionType);

        // Checked again after conversion so a cancel that arrives late still stops publishing.
        CancellationToken.ThrowIfCancellationRequested();

        return SortChangeResults(changeResults);
    }

    
    /// <summary>
    /// Validates fingerprints before publishing. If fingerprints do not match, throws an exception.
    /// </summary>
    protected async Task ValidateFingerprintsOrThrow()
    {
        var existingAsset = await Transport.GetAsset(Project, AssetId, CancellationToken);
        // A missing asset or one of another type skips validation instead of failing.
        if (existingAsset is not DomainThreeDModelDynamicAsset threeDAsset)
        {
            if (existingAsset is not null)
            {
                logger.LogWarning("Target asset is not a DomainThreeDModelDynamicAsset.");
            }
            return;
        }

        // validate document id and fingerprints when check fingerprints is true
        // or the modified timestamp differs from the expected one
        if (FingerprintValidationOptions!.CheckFingerprints || threeDAsset.ModifiedTimestamp != FingerprintValidationOptions.ModifiedTimestamp)
        {
            // A null DocumentId is passed as Guid.Empty.
            FingerprintHelper.ValidateDocumentIdOrThrow(threeDAsset, DocumentId ?? default);
            FingerprintHelper.ValidateFingerprintsOrThrow(threeDAsset, FingerprintValidationOptions.CurrentFingerprint);
        }
    }

    /// <summary>
    /// Replaces every in-memory DomainMesh that meets the size threshold with a
    /// LargeMeshGltfResult. After replacement the vertices and faces arrays are cleared so
    /// the DomainMesh no longer holds the raw data — the GLB ReadOnlySequence is the sole
    /// representation going forward.
    /// </summary>
    private void UpgradeDomainMeshesToGltf(IEnumerable<ChangeResult> conversionResults)
    {
        int upgradedMeshCount = 0;
        // When UseGltf is set the user explicitly asked for gltf, so tag all mesh-like
        // meshes regardless of size. When forced only for the size threshold, keep the filter.
        bool upgradeAll = options.UseGltf;

        foreach (ChangeResult change in conversionResults)
        {
            var replacementsForChange = new List<(DomainMesh Original, ReadOnlySequence<byte> Glb)>();

            foreach (DomainObject domainObject in change.ConversionResult.Objects)
            {
                if (domainObject is not DomainMesh mesh ||
                    mesh.Vertices is null ||
                    mesh.Faces is null)
                    continue;

                // Estimated size, for example 1000 vertices and 500 faces give 16000 + 4000 + 512
                // = 20512 bytes.
                long meshSizeBytes = mesh.Vertices.Count * 16L + mesh.Faces.Count * 8L + 512L;
                // Equal to the threshold does not upgrade; only strictly larger meshes do, unless
                // UseGltf is set.
                if (!upgradeAll && meshSizeBytes <= options.LargeMeshThresholdBytes)
                    continue;

                string cacheId = BuildMeshId(mesh);
                if (upgradeAll)
                    logger.LogDebug("Mesh {MeshId} ({ApproxSize} bytes), upgrading to glTF representation.", cacheId, meshSizeBytes);
                else
                    logger.LogInformation("Mesh {MeshId} exceeds threshold ({ApproxSize} bytes), upgrading to glTF representation.", cacheId, meshSizeBytes);

                // Build the GLB.
                ReadOnlySequence<byte> glbSegment = mesh.GetGlbMesh();

                replacementsForChange.Add((mesh, glbSegment));

                // Clear the vertex/face data — GLB is now the sole representation.
                mesh.Vertices = null;
                mesh.Faces = null;
            }

            if (replacementsForChange.Count > 0)
            {
                // Wraps the original result so other objects in the change are kept alongside the
                // GLB replacements.
                change.ConversionResult = new LargeMeshGltfResult(
                    change.ConversionResult,
                    replacementsForChange);
                upgradedMeshCount += replacementsForChange.Count;
            }
        }

        if (upgradedMeshCount > 0)
            logger.LogInformation("Upgraded {Count} mesh(es) to glTF representations.", upgradedMeshCount);
    }

    /// <summary>
    /// Builds a short, human-readable identifier for a mesh used as its cache key.
    /// Falls back gracefully when the mesh has no Revit/Rhino/source metadata.
    /// </summary>
    private static string BuildMeshId(DomainMesh mesh)
    {
        var sb = new System.Text.StringBuilder();

        if (mesh.ExternalProperties?.RevitObjectBase != null)
            sb.Append($"#{mesh.ExternalProperties.RevitObjectBase.ElementId}");

        if (mesh.ExternalProperties?.RhinoObjectBase != null)
            sb.Append($"#{mesh.ExternalProperties.RhinoObjectBase.RhinoObjectId}");

        // The separator is added only when a Revit or Rhino part came before it.
        if (mesh.SourceProperties?.SourceId != null)
        {
            if (sb.Length > 0) sb.Append(':');
            sb.Append(mesh.SourceProperties.SourceId);
        }

        return sb.Length > 0 ? sb.ToString() : "unknown";
    }

}
