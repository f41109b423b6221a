/*
 * Publishes Revit sheets into a 3D model asset in two phases on the same instance.
 * CreatePendingConversions reads the ordered sheet list on the main thread and diffs it against
 * what is already published: an empty index for a new model, otherwise a snapshot rebuilt from the
 * transport. It then queues view, title-delete and sheet-delete conversions and records each
 * created or modified difference in sheetChangesById. CreateChanges takes the conversion results,
 * attaches each converted DomainSheet to the owning model, assigns its ids and replaces the
 * ordered sheet assets. CreatePendingConversions must run first, because AssignSheetIds reads the
 * differences and title block types that it stores.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Services.StandardLibrary.Extensions;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.SheetSet;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.Snapshot;
using Zalsavex.Plugin.UI.Abstractions;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Zalsavex.Plugin.Revit.Streaming;

/// <summary>
/// Publishes Revit sheets as embedded <see cref="DomainSheet"/> objects
/// on a <see cref="DomainThreeDModelDynamicAsset"/>.
/// </summary>
internal sealed class Zalsavex2SheetPublisher : ISheetPublisher
{
    private readonly ITransport transport;
    private readonly IStandardLibraryService standardLibraryService;
    private readonly IMainThreadDispatcher mainThreadDispatcher;
    private readonly DomainProject project;
    private readonly SheetPublishTarget target;
    private readonly SheetSetManager sheetSetManager;
    private readonly RevitSheetConversionOptions conversionOptions;
    private readonly SheetAssets sheets;
    private readonly double toAlmetiaScale;
    private readonly ILogger logger;
    /// <summary>
    /// Keyed by sheet object id and cleared on each CreatePendingConversions call, so it holds only
    /// the latest diff. AssignSheetIds reads it to reuse the ids of the previously published sheet.
    /// </summary>
    private readonly Dictionary<Guid, RevitSheetDifference> sheetChangesById = new();

    /// <summary>
    /// Starts empty, so if CreateChanges runs before CreatePendingConversions no title block type
    /// can be matched.
    /// </summary>
    private IReadOnlyList<TitleBlockType> titleBlockTypes = Array.Empty<TitleBlockType>();

    public Zalsavex2SheetPublisher(
        ITransport transport,
        IStandardLibraryService standardLibraryService,
        IMainThreadDispatcher mainThreadDispatcher,
        DomainProject project,
        SheetPublishTarget target,
        SheetSetManager sheetSetManager,
        RevitSheetConversionOptions conversionOptions,
        SheetAssets sheets,
        double toAlmetiaScale,
        ILogger<Zalsavex2SheetPublisher> logger)
    {
        this.transport = transport.ThrowIfNull(nameof(transport));
        this.standardLibraryService = standardLibraryService.ThrowIfNull(nameof(standardLibraryService));
        this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull(nameof(mainThreadDispatcher));
        this.project = project.ThrowIfNull(nameof(project));
        this.target = target.ThrowIfNull(nameof(target));
        this.sheetSetManager = sheetSetManager.ThrowIfNull(nameof(sheetSetManager));
        this.conversionOptions = conversionOptions.ThrowIfNull(nameof(conversionOptions));
        this.sheets = sheets.ThrowIfNull(nameof(sheets));
        // Not validated; it is only used as a multiplier when a converted sheet has no size of its
        // own.
        this.toAlmetiaScale = toAlmetiaScale;
        this.logger = logger.ThrowIfNull(nameof(logger));
    }

    public SheetAssets Sheets => sheets;

    public async Task<SheetSetPendingConversionList> CreatePendingConversions(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DomainThreeDModelDynamicAsset model = target.Model;
        Guid modelId = model.ObjectId;
        // Revit API access, including the element collector in HasTitleBlock, goes through the
        // dispatcher. A null result becomes an empty list, so the diff then sees no selected
        // sheets.
        List<(ElementId SheetId, bool HasTitleBlock)> selectedSheets = mainThreadDispatcher.Invoke(() =>
            sheetSetManager.GetOrderedViewList()
                .OfType<ViewSheet>()
                .Select(sheet => (SheetId: sheet.Id, HasTitleBlock: HasTitleBlock(sheet)))
                .ToList()) 
            ?? new List<(ElementId SheetId, bool HasTitleBlock)>();

        // A new model has nothing published yet, so it skips the round trip to the transport.
        FlatSceneSheetIndex previous = target.IsNewModel
            ? FlatSceneSheetIndex.Empty
            : await ReconstructSnapshot(model, cancellationToken);

        var diff = Zalsavex2SheetDiffer.Diff(previous, selectedSheets, modelId);
        titleBlockTypes = await LoadTitleBlockTypes(cancellationToken);
        sheetChangesById.Clear();
        var pending = new SheetSetPendingConversionList(conversionOptions.DocumentId);

        // Created and modified sheets both become view conversions carrying their change type.
        // Each difference is stored first so that AssignSheetIds can later find the published ids
        // for that sheet.
        foreach (RevitSheetDifference difference in diff.Created.Concat(diff.Modified))
        {
            sheetChangesById[difference.SheetId] = difference;
            pending.AddViewConversion(
                difference.ElementId,
                difference.SheetId,
                difference.ChangeType,
                conversionOptions);

            // A sheet whose title block was removed is still reconverted and also gets a separate
            // title-delete conversion against the owning model.
            if (difference.IsTitleBlockRemoved)
            {
                pending.AddZalsavex2SheetTitleDeleteConversion(difference, target.OwningModel);
            }
        }

        foreach (RevitSheetDifference difference in diff.Deleted)
        {
            pending.AddZalsavex2SheetDeleteConversion(difference, target.OwningModel);
        }

        return pending;
    }

    public List<ChangeResult> CreateChanges(IEnumerable<ChangeResult> conversionResults)
    {
        conversionResults.ThrowIfNull(nameof(conversionResults));

        DomainDocumentAssetReference owningModel = target.OwningModel;
        Guid modelId = owningModel.Target.ObjectId;
        var changes = new List<ChangeResult>();
        
        // The returned list holds at most this one change, the new model as a created object.
        // Converted sheets go into sheets instead of into the list.
        if (target.IsNewModel)
        {
            changes.Add(CreateObjectChange(owningModel.Target, DomainChangeType.Created));
        }

        var publishedSheets = new List<SheetAsset>();
        foreach (ChangeResult change in conversionResults)
        {
            // Deleted results are left out of publishedSheets, so they are not part of the ordered
            // list passed to ReplaceOrdered.
            if (change.ConversionResult.ChangeType == DomainChangeType.Deleted)
            {
                continue;
            }

            // Only image results whose element is a ViewSheet and whose first object is a
            // DomainSheet are published. Any other result is skipped without logging.
            if (change.ConversionResult is not ImageConversionResult image
                || image.Element is not ViewSheet viewSheet
                || image.Objects.FirstOrDefault() is not DomainSheet domainSheet)
            {
                continue;
            }

            domainSheet.ParentObjectId = modelId;
            domainSheet.ParentModel = owningModel;
            AssignSheetIds(domainSheet, viewSheet.Id, modelId);

            // Falls back to the sheet outline in Revit units times toAlmetiaScale when the converter
            // gave no size. For example, a 2.0 by 1.5 outline with a scale of 0.3048 gives 0.6096
            // by 0.4572.
            Size size = domainSheet.Width is { } width && domainSheet.Height is { } height
                ? new Size(width, height)
                : new Size(
                    (viewSheet.Outline.Max.U - viewSheet.Outline.Min.U) * toAlmetiaScale,
                    (viewSheet.Outline.Max.V - viewSheet.Outline.Min.V) * toAlmetiaScale);

            publishedSheets.Add(sheets.UpdateContent(domainSheet, size, viewSheet));
        }

        // The order follows the order of conversionResults after skipped entries are removed.
        sheets.ReplaceOrdered(publishedSheets);
        return changes;
    }

    private async Task<FlatSceneSheetIndex> ReconstructSnapshot(
        DomainThreeDModelDynamicAsset model,
        CancellationToken cancellationToken)
    {
        var rebuilder = new Zalsavex2SheetSnapshotRebuilder(transport, PluginFacade.GetLogger<Zalsavex2SheetSnapshotRebuilder>());
        // A failed reconstruction is treated like a new model, and the diff runs against an empty
        // index.
        if (!await rebuilder.Reconstruct(project, model.ObjectId, cancellationToken))
        {
            return FlatSceneSheetIndex.Empty;
        }

        FlatSceneSheetIndex snapshot = FlatSceneSheetIndex.FromScene(rebuilder.FlatSceneState, model.ObjectId);
        // Only raises the model's changeset version to the snapshot's value and never lowers it.
        // For example, a model at 3 and a snapshot at 5 leave the model at 5.
        if (snapshot.ChangesetVersion > model.ChangesetVersion)
        {
            model.ChangesetVersion = snapshot.ChangesetVersion;
        }

        return snapshot;
    }

    private void AssignSheetIds(DomainSheet sheet, ElementId elementId, Guid modelId)
    {
        // With no entry, difference and published are null, so every id is derived from the
        // element id.
        sheetChangesById.TryGetValue(sheet.ObjectId, out RevitSheetDifference? difference);
        DomainSheet? published = difference?.Published;
        // Keeps a non-empty id from the previously published sheet. Otherwise it derives one from
        // the element id, the model id and the label "image"; the other ids use "placement" and
        // "title-block".
        sheet.ImageId = published is not null && published.ImageId != Guid.Empty
            ? published.ImageId
            : elementId.ToExternalId(modelId, "image").ToStableGuid();
        sheet.DrawingContentId = published is not null && published.DrawingContentId != Guid.Empty
            ? published.DrawingContentId
            : elementId.ToExternalId(modelId, "placement").ToStableGuid();

        // Title block fields are set only when the stored difference reports a title block. A
        // sheet missing from sheetChangesById gets none.
        if (difference?.HasTitleBlock != true)
        {
            return;
        }

        // Matches against the sheet's width and height as already set on the DomainSheet. If no
        // type matches, the title block fields are left as they are.
        TitleBlockType? titleBlockType = titleBlockTypes.ClosestTo(sheet.Width, sheet.Height);
        if (titleBlockType is null)
        {
            return;
        }

        sheet.TitleBlockTypeId = titleBlockType.AssetId;
        sheet.TitleBlockWidthMeters = titleBlockType.WidthMeters;
        sheet.TitleBlockHeightMeters = titleBlockType.HeightMeters;
        sheet.TitleBlockId = published is not null && published.TitleBlockId != Guid.Empty
            ? published.TitleBlockId
            : elementId.ToExternalId(modelId, "title-block").ToStableGuid();
    }

    private async Task<IReadOnlyList<TitleBlockType>> LoadTitleBlockTypes(CancellationToken cancellationToken)
    {
        // Any exception, including cancellation, is logged and turns into an empty list. Sheets
        // then publish without title block data instead of the whole publish failing.
        try
        {
            return await standardLibraryService.GetTitleBlockTypesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Title block types are not available. Sheets publish without a Zalsavex title block.");
            return Array.Empty<TitleBlockType>();
        }
    }

    private static bool HasTitleBlock(ViewSheet viewSheet)
    {
        // The collector is scoped to the view, so it finds title block instances placed on this
        // sheet, not the title block types. Any single instance makes the result true.
        return new FilteredElementCollector(viewSheet.Document, viewSheet.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType()
            .FirstElementId() != ElementId.InvalidElementId;
    }

    /// <summary>
    /// Shared by every object change; each one gets a conversion order of 0.
    /// </summary>
    private static readonly List<int> zeroConversionOrder = new() { 0 };

    private static ChangeResult CreateObjectChange(DomainObject domainObject, DomainChangeType changeType)
    {
        return new ChangeResult(new ConversionResult(
            zeroConversionOrder,
            new DomainObjects(domainObject),
            changeType: changeType));
    }
}
