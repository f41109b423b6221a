/*
 * Publishes a Revit sheet set as image assets laid out under a document asset.
 * CreatePendingConversions runs first: it collects the set and builds pending conversions through
 * the main-thread dispatcher, optionally queues deletion of the flat scene state, and only then
 * creates the working sheet list. CreateChanges then consumes the conversion results: it updates
 * sheet contents and layout order from image results, removes sheets whose assets were deleted,
 * and emits an asset-instance change for each sheet in the list. Calling CreateChanges before
 * CreatePendingConversions throws, because Sheets stays unset until then.
 */
using System.Windows;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extracting.SheetSet;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models.Sheets;
using Zalsavex.Plugin.UI.Abstractions;

using static Zalsavex.Plugin.Revit.Conversions.Extensions.ConversionExtensions;

namespace Zalsavex.Plugin.Revit.Streaming;

internal sealed class SheetSetPublisher : ISheetPublisher
{
  /// <summary>
  /// One shared list holding a single zero is passed as the conversion order to every delete and
  /// instance result this class creates.
  /// </summary>
  private static readonly List<int> zeroConversionOrder = new List<int> { 0 };

  private readonly Document document;
  private readonly SheetSetManager sheetSetManager;
  private readonly SheetAssets priorSheets;
  private readonly StreamTaskCreationInfo info;
  private readonly UnitSettings units;
  private readonly SheetResolution sheetResolution;
  private readonly AssetClearOptions clearOptions;
  private readonly Guid sheetSetAssetId;
  private readonly IMainThreadDispatcher mainThreadDispatcher;
  private readonly ILoggerFactory loggerFactory;
  private readonly IStreamProgressReporter streamProgressReporter;
  private readonly ILogger logger;

  private readonly Guid assetId;
  /// <summary>
  /// Cached from units at construction; it multiplies outline extents when an image carries no
  /// width or height.
  /// </summary>
  private readonly double toAlmetiaScale;

  /// <summary>
  /// Null until CreatePendingConversions completes; Sheets throws while it is null.
  /// </summary>
  private SheetAssets? workingSheets;

  public SheetSetPublisher(Document document, SheetSetManager sheetSetManager,
    SheetAssets priorSheets, StreamTaskCreationInfo info, UnitSettings units,
    SheetResolution sheetResolution, AssetClearOptions clearOptions, Guid sheetSetAssetId,
    IMainThreadDispatcher mainThreadDispatcher, ILoggerFactory loggerFactory, IStreamProgressReporter streamProgressReporter)
  {
    this.document = document.ThrowIfNull(nameof(document));
    this.sheetSetManager = sheetSetManager.ThrowIfNull(nameof(sheetSetManager));
    this.priorSheets = priorSheets.ThrowIfNull(nameof(priorSheets));
    this.info = info.ThrowIfNull(nameof(info));
    this.units = units.ThrowIfNull(nameof(units));
    this.sheetResolution = sheetResolution;
    this.clearOptions = clearOptions.ThrowIfNull(nameof(clearOptions));
    this.sheetSetAssetId = sheetSetAssetId;
    this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull(nameof(mainThreadDispatcher));
    this.loggerFactory = loggerFactory.ThrowIfNull(nameof(loggerFactory));
    this.streamProgressReporter = streamProgressReporter.ThrowIfNull(nameof(streamProgressReporter));
    logger = loggerFactory.CreateLogger<SheetSetPublisher>();

    assetId = info.DocumentAssetId;
    toAlmetiaScale = units.ToAlmetiaScale;
  }

  public SheetAssets Sheets => workingSheets ?? throw new InvalidOperationException("Sheet publish has no sheet list.");

