/*
 * Holds the inputs a stream task factory needs: the collected document node, extraction filter,
 * publishing 3D view, units, project, progress reporter, modified elements, fingerprint validation
 * settings and an optional categories diff. The abstract base can be filled from a DocumentState
 * or from explicit values. The full-publish subclass adds creation info, the flat scene state
 * index and an optional flat scene state. Only the publishing view is null-checked in these
 * constructors; other values are stored as given.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Models;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Revit.TemporaryGraphics;
using Zalsavex.Plugin.Revit.Comments;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.Core.Validation;
using Zalsavex.Plugin.Core.Progress;

namespace Zalsavex.Plugin.Revit.Streaming;

internal abstract class StreamTaskCreationOptions
{
    public RevitMainDocumentNode DocumentNode { get; }
    public ExtractionFilter ExtractionFilter { get; }
    public View3D PublishingView { get; }

    public UnitSettings Units { get; }

    public long ProjectId { get; }
    /// <summary>
    /// Set only by the DocumentState-based constructors; with explicit values it stays unset, and
    /// CreateForAll then builds a project from ProjectId alone.
    /// </summary>
    public DomainProject Project { get; protected set; }

    public IStreamProgressReporter ProgressReporter { get; }

    public ImmutableHashSet<ElementId> ModifiedElements { get; }

    public FingerprintValidationOptions FingerprintValidationOptions { get; }
    /// <summary>
    /// Settable after construction, so the completion callback can be attached once the options
    /// object exists.
    /// </summary>
    public System.Action<PublishResult>? FinishedAction { get; set; }
    public CategoriesStateDiff? CategoriesStateDiff { get; }

    /// <summary>
    /// Reads the publishing view from the state's PublishViewManager and throws through ThrowIfNull
    /// when there is none, then copies the state's project, which the other constructor leaves
    /// unset.
    /// </summary>
    protected StreamTaskCreationOptions(
        RevitMainDocumentNode documentNode,
        DocumentState state,
        FingerprintValidationOptions fingerprintValidationOptions,
        ExtractionFilter extractionFilter,
        ImmutableHashSet<ElementId> modifiedElements,
        CategoriesStateDiff? categoriesStateDiff = null)
        : this(
            documentNode,
            state.PublishViewManager.PublishingView.ThrowIfNull(nameof(state.PublishViewManager.PublishingView)),
            state.Units,
            state.ProjectId,
            state.ProgressReporter,
            fingerprintValidationOptions,
            extractionFilter,
            modifiedElements,
            categoriesStateDiff)
    {
        Project = state.Project;            
    }

    protected StreamTaskCreationOptions(
        RevitMainDocumentNode documentNode,
        View3D publishingView,
        UnitSettings units,
        long projectId,
        IStreamProgressReporter progressReporter,
        FingerprintValidationOptions fingerprintValidationOptions,
        ExtractionFilter extractionFilter,
        ImmutableHashSet<ElementId> modifiedElements,
        CategoriesStateDiff? categoriesStateDiff = null)
    {
        DocumentNode = documentNode;
        FingerprintValidationOptions = fingerprintValidationOptions;
        ExtractionFilter = extractionFilter;
        // Checked again here so the explicit-value route also rejects a missing view.
        PublishingView = publishingView.ThrowIfNull(nameof(publishingView));
        Units = units;
        ProjectId = projectId;
        ProgressReporter = progressReporter;
        ModifiedElements = modifiedElements;
        CategoriesStateDiff = categoriesStateDiff;
    }        
}

/// <summary>
/// Options for a full publish; GeometryStreamTaskFactory.CreateForAll also needs Info and
/// FlatSceneStateIndex to be non-null, although these constructors do not check them.
/// </summary>
internal class StreamTaskFullCreationOptions : StreamTaskCreationOptions
{
    public StreamTaskCreationInfo Info { get; }
    public FlatSceneStateIndex FlatSceneStateIndex { get; }
    public IReadOnlyList<DomainObject>? FlatSceneState { get; }

    /// <summary>
    /// Same inputs as the base DocumentState constructor, but it chains to the explicit-value base
    /// constructor and copies Project itself.
    /// </summary>
    public StreamTaskFullCreationOptions(
        RevitMainDocumentNode documentNode,
        FlatSceneStateIndex flatSceneStateIndex,
        DocumentState state,
        FingerprintValidationOptions fingerprintValidationOptions,
        ExtractionFilter extractionFilter,
        ImmutableHashSet<ElementId> modifiedElements,
        StreamTaskCreationInfo info,
        CategoriesStateDiff? categoriesStateDiff = null,
        IReadOnlyList<DomainObject>? flatSceneState = null)
        : base(
            documentNode,
            state.PublishViewManager.PublishingView.ThrowIfNull(nameof(state.PublishViewManager.PublishingView)),
            state.Units,
            state.ProjectId,
            state.ProgressReporter,
            fingerprintValidationOptions,
            extractionFilter,
            modifiedElements, categoriesStateDiff)
    {
        Project = state.Project;            
        Info = info;
        FlatSceneStateIndex = flatSceneStateIndex;
        FlatSceneState = flatSceneState;
    }

    /// <summary>
    /// Explicit-value variant: Project stays unset, so the created task falls back to a project
    /// carrying only ProjectId, and the conversion options get Guid.Empty as ProjectGuid.
    /// </summary>
    public StreamTaskFullCreationOptions(
        RevitMainDocumentNode documentNode,
        FlatSceneStateIndex flatSceneStateIndex,
        View3D publishingView,
        UnitSettings units,
        long projectId,
        IStreamProgressReporter progressReporter,
        FingerprintValidationOptions fingerprintValidationOptions,
        ExtractionFilter extractionFilter,
        ImmutableHashSet<ElementId> modifiedElements,
        StreamTaskCreationInfo info,
        CategoriesStateDiff? categoriesStateDiff = null,
        IReadOnlyList<DomainObject>? flatSceneState = null)
        : base(
            documentNode,
            publishingView,
            units,
            projectId,
            progressReporter,
            fingerprintValidationOptions,
            extractionFilter,
            modifiedElements, categoriesStateDiff)
    {
        Info = info;
        FlatSceneStateIndex = flatSceneStateIndex;
        FlatSceneState = flatSceneState;
    }
}
