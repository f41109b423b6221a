/*
 * Turns extracted document nodes into DefaultStreamTask instances. CreateForAll compares the
 * document node with the published flat scene index, and CreateForDelta compares it with the last
 * streamed document node. Both build conversion options, get pending conversions from
 * conversionsCreator and pass them to CreateTask, which adds the shared transports and a fresh
 * notification service.
 */
using System;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Models;
using System.Threading;

namespace Zalsavex.Plugin.Revit.Streaming;

/// <summary>
/// The geometry stream tasks: a full one for the whole document against the published state of its asset, and a
/// delta one for the elements changed since the last stream. Settings are read once per task.
/// </summary>
internal partial class GeometryStreamTaskFactory
{
    public StreamTaskCreationResult CreateForAll(StreamTaskFullCreationOptions options, CancellationToken cancellationToken)
    {
        // Info, index and document node are dereferenced below, so a missing one fails before any
        // conversion work starts.
        if (options.Info is null || options.FlatSceneStateIndex is null || options.DocumentNode is null)
        {
            throw new InvalidOperationException("Invalid options for stream task creation.");
        }

        var info = options.Info;
        var documentNode = options.DocumentNode;
        // The overload publishing a bare document passes only a project id, so a project is built
        // from it here. Its ProjectGuid may be null, which becomes Guid.Empty below.
        var project = options.Project ?? new DomainProject { ProjectId = options.ProjectId };

        var conversionOptions = CreateConversionOptions(documentNode, info, options.Units, options.PublishingView,
            info.DocumentAssetName, options.ExtractionFilter, project.ProjectGuid);
        // A full task passes the overwrite decision and the raw published state to the creator; a
        // delta task passes false and null instead.
        var creatorOptions = new PendingConversionCreatorOptions(conversionOptions, info.ShouldCreateAsset, options.ModifiedElements,
            info.IsOverwrite, options.FlatSceneState, project.ProjectGuid ?? Guid.Empty);
        var pendingConversions = conversionsCreator.Create(documentNode, options.FlatSceneStateIndex, creatorOptions, options.CategoriesStateDiff);

        return new StreamTaskCreationResult(
            CreateTask(project, info, pendingConversions, options.ProgressReporter, options, cancellationToken), documentNode, info);
    }

    public StreamTaskCreationResult CreateForDelta(StreamTaskDeltaCreationOptions options, CancellationToken cancellationToken)
    {
        logger.LogTrace("Create Stream task for delta update.");
        // A delta needs both the new and the previous document node, since
        // conversionsCreator.Create compares the two rather than a published index.
        if (options.DocumentNode is null || options.LastDocumentNode is null)
        {
            throw new InvalidOperationException("Document node (next state) is required after collection.");
        }

        var state = options.DocumentState;
        var project = state.Project ?? throw new InvalidOperationException("Project is required for publishing.");
        // The delta's document and asset ids come from the DocumentState through
        // CreateForGeometryDelta, not from the caller.
        var info = StreamTaskCreationInfo.CreateForGeometryDelta(state, optionsMonitor.CurrentValue.IsZalsavex2);

        // The asset name comes from state.GeometryAsset.Name here, while a full task takes
        // info.DocumentAssetName.
        var conversionOptions = CreateConversionOptions(options.DocumentNode, info, state.Units, options.PublishingView,
            state.GeometryAsset.Name, options.ExtractionFilter, project.ProjectGuid);
        var creatorOptions = new PendingConversionCreatorOptions(conversionOptions, info.ShouldCreateAsset, options.ModifiedElements,
            false, null, project.ProjectGuid ?? Guid.Empty);
        var pendingConversions = conversionsCreator.Create(options.DocumentNode, options.LastDocumentNode, creatorOptions, options.CategoriesStateDiff);

        return new StreamTaskCreationResult(
            CreateTask(project, info, pendingConversions, state.ProgressReporter, options, cancellationToken), options.DocumentNode, info);
    }

    private Revit3DConversionOptions CreateConversionOptions(Extracting.Model.RevitMainDocumentNode documentNode, StreamTaskCreationInfo info,
        UnitSettings units, Autodesk.Revit.DB.View3D publishingView, string assetName, ExtractionFilter extractionFilter, Guid? projectGuid)
    {
        // Mesh quality, glTF use and the core options object come from one read of the core
        // options. Room boundary and native geometry settings are read from the Revit options
        // monitor.
        var coreOptions = optionsMonitor.CurrentValue;
        return new Revit3DConversionOptions(documentNode.Document, info.DocumentId, info.DocumentAssetId, documentNode.GeometryElementCache,
            units, coreOptions.MeshQuality, coreOptions.UseGltf, publishingView, assetName, extractionFilter.MainFilter,
            documentNode.CategoriesState, null, coreOptions, documentNode.FamilySymbolReferenceCache)
        {
            ProjectGuid = projectGuid ?? Guid.Empty,
            RoomBoundaryOptions = revitOptionsMonitor.CurrentValue.RoomBoundaryOptions,
            NativeGeometryExport = revitOptionsMonitor.CurrentValue.NativeGeometryExport,
        };
    }

    /// <summary>
    /// Both kinds of task use ConversionType.General and info's asset and document ids. Each task
    /// gets a new notification service and passes the caller's cancellation token on.
    /// </summary>
    private DefaultStreamTask CreateTask(DomainProject project, StreamTaskCreationInfo info,
        System.Collections.Generic.IEnumerable<Core.Conversions.Interfaces.IPendingConversion> pendingConversions, Core.Progress.IStreamProgressReporter progressReporter,
        StreamTaskCreationOptions options, CancellationToken cancellationToken) =>
        new(project,
            info.DocumentAssetId,
            ConversionType.General,
            pendingConversions,
            designAppConverter,
            progressReporter,
            transport,
            s3Transport,
            optionsMonitor.CurrentValue,
            info.DocumentId,
            options.FingerprintValidationOptions,
            new PluginProgressUpdatesNotificationService(notifications, logger),
            options.FinishedAction,
            loggerFactory.CreateLogger<DefaultStreamTask>(),
            cancellationToken);
}
