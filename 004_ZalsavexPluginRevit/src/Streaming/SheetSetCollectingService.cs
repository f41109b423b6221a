/*
 * Builds the sheet-set snapshot that publishing converts. It walks the manager's ordered views and
 * matches each one against the previously published sheet assets, which decides whether the view
 * is new or modified and which image asset id it uses. It then records the viewports placed on
 * each sheet and lists the prior assets whose view has left the set. Views shown standalone or
 * through viewports then feed annotation-symbol extraction into the same model. The steps run in
 * this order because each one reads what the earlier steps added to the model.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extracting.SheetSet;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Models.Sheets;

namespace Zalsavex.Plugin.Revit.Streaming;

internal class SheetSetCollectingService
{
  public SheetSetCollectedModel Collect(Document document, SheetSetManager sheetSetManager,
    SheetAssets priorSheets, Guid sheetSetAssetId, ILogger logger, IStreamProgressReporter progressReporter)
  {
    document.ThrowIfNull(nameof(document));
    sheetSetManager.ThrowIfNull(nameof(sheetSetManager));
    priorSheets.ThrowIfNull(nameof(priorSheets));
    sheetSetAssetId.ThrowIfEmpty(nameof(sheetSetAssetId));
    logger.ThrowIfNull(nameof(logger));
    progressReporter.ThrowIfNull(nameof(progressReporter));

    SheetSetCollectedModel model = new SheetSetCollectedModel();
    CollectViews(sheetSetManager.GetOrderedViewList(), priorSheets, model);
    CollectViewports(document, sheetSetAssetId, model);

    List<View> hostViews = CollectHostViews(document, model);
    model.AnnotationSymbols.AddRange(ViewAnnotationSymbolExtractor.ExtractForHostViews(
      document, hostViews, sheetSetAssetId, model, logger, progressReporter));

    return model;
  }

  private static void CollectViews(IReadOnlyList<View> viewList, SheetAssets priorSheets, SheetSetCollectedModel model)
  {
    // Grouping by view id keeps only the first prior asset when several share a view, so a
    // duplicate never makes ToDictionary throw. Every such duplicate still reaches ViewsToDelete
    // below if its view is gone.
    Dictionary<ElementId, SheetAsset> priorSheetAssetsByViewId = priorSheets
      .GroupBy(sheet => sheet.ViewId)
      .ToDictionary(group => group.Key, group => group.First());

    HashSet<ElementId> viewIds = viewList.Select(view => view.Id).ToHashSet();
    foreach (View view in viewList)
    {
      // A view with a prior asset keeps that asset's image id and is marked Modified. Otherwise it
      // gets a fresh Guid and is New, so ids stay stable across republishes.
      bool hasPriorSheetAsset = priorSheetAssetsByViewId.TryGetValue(view.Id, out SheetAsset priorSheetAsset);
      Guid imageAssetId = hasPriorSheetAsset ? priorSheetAsset.ImageAssetId : Guid.NewGuid();
      DomainChangeType changeType = hasPriorSheetAsset ? DomainChangeType.Modified : DomainChangeType.New;

      bool isSheet = view is ViewSheet;
      model.OrderedViews.Add(new SheetSetViewEntry(view.Id, imageAssetId, changeType, isSheet));

      // Only non-sheet views are registered as standalone image hosts; sheets are expanded into
      // their viewports in CollectViewports instead.
      if (!isSheet)
      {
        model.ViewAssetZalsavexIds[view.Id] = imageAssetId;
      }
    }

    // This filters the full prior list, not the dictionary, so every prior asset whose view is
    // missing from the current ordered list is scheduled for deletion.
    model.ViewsToDelete.AddRange(priorSheets.Where(sheet => !viewIds.Contains(sheet.ViewId)));
  }

  private static void CollectViewports(Document document, Guid sheetSetAssetId, SheetSetCollectedModel model)
  {
    IEnumerable<SheetSetViewEntry> sheetEntries = model.OrderedViews.Where(view => view.IsSheet);
    foreach (SheetSetViewEntry sheetEntry in sheetEntries)
    {
      // A sheet entry that no longer resolves to a ViewSheet is skipped silently, and so is a
      // viewport id that does not resolve to a Viewport.
      if (document.GetElement(sheetEntry.ElementId) is not ViewSheet sheet)
      {
        continue;
      }

      IEnumerable<ElementId> viewportIds = sheet.GetAllViewports();
      foreach (ElementId viewportId in viewportIds)
      {
        if (document.GetElement(viewportId) is not Viewport viewport)
        {
          continue;
        }

        // The instance id comes from the viewport id and the sheet-set id through a stable Guid,
        // so the same viewport yields the same id on each run. Each viewport inherits its sheet's
        // ZalsavexId and change type.
        Guid viewportExternalId = viewportId.ToExternalId(sheetSetAssetId);
        Guid viewportAssetInstanceId = viewportExternalId.ToStableGuid();
        model.Viewports.Add(new SheetSetViewportEntry(
          viewportId, sheet.Id, viewport.ViewId, sheetEntry.ZalsavexId, viewportAssetInstanceId, sheetEntry.ChangeType));
      }
    }
  }

  private static List<View> CollectHostViews(Document document, SheetSetCollectedModel model)
  {
    List<View> hostViews = new List<View>();
    foreach (ElementId viewId in model.ViewAssetZalsavexIds.Keys)
    {
      if (document.GetElement(viewId) is View view)
      {
        hostViews.Add(view);
      }
    }

    // Views reached through viewports are appended after the standalone ones. Any view already
    // collected as standalone is skipped here.
    foreach (SheetSetViewportEntry viewport in model.Viewports)
    {
      if (model.ViewAssetZalsavexIds.ContainsKey(viewport.ViewId))
      {
        continue;
      }

      if (document.GetElement(viewport.ViewId) is View viewportView)
      {
        hostViews.Add(viewportView);
      }
    }

    return hostViews;
  }
}
