/*
 * Builds a SheetSetCollectedModel for one sheet set: which views and sheets it holds compared with
 * what was published before, the viewports on its sheets, and the annotation symbols on their
 * views. Collect fills a single model in a fixed order, because viewports are read from the sheet
 * entries that CollectViews adds and host views are taken from both results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    public SheetSetCollectedModel Collect(
        Document document,
        SheetSetManager sheetSetManager,
        SheetAssets priorSheets,
        Guid sheetSetAssetId,
        Microsoft.Extensions.Logging.ILogger logger,
        IStreamProgressReporter progressReporter)
    {
        document.ThrowIfNull(nameof(document));
        sheetSetManager.ThrowIfNull(nameof(sheetSetManager));
        priorSheets.ThrowIfNull(nameof(priorSheets));
        // The id must be non-empty because it feeds the viewport id derivation and the annotation
        // symbol extractor.
        sheetSetAssetId.ThrowIfEmpty(nameof(sheetSetAssetId));
        logger.ThrowIfNull(nameof(logger));
        progressReporter.ThrowIfNull(nameof(progressReporter));

        var model = new SheetSetCollectedModel();

        CollectViews(sheetSetManager.GetOrderedViewList(), priorSheets, model);
        CollectViewports(document, sheetSetAssetId, model);

        var hostViews = CollectHostViews(document, model);
        model.AnnotationSymbols.AddRange(ViewAnnotationSymbolExtractor.ExtractForHostViews(
            document,
            hostViews,
            sheetSetAssetId,
            model,
            logger,
            progressReporter));

        return model;
    }

    private static void CollectViews(
        IReadOnlyList<View> viewList,
        SheetAssets priorSheets,
        SheetSetCollectedModel model)
    {
        // Prior sheets are keyed by view id; when two share a view id only the first is kept, so
        // duplicates never make ToDictionary throw.
        Dictionary<ElementId, SheetAsset> priorSheetsByViewId = priorSheets
            .GroupBy(sheet => sheet.ViewId)
            .ToDictionary(group => group.Key, group => group.First());
        HashSet<ElementId> viewIds = viewList.Select(view => view.Id).ToHashSet();

        foreach (View view in viewList)
        {
            bool hasPriorSheet = priorSheetsByViewId.TryGetValue(view.Id, out SheetAsset? priorSheet);
            // A view that was already published keeps its image asset id and is marked Modify,
            // while a new view gets a fresh Guid and Create. For example, prior sheets for views A
            // and B with an ordered list A, C give A as Modify with its old id, C as Create with a
            // new id, and B in ViewsToDelete.
            Guid imageAssetId = hasPriorSheet ? priorSheet!.ImageAssetId : Guid.NewGuid();
            DomainChangeType changeType = hasPriorSheet ? DomainChangeType.Modify : DomainChangeType.Create;
            bool isSheet = view is ViewSheet;

            model.OrderedViews.Add(new SheetSetViewEntry(
                view.Id,
                imageAssetId,
                changeType,
                isSheet));

            // Only non-sheet views get an entry in ViewAssetZalsavexIds, and CollectHostViews
            // takes these as host views directly.
            if (!isSheet)
            {
                model.ViewAssetZalsavexIds[view.Id] = imageAssetId;
            }
        }

        model.ViewsToDelete.AddRange(priorSheets.Where(sheet => !viewIds.Contains(sheet.ViewId)));
    }

    private static void CollectViewports(Document document, Guid sheetSetAssetId, SheetSetCollectedModel model)
    {
        foreach (SheetSetViewEntry sheetEntry in model.OrderedViews.Where(view => view.IsSheet))
        {
            if (document.GetElement(sheetEntry.ElementId) is not ViewSheet sheet)
            {
                continue;
            }

            foreach (ElementId viewportId in sheet.GetAllViewports())
            {
                if (document.GetElement(viewportId) is not Viewport viewport)
                {
                    continue;
                }

                // The viewport's id is derived from its element id and the sheet set id through
                // ToStableGuid rather than Guid.NewGuid. The entry also records the sheet's
                // Zalsavex id and change type.
                string externalId = viewportId.ToExternalId(sheetSetAssetId);
                Guid zalsavexId = externalId.ToStableGuid();

                model.Viewports.Add(new SheetSetViewportEntry(
                    viewportId,
                    sheet.Id,
                    viewport.ViewId,
                    sheetEntry.ZalsavexId,
                    zalsavexId,
                    sheetEntry.ChangeType));
            }
        }
    }

    private static List<View> CollectHostViews(Document document, SheetSetCollectedModel model)
    {
        List<View> hostViews = new();

        foreach (ElementId viewId in model.ViewAssetZalsavexIds.Keys)
        {
            if (document.GetElement(viewId) is View view)
            {
                hostViews.Add(view);
            }
        }

        // Views reached only through viewports are added if they are not already among the
        // standalone views, so those are not listed twice.
        foreach (SheetSetViewportEntry viewport in model.Viewports)
        {
            if (!model.ViewAssetZalsavexIds.ContainsKey(viewport.ViewId) &&
                document.GetElement(viewport.ViewId) is View view)
            {
                hostViews.Add(view);
            }
        }

        return hostViews;
    }
}