  public Task<SheetSetPendingConversionList> CreatePendingConversions(CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();

    SheetSetCollectingService collectingService = new SheetSetCollectingService();
    // Collection and conversion creation both read the Revit document, so each runs through
    // mainThreadDispatcher.Invoke. A null result from either step becomes an
    // InvalidOperationException.
    SheetSetCollectedModel collectedModel = mainThreadDispatcher.Invoke(() =>
      collectingService.Collect(document, sheetSetManager, priorSheets, info.DocumentAssetId,
        loggerFactory.CreateLogger<SheetSetCollectingService>(), streamProgressReporter))
      ?? throw new InvalidOperationException("Sheet-set collection did not return a model.");

    SheetSetPendingConversionCreatorOptions creatorOptions = new SheetSetPendingConversionCreatorOptions(
      document, info.DocumentId, info.DocumentAssetId, info.DocumentAssetName, units, sheetResolution,
      info.ShouldCreateAsset, clearOptions.ClearAsset, clearOptions.FlatSceneState?.ToList());
    SheetSetPendingConversionList pendingConversions = mainThreadDispatcher.Invoke(() =>
      SheetSetPendingConversionsCreator.Create(collectedModel, creatorOptions))
      ?? throw new InvalidOperationException("Sheet-set pending conversion creation did not return a list.");

    // Clear deletions are appended only when the asset is being cleared, after the regular
    // conversions exist.
    if (clearOptions.ClearAsset)
    {
      AddClearConversions(pendingConversions);
    }

    // The working list is created only after both steps succeed, so an exception above leaves
    // Sheets unset.
    workingSheets = new SheetAssets(priorSheets);
    return Task.FromResult(pendingConversions);
  }

  public List<ChangeResult> CreateChanges(IEnumerable<ChangeResult> conversionResults)
  {
    conversionResults.ThrowIfNull(nameof(conversionResults));

    // Throws InvalidOperationException if CreatePendingConversions has not run yet.
    SheetAssets sheets = Sheets;
    logger.LogDebug("Processing the sheets of views.");

    List<ChangeResult> changeResults = new List<ChangeResult>();
    List<SheetAsset> updatedSheets = new List<SheetAsset>();
    // targetOrder counts only sheets whose update succeeded, in the order image results arrive.
    // For example, with three images where the second fails in UpdateContent, the remaining two
    // get orders 0 and 1.
    int targetOrder = 0;

    foreach (ChangeResult changeResult in conversionResults.Where(cr => cr.ConversionResult is ImageConversionResult))
    {
      // Only the first domain object of an image result is inspected; any other type is logged and
      // that result is skipped.
      if (changeResult.ConversionResult.Objects.First() is not DomainStaticAsset domainAsset)
      {
        logger.LogError("Expected StaticAsset but got different type for image conversion result.");
        continue;
      }

      View view = (View)((ImageConversionResult)changeResult.ConversionResult).Element;
      // The asset's own width and height win when both are set. Otherwise the size falls back to
      // the view outline's U and V extents times toAlmetiaScale: an outline 2 by 1 with scale 10
      // gives 20 by 10. Both sides then go through ScaleMaxDimension.
      Size viewSizeInCenterLineUnits = domainAsset.Width is double width && domainAsset.Height is double height
        ? new Size(width, height)
        : new Size((view.Outline.Max.U - view.Outline.Min.U) * toAlmetiaScale,
          (view.Outline.Max.V - view.Outline.Min.V) * toAlmetiaScale);
      Size viewSizeInDocumentUnits = new Size(
        View2dPublisher.ScaleMaxDimension(viewSizeInCenterLineUnits.Width, toAlmetiaScale),
        View2dPublisher.ScaleMaxDimension(viewSizeInCenterLineUnits.Height, toAlmetiaScale));

      // A failed update is logged, and that view is left out of the ordered list built here.
      try
      {
        SheetAsset updatedSheet = sheets.UpdateContent(domainAsset, viewSizeInDocumentUnits, view);
        updatedSheet.TargetOrder = targetOrder++;
        updatedSheets.Add(updatedSheet);
      }
      catch (Exception exc)
      {
        logger.LogError(exc, "Failed to create/update sheets sheet for the view {ViewId} {ViewTitle}",
          view.Id, view.Title);
      }
    }

    // ReplaceOrdered receives only the sheets updated in this pass, in their new order.
    sheets.ReplaceOrdered(updatedSheets);

    // Deletions that come from clearing the asset are excluded here. Results with no object or an
    // empty object id are skipped.
    foreach (ChangeResult changeResult in
      conversionResults.Where(cr =>
        cr.ConversionResult.ChangeType == DomainChangeType.Deleted && !cr.ConversionResult.IsAssetClearConversion))
    {
      DomainObject? domainObject = changeResult.ConversionResult?.Objects.FirstOrDefault();
      if (domainObject is null || domainObject.ObjectId == Guid.Empty)
      {
        continue;
      }

      // The lookup uses the deleted object's id; an unknown id only produces a warning.
      if (!sheets.TryGet(domainObject.ObjectId, out SheetAsset sheetToDelete))
      {
        logger.LogWarning("Could not find sheets sheet for deleted asset {AssetId}.", domainObject.ObjectId);
        continue;
      }

      try
      {
        sheets.Delete(sheetToDelete);
        // The emitted deletion targets the sheet's asset instance under the document asset, not
        // the image asset itself.
        DomainDeletedChangeObject deletedChangeObject = new DomainDeletedChangeObject
        {
          ObjectId = sheetToDelete.AssetInstanceId,
          ParentObjectId = assetId
        };
        ChangeResult deleteResult = new ChangeResult(
          new ConversionResult(zeroConversionOrder, new DomainObjects(deletedChangeObject),
            false, DomainChangeType.Deleted));
        changeResults.Add(deleteResult);
      }
      catch (Exception exc)
      {
        logger.LogError(exc, "Failed to delete sheets sheet for asset {AssetId}.", domainObject.ObjectId);
      }
    }

    // Instance changes are built only after the deletions have been applied to the sheet list.
    changeResults.AddRange(CreateAssetInstances(sheets));
    return changeResults;
  }

