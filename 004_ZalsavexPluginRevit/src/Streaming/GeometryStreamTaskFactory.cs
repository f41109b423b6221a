/*
 * Builds DefaultStreamTask objects that publish Revit geometry, either for a whole document or for
 * the change between two collected document states. Both paths run in the same order. They
 * assemble Revit3DConversionOptions from the document and the current plugin options, then wrap
 * those in PendingConversionCreatorOptions. They ask the PendingConversionsCreator for the pending
 * conversions, then pass these, with the shared converter, transports and a progress-notification
 * wrapper, to a new DefaultStreamTask. Options are read from the monitors on each call, so a
 * settings change reaches the next task created, not one already built.
 */
using System;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Validation;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Options;
using System.Threading;

namespace Zalsavex.Plugin.Revit.Streaming;

/// <summary>
/// Holds only the services injected at construction; it keeps no per-task state, so both methods
/// can be called any number of times.
/// </summary>
internal class GeometryStreamTaskFactory
{
    private readonly PendingConversionsCreator conversionsCreator;
    private readonly DesignAppConverter designAppConverter;
    private readonly ITransport transport;
    private readonly IS3Transport s3Transport;
    private readonly IBackendNotificationService notifications;
    private readonly IOptionsMonitor<CorePluginOptions> optionsMonitor;
    private readonly IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor;
    /// <summary>
    /// Used to give each created DefaultStreamTask its own logger, while the field below serves
    /// this class and the progress-notification wrapper.
    /// </summary>
    private readonly ILoggerFactory loggerFactory;
    private readonly ILogger<GeometryStreamTaskFactory> logger;

    public GeometryStreamTaskFactory(
        PendingConversionsCreator conversionsCreator,
        DesignAppConverter designAppConverter,
        ITransport transport,
        IS3Transport s3Transport,
        IBackendNotificationService notifications,
        IOptionsMonitor<CorePluginOptions> optionsMonitor,
        IOptionsMonitor<RevitPluginOptions> revitOptionsMonitor,
        ILoggerFactory loggerFactory,
        ILogger<GeometryStreamTaskFactory> logger)
    {
        this.conversionsCreator = conversionsCreator;
        this.designAppConverter = designAppConverter;
        this.transport = transport;
        this.s3Transport = s3Transport;
        this.notifications = notifications;
        this.optionsMonitor = optionsMonitor;
        this.revitOptionsMonitor = revitOptionsMonitor;
        this.loggerFactory = loggerFactory;
        this.logger = logger;
    }

    /// <summary>
    /// Info, FlatSceneStateIndex and DocumentNode must all be set; if any is null an
    /// InvalidOperationException is thrown before any conversion work starts.
    /// </summary>
    public StreamTaskCreationResult CreateForAll(StreamTaskFullCreationOptions options, CancellationToken cancellationToken)
    {
        if (options.Info is null || options.FlatSceneStateIndex is null || options.DocumentNode is null)
        {
            throw new InvalidOperationException("Invalid options for stream task creation.");
        }

        var info = options.Info;
        var documentNode = options.DocumentNode;
        var categoriesState = documentNode.CategoriesState;

        // Without a project object, a DomainProject carrying only ProjectId is made, so the task
        // never gets null here; the ProjectGuid values below still read options.Project and
        // therefore fall back to Guid.Empty.
        var project = options.Project
            ?? new global::Zalsavex.Plugin.Core.Models.Domain.DomainProject { ProjectId = options.ProjectId };

        // The document node's own GeometryElementCache and family symbol reference cache are
        // passed in, whereas the delta path creates a fresh geometry cache for the publishing
        // view.
        var conversionOptions = new Revit3DConversionOptions(
            documentNode.Document,
            info.DocumentId,
            info.DocumentAssetId,
            documentNode.GeometryElementCache,
            options.Units,
            optionsMonitor.CurrentValue.MeshQuality,
            optionsMonitor.CurrentValue.UseGltf,
            options.PublishingView,
            info.DocumentAssetName,
            options.ExtractionFilter.MainFilter,
            categoriesState,
            options: optionsMonitor.CurrentValue,
            familySymbolReferenceCache: documentNode.FamilySymbolReferenceCache)        
                {
                    ProjectGuid = options.Project?.ProjectGuid ?? Guid.Empty,
                    RoomBoundaryOptions = revitOptionsMonitor.CurrentValue.RoomBoundaryOptions,
                    NativeGeometryExport = revitOptionsMonitor.CurrentValue.NativeGeometryExport
                };                    
        
        // In the full path the asset-creation and overwrite flags come from the creation info, and
        // the flat scene state list is passed through as given, possibly null.
        var pendingConversionsCreatorOptions = new PendingConversionCreatorOptions(
            conversionOptions,
            info.ShouldCreateAsset,
            options.ModifiedElements,
            info.IsOverwrite,
            options.FlatSceneState,
            options.Project?.ProjectGuid ?? Guid.Empty);

        // The creator gets the current node with the flat scene state index; the delta path passes
        // the previous document node in this position instead.
        var pendingConversions = conversionsCreator.Create(
            documentNode,
            options.FlatSceneStateIndex,
            pendingConversionsCreatorOptions,
            options.CategoriesStateDiff);

        var progressNotifications = new PluginProgressUpdatesNotificationService(
            notifications,
            logger);

        // The progress reporter and FinishedAction come straight from the options, so the caller
        // learns of completion through that callback.
        var streamTask = new DefaultStreamTask(
            project,
            assetId: info.DocumentAssetId,
            conversionType: ConversionType.Native,
            pendingConversions: pendingConversions,
            objectConverter: designAppConverter,
            streamProgressReporter: options.ProgressReporter,
            transport: transport,
            s3Transport: s3Transport,
            corePluginOptions: optionsMonitor.CurrentValue,
            documentId: info.DocumentId,
            fingerprintValidationOptions: options.FingerprintValidationOptions,
            progressNotifications: progressNotifications,
            finishedAction: options.FinishedAction,
            logger: loggerFactory.CreateLogger<DefaultStreamTask>(),
            cancellationToken);

        return new StreamTaskCreationResult(streamTask, documentNode, info);
    }

