/*
 * Publishes a Revit document's sheets into a 3D model asset in two steps. CreatePendingConversions
 * reads the ordered sheets on the main thread and diffs them against a snapshot rebuilt from the
 * transport, or against an empty snapshot for a new model. From that diff it queues view
 * conversions for created and modified sheets, plus delete conversions for removed sheets and
 * removed title blocks. CreateChanges takes the finished conversion results, attaches each
 * converted sheet to the owning model, sizes it and replaces the ordered sheet assets. For a new
 * model it also returns a create change for the model itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.SheetSet;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.Revit.Snapshot;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Revit.Streaming;

internal sealed partial class Zalsavex2SheetPublisher(
    ITransport transport,
    IStandardLibraryService standardLibraryService,
    IMainThreadDispatcher mainThreadDispatcher,
    DomainProject project,
    SheetPublishTarget target,
    SheetSetManager sheetSetManager,
    RevitSheetConversionOptions conversionOptions,
    SheetAssets sheets,
    double toAlmetiaScale,
    ILogger<Zalsavex2SheetPublisher> logger) : ISheetPublisher
{
    private readonly ITransport transport = transport.ThrowIfNull(nameof(transport));

    private readonly IStandardLibraryService standardLibraryService = standardLibraryService.ThrowIfNull(
        nameof(standardLibraryService));

    private readonly IMainThreadDispatcher mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull(
        nameof(mainThreadDispatcher));

    private readonly DomainProject project = project.ThrowIfNull(nameof(project));

    private readonly SheetPublishTarget target = target.ThrowIfNull(nameof(target));

    private readonly SheetSetManager sheetSetManager = sheetSetManager.ThrowIfNull(nameof(sheetSetManager));

    private readonly RevitSheetConversionOptions conversionOptions = conversionOptions.ThrowIfNull(
        nameof(conversionOptions));

    private readonly SheetAssets sheets = sheets.ThrowIfNull(nameof(sheets));

    private readonly double toAlmetiaScale = toAlmetiaScale;

    private readonly ILogger logger = logger.ThrowIfNull(nameof(logger));

    /// <summary>
    /// Keyed by sheet id and cleared and refilled on each CreatePendingConversions call with the
    /// created and modified differences. A later difference with the same id overwrites an earlier
    /// one.
    /// </summary>
    private readonly Dictionary<Guid, RevitSheetDifference> sheetChangesById = [];

    private IReadOnlyList<TitleBlockType> titleBlockTypes = [];

    /// <summary>
    /// Single-entry conversion order shared by every object change this publisher builds.
    /// </summary>
    private static readonly List<int> zeroConversionOrder = [0];

    public SheetAssets Sheets
        => sheets;

    public async Task<SheetSetPendingConversionList> CreatePendingConversions(
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        DomainThreeDModelDynamicAsset model = target.Model;

        Guid modelId = model.ObjectId;

        // Revit API reads are marshalled through the main-thread dispatcher. A null result becomes
        // an empty list, which the differ then treats as a document with no live sheets.
        List<(ElementId ElementId, bool HasTitleBlock)> liveSheets =
            mainThreadDispatcher.Invoke(() => sheetSetManager.GetOrderedViewList()
                .OfType<ViewSheet>()
                .Select(sheet => (sheet.Id, HasTitleBlock(sheet)))
                .ToList()) ?? [];

        // A new model has no stored state, so against the empty index every live sheet diffs as
        // created.
        FlatSceneSheetIndex snapshotIndex = target.IsNewModel
            ? FlatSceneSheetIndex.Empty
            : await ReconstructSnapshot(model, cancellationToken);

        Difference<RevitSheetDifference> changes =
            Zalsavex2SheetDiffer.Diff(snapshotIndex, liveSheets, modelId);

        // Loaded after the diff on every call; if the library call fails this becomes an empty
        // list rather than an error.
        titleBlockTypes = await LoadTitleBlockTypes(cancellationToken);

        sheetChangesById.Clear();

        SheetSetPendingConversionList pending = new(conversionOptions.DocumentId);
        // Created sheets are queued before modified ones. A sheet whose title block was removed
        // gets both its view conversion and a separate title delete conversion.
        foreach (RevitSheetDifference difference in changes.Created.Concat(changes.Modified))
        {
            sheetChangesById[difference.SheetId] = difference;
            pending.AddViewConversion(
                difference.ElementId,
                difference.SheetId,
                difference.ChangeType,
                conversionOptions);

            if (difference.IsTitleBlockRemoved)
            {
                pending.AddZalsavex2SheetTitleDeleteConversion(difference, target.OwningModel);
            }
        }

        // Deleted sheets get no view conversion, only a delete conversion tied to the owning
        // model.
        foreach (RevitSheetDifference deletedSheet in changes.Deleted)
        {
            pending.AddZalsavex2SheetDeleteConversion(deletedSheet, target.OwningModel);
        }

        return pending;
    }

    public List<ChangeResult> CreateChanges(
        IEnumerable<ChangeResult> conversionResults)
    {
        conversionResults.ThrowIfNull(nameof(conversionResults));

        DomainDocumentAssetReference owningModel = target.OwningModel;
        Guid modelId = owningModel.Target.ObjectId;

        List<ChangeResult> changes = [];

        // The returned list holds at most this one model change. Converted sheets do not go into
        // it; they go into the sheet assets through ReplaceOrdered.
        if (target.IsNewModel)
        {
            changes.Add(CreateObjectChange(owningModel.Target, DomainChangeType.Create));
        }

        List<SheetAsset> publishedAssets = [];

        foreach (ChangeResult change in conversionResults)
        {
            // Skips deletes and any result that is not an image conversion of a ViewSheet whose
            // first object is a DomainSheet. Skipped results leave no entry in the published list.
            if (change.ConversionResult.ChangeType == DomainChangeType.Delete ||
                change.ConversionResult is not ImageConversionResult imageResult ||
                imageResult.Element is not ViewSheet viewSheet ||
                imageResult.Objects.FirstOrDefault() is not DomainSheet assetSheet)
            {
                continue;
            }

            assetSheet.ParentObjectId = modelId;
            assetSheet.ParentModel = owningModel;

            AssignSheetIds(assetSheet, viewSheet.Id, modelId);

            // The converted width and height are used when both are present; otherwise the sheet
            // outline in Revit units is scaled by toAlmetiaScale, so an outline 2 by 1.5 with a scale
            // of 100 gives 200 by 150.
            Size documentSize = assetSheet.Width.HasValue && assetSheet.Height.HasValue
                ? new Size(assetSheet.Width.Value, assetSheet.Height.Value)
                : new Size(
                    (viewSheet.Outline.Max.U - viewSheet.Outline.Min.U) * toAlmetiaScale,
                    (viewSheet.Outline.Max.V - viewSheet.Outline.Min.V) * toAlmetiaScale);

            publishedAssets.Add(sheets.UpdateContent(assetSheet, documentSize, viewSheet));
        }

        // The sheet assets are replaced with only the sheets that passed the filter in this call,
        // in the order of conversionResults.
        sheets.ReplaceOrdered(publishedAssets);

        return changes;
    }

    private async Task<FlatSceneSheetIndex> ReconstructSnapshot(
        DomainThreeDModelDynamicAsset model,
        CancellationToken cancellationToken)
    {
        // If reconstruction fails, the empty index is returned, so every live sheet diffs as
        // created and no sheet diffs as deleted.
        Zalsavex2SheetSnapshotRebuilder rebuilder = new(transport, PluginFacade.GetLogger<Zalsavex2SheetSnapshotRebuilder>());
        if (!await rebuilder.Reconstruct(
                project,
                model.ObjectId,
                cancellationToken))
        {
            return FlatSceneSheetIndex.Empty;
        }

        FlatSceneSheetIndex snapshotIndex = FlatSceneSheetIndex.FromScene(
            rebuilder.FlatSceneState,
            model.ObjectId);

        // The model's version is only ever raised here. A model at 5 with a snapshot at 7 becomes
        // 7, while a snapshot at 3 leaves it at 5.
        if (snapshotIndex.ChangesetVersion > model.ChangesetVersion)
        {
            model.ChangesetVersion = snapshotIndex.ChangesetVersion;
        }

        return snapshotIndex;
    }

    private async Task<IReadOnlyList<TitleBlockType>> LoadTitleBlockTypes(
        CancellationToken cancellationToken)
    {
        // Any exception, cancellation included, is logged and turned into an empty list, so the
        // publish continues without title block types.
        try
        {
            return await standardLibraryService.GetTitleBlockTypesAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            logger.LogWarning(
                exception,
                "Title block types are not available. Sheets publish without a Zalsavex title block.");
            return [];
        }
    }

    private List<(ElementId ElementId, bool HasTitleBlock)> LoadLiveSheets()
    {
        return sheetSetManager.GetOrderedViewList()
            .OfType<ViewSheet>()
            .Select(sheet => (sheet.Id, HasTitleBlock(sheet)))
            .ToList();
    }

    /// <summary>
    /// The collector is scoped to the sheet's own view and keeps only title block instances, not
    /// types. A valid first id means at least one instance is placed on the sheet.
    /// </summary>
    private static bool HasTitleBlock(ViewSheet viewSheet)
    {
        return new FilteredElementCollector(viewSheet.Document, viewSheet.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType()
            .FirstElementId() != ElementId.InvalidElementId;
    }

    /// <summary>
    /// Wraps one domain object in a conversion result that uses the shared zero conversion order.
    /// </summary>
    private static ChangeResult CreateObjectChange(
        DomainObject domainObject,
        DomainChangeType changeType)
    {
        ConversionResult conversionResult = new(
            zeroConversionOrder,
            new DomainObjects(domainObject),
            false,
            changeType);

        return new ChangeResult(conversionResult);
    }
}