  private void AddClearConversions(SheetSetPendingConversionList pendingConversions)
  {
    // Without a flat scene state there is nothing to clear.
    if (clearOptions.FlatSceneState is null)
    {
      return;
    }

    // Every object except the sheet-set asset itself is queued for deletion. Comments are kept
    // unless ClearComments is set.
    foreach (DomainObject clearObject in clearOptions.FlatSceneState.Where(o =>
      o.ObjectId != sheetSetAssetId && (clearOptions.ClearComments || o is not DomainComment)))
    {
      pendingConversions.DeleteObjectByZalsavexId(clearObject.ObjectId, sheetSetAssetId);
    }
  }

  List<ChangeResult> CreateAssetInstances(SheetAssets sheets)
  {
    logger.LogDebug("Calculating asset instances positions in the layout.");

    List<ChangeResult> addResults = new List<ChangeResult>();
    try
    {
      foreach (SheetAsset sheet in sheets)
      {
        // An unpublished sheet gets a fresh instance id and a New change, and is marked published.
        // An already published sheet emits Modified instead. In both cases PublishedOrder is set
        // to TargetOrder.
        if (!sheet.IsPublished)
        {
          sheet.AssetInstanceId = Guid.NewGuid();
          sheet.IsPublished = true;
          addResults.Add(GetInstanceChange(sheet, DomainChangeType.New, sheet.TargetOrder));
          sheet.PublishedOrder = sheet.TargetOrder;
          continue;
        }

        addResults.Add(GetInstanceChange(sheet, DomainChangeType.Modified, sheet.TargetOrder));
        sheet.PublishedOrder = sheet.TargetOrder;
      }

      return addResults;
    }
    catch (Exception exc)
    {
      logger.LogError(exc, "Failed to create asset instances for sheets.");
      throw;
    }
  }

  private ChangeResult GetInstanceChange(SheetAsset sheet, DomainChangeType changeType, int order)
  {
    // The instance lives under the document asset, references the sheet's image asset and carries
    // no transformation matrix. Its source properties are keyed by an external id built from the
    // view id, the document asset id and "i".
    DomainAssetInstance instance = new DomainAssetInstance
    {
      ObjectId = sheet.AssetInstanceId,
      ParentObjectId = assetId,
      ReferenceAssetId = sheet.ImageAssetId,
      Name = $"instance{sheet.ImageAssetId}",
      Order = order,
      TransformationMatrix = null,
      SourceProperties = SourcePropertiesProvider.CreateSourcePropertiesDomain(sheet.ViewId.ToExternalId(assetId, "i"), "Revit")
    };

    return new ChangeResult(new ConversionResult(zeroConversionOrder, new DomainObjects(instance),
      false, changeType));
  }
}
