/*
 * Builds the pending conversion list for a sheet set from a collected model. The wrapper asset
 * goes in first, then views and sheets in display order, viewports, annotation symbols, deletes
 * for listed views, and finally deletes for objects left over from the previous scene state.
 * AddAnnotationConversions returns the set of annotation IDs it handled, and
 * AddOrphanObjectDeletes uses that set, so the orphan pass must run after the annotation pass.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet;

/// <summary>
/// Creates <see cref="SheetSetPendingConversionList"/> from collected model data.
/// </summary>
internal static class SheetSetPendingConversionsCreator
{
    /// <summary>
    /// Produces pending conversions from the collected Revit model data: sheets, views,
    /// viewports, and annotation symbols, plus the wrapper asset (create or update).
    /// </summary>
    public static SheetSetPendingConversionList Create(SheetSetCollectedModel model, SheetSetPendingConversionCreatorOptions options)
    {
        model.ThrowIfNull();
        options.ThrowIfNull();

        var pendingConversions = new SheetSetPendingConversionList(options.DocumentId);
        // Creating the asset yields Create and anything else yields Update; the wrapper is added
        // before any of its views, viewports or annotations.
        var assetChangeType = options.ShouldCreateAsset ? DomainChangeType.Create : DomainChangeType.Update;
        pendingConversions.AddWrapperAsset(options.AssetName, options.AssetId, assetChangeType);

        foreach (var sheet in model.OrderedViews)
        {
            pendingConversions.AddViewConversion(sheet.ElementId, sheet.ZalsavexId, sheet.ChangeType,
                options.ConversionOptions);
        }

        foreach (var viewport in model.Viewports)
        {
            // A viewport whose view has no entry in ViewAssetZalsavexIds is converted with a null
            // view reference.
            Guid? referenceViewAssetId = null;
            if (model.ViewAssetZalsavexIds.TryGetValue(viewport.ViewId, out var viewAssetZalsavexId))
            {
                referenceViewAssetId = viewAssetZalsavexId;
            }

            pendingConversions.AddViewportConversion(viewport.ViewportId, viewport.SheetId,
                viewport.ChangeType, options.ConversionOptions, viewport.ViewportZalsavexId, viewport.SheetZalsavexId,
                referenceViewAssetId);
        }

        // The returned set holds every annotation ID scheduled in this run, so the orphan pass
        // below leaves those annotations alone.
        var handledSymbols = AddAnnotationConversions(pendingConversions, model, options);

        foreach (var v in model.ViewsToDelete)
        {
            pendingConversions.AddDeleteConversion(v, options.AssetId);
        }

        // This pass needs handledSymbols and so must stay after AddAnnotationConversions.
        AddOrphanObjectDeletes(pendingConversions, options, model, handledSymbols);

        return pendingConversions;
    }

    private static HashSet<Guid> AddAnnotationConversions(SheetSetPendingConversionList pendingConversions,
        SheetSetCollectedModel model, SheetSetPendingConversionCreatorOptions options)
    {
        var handledZalsavexIds = new HashSet<Guid>();
        // With no annotations the returned set is empty, so every previously published annotation
        // that has a parent can become an orphan delete.
        if (model.AnnotationSymbols.Count == 0)
        {
            return handledZalsavexIds;
        }

        // A null FlatSceneState gives an empty set, so every annotation falls through to Create.
        var publishedAnnotationZalsavexIds = options.FlatSceneState?.OfType<DomainViewAnnotationSymbol>()
            .Where(annotation => annotation.ObjectId != Guid.Empty)
            .Select(annotation => annotation.ObjectId).ToHashSet() ?? [];

        foreach (var annotation in model.AnnotationSymbols)
        {
            // HashSet.Add returns false for a repeated ID, so only the first entry with a given ID
            // is converted.
            if (!handledZalsavexIds.Add(annotation.AnnotationZalsavexId))
            {
                continue;
            }

            // Only a kept, uncleared asset still holds the published annotations.
            var changeType = !options.ShouldCreateAsset
                && !options.ClearAsset
                && publishedAnnotationZalsavexIds.Contains(annotation.AnnotationZalsavexId)
                ? DomainChangeType.Update
                : DomainChangeType.Create;

            pendingConversions.AddViewAnnotationSymbolConversion(
                annotation.AnnotationSymbolElementId,
                changeType,
                options.ConversionOptions,
                annotation.AnnotationZalsavexId,
                annotation.ContainerZalsavexId,
                annotation.ViewReferenceId,
                annotation.Name,
                annotation.ExternalId);
        }

        return handledZalsavexIds;
    }

    private static void AddOrphanObjectDeletes(SheetSetPendingConversionList pendingConversions,
        SheetSetPendingConversionCreatorOptions options, SheetSetCollectedModel model,
        HashSet<Guid> publishedAnnotationZalsavexIds)
    {
        // Creating or clearing the asset, or lacking a prior scene state, leaves nothing published
        // to compare against, so no orphan deletes are made.
        if (options.ShouldCreateAsset || options.ClearAsset || options.FlatSceneState is null)
        {
            return;
        }

        // These are the viewport IDs in the current model; a published viewport whose ID is not
        // among them is deleted.
        var publishedViewportZalsavexIds = model.Viewports.Select(viewport => viewport.ViewportZalsavexId).ToHashSet();

        foreach (var viewport in options.FlatSceneState.OfType<DomainViewport>())
        {
            // Entries with an empty ID or a missing or empty parent are skipped, since the parent
            // ID serves as the delete's container.
            if (viewport.ObjectId == Guid.Empty ||
                viewport.ParentObjectId is not { } parentSheetSetId ||
                parentSheetSetId == Guid.Empty ||
                publishedViewportZalsavexIds.Contains(viewport.ObjectId))
            {
                continue;
            }

            // If there is no source ID, the object ID string is used as the external ID, for
            // example "3f2a…" for a viewport without SourceProperties.
            var externalId = viewport.SourceProperties?.SourceId ?? viewport.ObjectId.ToString();
            pendingConversions.DeleteObjectByZalsavexId(viewport.ObjectId, parentSheetSetId,
                externalId, "Viewport", false, false);
        }

        foreach (var annotation in options.FlatSceneState.OfType<DomainViewAnnotationSymbol>())
        {
            // Annotations scheduled in this run are kept; any other published annotation with a
            // valid parent is deleted.
            if (annotation.ObjectId == Guid.Empty ||
                annotation.ParentObjectId is not { } parentSheetSetId ||
                parentSheetSetId == Guid.Empty ||
                publishedAnnotationZalsavexIds.Contains(annotation.ObjectId))
            {
                continue;
            }

            var externalId = annotation.SourceProperties?.SourceId ?? annotation.ObjectId.ToString();
            pendingConversions.DeleteObjectByZalsavexId(annotation.ObjectId, parentSheetSetId,
                externalId, "ViewAnnotationSymbol", false, false);
        }
    }
}