    /// <summary>
    /// Requires both the new DocumentNode and the LastDocumentNode; the creation info is derived
    /// from the document state through CreateForGeometryDelta, using the IsZalsavex2 option.
    /// </summary>
    public StreamTaskCreationResult CreateForDelta(StreamTaskDeltaCreationOptions options, CancellationToken cancellationToken)
    {
        logger.LogTrace("Create Stream task for delta update.");

        if (options.DocumentNode is null || options.LastDocumentNode is null)
        {
            throw new InvalidOperationException("Document node (next state) is required after collection.");
        }

        var documentState = options.DocumentState;
        var publishingView = options.PublishingView;
        var info = StreamTaskCreationInfo.CreateForGeometryDelta(documentState, optionsMonitor.CurrentValue.IsZalsavex2);

        // Category visibility state is taken from the new node, not from the last one.
        var six = options.DocumentNode.CategoriesState;
        
        // A new GeometryElementCache bound to the publishing view is created for every delta,
        // while the family symbol cache still comes from the new node; the asset name is read from
        // the document state's GeometryAsset.
        var conversionOptions = new Revit3DConversionOptions(
            documentState.Document,
            info.DocumentId,
            info.DocumentAssetId,
            new GeometryElementCache(publishingView),
            documentState.Units,
            optionsMonitor.CurrentValue.MeshQuality,
            optionsMonitor.CurrentValue.UseGltf,
            publishingView,
            documentState.GeometryAsset.Name,
            options.ExtractionFilter.MainFilter,
            six,
            options: optionsMonitor.CurrentValue,
            familySymbolReferenceCache: options.DocumentNode.FamilySymbolReferenceCache)
                {
                    ProjectGuid = documentState.Project?.ProjectGuid ?? Guid.Empty,
                    RoomBoundaryOptions = revitOptionsMonitor.CurrentValue.RoomBoundaryOptions,
                    NativeGeometryExport = revitOptionsMonitor.CurrentValue.NativeGeometryExport
                };

        // Overwrite is fixed to false and no flat scene state is supplied, so a delta task never
        // runs as an overwrite.
        var creatorOptions = new PendingConversionCreatorOptions(
            conversionOptions,
            info.ShouldCreateAsset,
            options.ModifiedElements,
            false,
            null,
            documentState.Project?.ProjectGuid ?? Guid.Empty);

        // Passing both the new and the last node lets the creator work from two states rather than
        // from a flat scene index.
        var pendingConversions = conversionsCreator.Create(
            options.DocumentNode,
            options.LastDocumentNode,
            creatorOptions,
            options.CategoriesStateDiff);

        var progressNotifications = new PluginProgressUpdatesNotificationService(notifications, logger);

        // Unlike the full path there is no fallback project: a null project throws
        // InvalidOperationException, and this happens after the pending conversions have already
        // been created.
        var streamTask = new DefaultStreamTask(
            documentState.Project ?? throw new InvalidOperationException("Project is required for publishing."),
            info.DocumentAssetId,
            ConversionType.Native,
            pendingConversions,
            designAppConverter,
            documentState.ProgressReporter,
            transport,
            s3Transport,
            optionsMonitor.CurrentValue,
            info.DocumentId,
            options.FingerprintValidationOptions,
            progressNotifications,
            options.FinishedAction,
            loggerFactory.CreateLogger<DefaultStreamTask>(),
            cancellationToken);

        // The result carries the new node, so it becomes the state the next delta is compared
        // with.
        return new StreamTaskCreationResult(streamTask, options.DocumentNode, info);
    }
}
