/*
 * Bundles the inputs a stream task is created from for one Revit document, either read from a
 * DocumentState or passed as explicit values. The state path takes the publishing view, units,
 * project id, progress reporter and project from the state and then runs the explicit-value
 * constructor, so both paths meet in one place. StreamTaskFullCreationOptions adds creation info
 * and flat scene state data on top.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Models;
using System.Collections.Immutable;

namespace Zalsavex.Plugin.Revit.Streaming;

internal abstract class StreamTaskCreationOptions
{
    public RevitMainDocumentNode DocumentNode { get; }
    public Zalsavex.Plugin.Revit.Extracting.ExtractionFilter ExtractionFilter { get; }
    public View3D PublishingView { get; }
    public UnitSettings Units { get; }
    public long ProjectId { get; }
    /// <summary>
    /// Settable only from this class or its subclasses; the state-based constructors assign it
    /// after the base constructor has run.
    /// </summary>
    public DomainProject Project { get; protected set; }
    public IStreamProgressReporter ProgressReporter { get; }
    /// <summary>
    /// Being an ImmutableHashSet, the set that is passed in cannot change after the options are
    /// built.
    /// </summary>
    public ImmutableHashSet<ElementId> ModifiedElements { get; }
    public FingerprintValidationOptions FingerprintValidationOptions { get; }
    /// <summary>
    /// The only publicly settable property, so a finished callback can be attached after the
    /// options are built.
    /// </summary>
    public Action<PublishResult> FinishedAction { get; set; }
    public CategoriesStateDiff CategoriesStateDiff { get; }

    /// <summary>
    /// Throws if the state's publishing view is null, before any property is assigned.
    /// </summary>
    protected StreamTaskCreationOptions(
        RevitMainDocumentNode documentNode,
        DocumentState state,
        FingerprintValidationOptions fingerprintValidationOptions,
        Zalsavex.Plugin.Revit.Extracting.ExtractionFilter extractionFilter,
        ImmutableHashSet<ElementId> modifiedElements,
        CategoriesStateDiff? categoriesStateDiff = null) : this(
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

    /// <summary>
    /// Project is not assigned here, so it stays at its default unless a subclass sets it. The
    /// publishing view is null-checked again, which makes it required on every path; the other
    /// references, including the document node and the categories diff, are stored without checks.
    /// </summary>
    protected StreamTaskCreationOptions(
        RevitMainDocumentNode documentNode,
        View3D publishingView,
        UnitSettings units,
        long projectId,
        IStreamProgressReporter progressReporter,
        FingerprintValidationOptions fingerprintValidationOptions,
        Zalsavex.Plugin.Revit.Extracting.ExtractionFilter extractionFilter,
        ImmutableHashSet<ElementId> modifiedElements,
        CategoriesStateDiff? categoriesStateDiff = null)
    {
        DocumentNode = documentNode;
        FingerprintValidationOptions = fingerprintValidationOptions;
        ExtractionFilter = extractionFilter;
        PublishingView = publishingView.ThrowIfNull(nameof(publishingView));
        Units = units;
        ProjectId = projectId;
        ProgressReporter = progressReporter;
        ModifiedElements = modifiedElements;
        CategoriesStateDiff = categoriesStateDiff;
    }
}

internal class StreamTaskFullCreationOptions : StreamTaskCreationOptions
{
    public StreamTaskCreationInfo Info { get; }
    public FlatSceneStateIndex FlatSceneStateIndex { get; }
    /// <summary>
    /// Optional; null when the caller supplies no flat scene state.
    /// </summary>
    public IReadOnlyList<DomainObject>? FlatSceneState { get; }

    /// <summary>
    /// Calls the explicit-value base constructor with values read from the state, then sets Project
    /// from the same state, giving the same result as the state-based base constructor.
    /// </summary>
    public StreamTaskFullCreationOptions(
        RevitMainDocumentNode documentNode,
        FlatSceneStateIndex flatSceneStateIndex,
        DocumentState state,
        FingerprintValidationOptions fingerprintValidationOptions,
        Zalsavex.Plugin.Revit.Extracting.ExtractionFilter extractionFilter,
        ImmutableHashSet<ElementId> modifiedElements,
        StreamTaskCreationInfo info,
        CategoriesStateDiff? categoriesStateDiff = null,
        IReadOnlyList<DomainObject>? flatSceneState = null) : base(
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
        Info = info;
        FlatSceneStateIndex = flatSceneStateIndex;
        FlatSceneState = flatSceneState;
    }

    /// <summary>
    /// Like the explicit-value base constructor, this overload leaves Project unassigned.
    /// </summary>
    public StreamTaskFullCreationOptions(
        RevitMainDocumentNode documentNode,
        FlatSceneStateIndex flatSceneStateIndex,
        View3D publishingView,
        UnitSettings units,
        long projectId,
        IStreamProgressReporter progressReporter,
        FingerprintValidationOptions fingerprintValidationOptions,
        Zalsavex.Plugin.Revit.Extracting.ExtractionFilter extractionFilter,
        ImmutableHashSet<ElementId> modifiedElements,
        StreamTaskCreationInfo info,
        CategoriesStateDiff? categoriesStateDiff = null,
        IReadOnlyList<DomainObject>? flatSceneState = null) : base(
            documentNode,
            publishingView,
            units,
            projectId,
            progressReporter,
            fingerprintValidationOptions,
            extractionFilter,
            modifiedElements,
            categoriesStateDiff)
    {
        Info = info;
        FlatSceneStateIndex = flatSceneStateIndex;
        FlatSceneState = flatSceneState;
    }
}
