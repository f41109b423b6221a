/*
 * Turns a collected sheet-set model into a list of pending conversions for publishing. Create adds
 * them in a fixed order: the wrapper asset, each view, each viewport, each distinct annotation
 * symbol, deletes for listed sheets, and last, deletes for viewports and annotation symbols that
 * are in the previous flat scene but were not collected. One RevitSheetConversionOptions, built in
 * the options constructor, is shared by every view, viewport and annotation conversion. The set of
 * annotation ids returned by the annotation step feeds the orphan step, so the annotation step
 * must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Models.Sheets;

namespace Zalsavex.Plugin.Revit.Extracting.SheetSet
{
    /// <summary>
    /// Holds what was collected for one sheet set; Create and its helpers only read it.
    /// </summary>
    internal sealed class SheetSetCollectedModel
    {
        /// <summary>
        /// Create adds view conversions in this list's order.
        /// </summary>
        public List<SheetSetViewEntry> OrderedViews { get; } = new List<SheetSetViewEntry>();
        /// <summary>
        /// Maps a view's element id to the Zalsavex id of its published view asset, so viewports can
        /// point at the view they show; a viewport whose view is missing here gets no reference.
        /// </summary>
        public Dictionary<ElementId, Guid> ViewAssetZalsavexIds { get; } = new Dictionary<ElementId, Guid>();
        /// <summary>
        /// Each viewport's ViewportZalsavexId also marks it as still present, so the orphan pass
        /// does not delete it.
        /// </summary>
        public List<SheetSetViewportEntry> Viewports { get; } = new List<SheetSetViewportEntry>();
        /// <summary>
        /// Entries may repeat a Zalsavex id; only the first entry with a given id becomes a
        /// conversion.
        /// </summary>
        public List<SheetSetAnnotationSymbolEntry> AnnotationSymbols { get; } = new List<SheetSetAnnotationSymbolEntry>();
        /// <summary>
        /// Each sheet here gets a delete of its image asset under the sheet-set asset.
        /// </summary>
        public List<SheetAsset> ViewsToDelete { get; } = new List<SheetAsset>();
    }

    /// <summary>
    /// Inputs for one Create call. ShouldCreateAsset and ClearAsset make the wrapper a create or
    /// modify, decide annotation change types, and switch off the orphan pass.
    /// </summary>
    internal sealed class SheetSetPendingConversionCreatorOptions
    {
        public Document Document { get; }
        public Guid DocumentId { get; }
        public Guid AssetId { get; }
        public string AssetName { get; }
        public Zalsavex.Plugin.Core.UnitSettings Units { get; }
        public Zalsavex.Plugin.Core.Models.SheetResolution SheetResolution { get; }
        public bool ShouldCreateAsset { get; }
        public bool ClearAsset { get; }
        /// <summary>
        /// Objects of the last published scene. When null, every annotation is a create and no
        /// orphan deletes are made.
        /// </summary>
        public IReadOnlyList<DomainObject>? FlatSceneState { get; }
        public Zalsavex.Plugin.Revit.Conversions.RevitSheetConversionOptions ConversionOptions { get; }

        public SheetSetPendingConversionCreatorOptions(
            Document document,
            Guid documentId,
            Guid assetId,
            string assetName,
            Zalsavex.Plugin.Core.UnitSettings units,
            Zalsavex.Plugin.Core.Models.SheetResolution sheetResolution,
            bool shouldCreateAsset,
            bool clearAsset,
            IReadOnlyList<DomainObject>? flatSceneState = null)
        {
            // Document, ids, name and units are checked before anything is built from them. Sheet
            // resolution, the flags and the scene state are stored unchecked.
            Document = document.ThrowIfNull();
            DocumentId = documentId.ThrowIfEmpty();
            AssetId = assetId.ThrowIfEmpty();
            AssetName = assetName.ThrowIfNull();
            Units = units.ThrowIfNull();
            SheetResolution = sheetResolution;
            ShouldCreateAsset = shouldCreateAsset;
            ClearAsset = clearAsset;
            // Built once from the same inputs so that all conversions of this run share one
            // options instance.
            ConversionOptions = new Zalsavex.Plugin.Revit.Conversions.RevitSheetConversionOptions(
                document,
                documentId,
                assetId,
                units,
                sheetResolution);
            // Null by default, which callers get when they pass no previous scene.
            FlatSceneState = flatSceneState;
        }
    }

    /// <summary>
    /// Sheet-set list of pending conversions. Each Add method builds one kind of conversion and
    /// appends it. The document id is kept only to build the wrapper asset's external properties.
    /// </summary>
    internal class SheetSetPendingConversionList : Zalsavex.Plugin.Core.Extracting.PendingConversionsList
    {
        private readonly Guid documentId;

        public SheetSetPendingConversionList(Guid documentId)
        {
            // An empty document id is refused here, so it can never reach the wrapper's external
            // properties.
            this.documentId = documentId.ThrowIfEmpty();
        }

        /// <summary>
        /// The asset name is passed as both name arguments. The type text and the source properties
        /// mark the wrapper as a Revit sheet set.
        /// </summary>
        public void AddWrapperAsset(string assetName, Guid assetId, DomainChangeType changeType)
        {
            var conversion = new RevitAssetConversion(
                assetName,
                assetId,
                assetName,
                "ViewSheetSet",
                changeType,
                GetAssetExternalProperties(documentId),
                Zalsavex.Plugin.Core.Conversions.SourcePropertiesProvider.FromTopLevelAssetToDomain(
                    assetId,
                    "Revit",
                    "SheetSet"));

            Add(conversion);
        }

        public void AddViewConversion(
            ElementId elementId,
            Guid zalsavexId,
            DomainChangeType changeType,
            Zalsavex.Plugin.Revit.Conversions.RevitSheetConversionOptions options)
        {
            // Options are checked for null before the conversion is built, as in the other Add
            // methods.
            Add(new RevitViewConversion(elementId, changeType, options.ThrowIfNull(), zalsavexId));
        }

        /// <summary>
        /// referenceViewAssetId is null when the viewport's view has no published view asset.
        /// </summary>
        public void AddViewportConversion(
            ElementId viewportId,
            ElementId sheetId,
            DomainChangeType changeType,
            Zalsavex.Plugin.Revit.Conversions.RevitSheetConversionOptions options,
            Guid viewportZalsavexId,
            Guid sheetImageZalsavexId,
            Guid? referenceViewAssetId)
        {
            Add(new RevitSheetViewportConversion(
                viewportId,
                sheetId,
                changeType,
                options.ThrowIfNull(),
                viewportZalsavexId,
                sheetImageZalsavexId,
                referenceViewAssetId));
        }

        public void AddViewAnnotationSymbolConversion(
            ElementId annotationSymbolElementId,
            DomainChangeType changeType,
            Zalsavex.Plugin.Revit.Conversions.RevitSheetConversionOptions options,
            Guid annotationSymbolZalsavexId,
            Guid containerZalsavexId,
            Guid? viewReferenceId,
            string? annotationSymbolName,
            string externalId)
        {
            Add(new RevitViewAnnotationSymbolConversion(
                annotationSymbolElementId,
                changeType,
                options.ThrowIfNull(),
                annotationSymbolZalsavexId,
                containerZalsavexId,
                viewReferenceId,
                annotationSymbolName,
                externalId));
        }

        /// <summary>
        /// Deletes the sheet's image asset under the given sheet-set asset. The view id text serves
        /// as the target id.
        /// </summary>
        public void AddDeleteConversion(SheetAsset sheet, Guid sheetSetAssetId)
        {
            DeleteObjectByZalsavexId(
                sheet.ImageAssetId,
                sheetSetAssetId,
                sheet.ViewId.ToString(),
                "View/Sheet",
                isAssetClearConversion: false,
                isDesignAppObject: false);
        }

        /// <summary>
        /// Deletes a sheet by its SheetId under the owning model's target object and passes the
        /// published sheet as the deleted object. Target is dereferenced with the null-forgiving
        /// operator, so a reference without a target throws.
        /// </summary>
        public void AddZalsavex2SheetDeleteConversion(
            Zalsavex.Plugin.Revit.Extracting.ChangeDetection.RevitSheetDifference sheetChange,
            DomainDocumentAssetReference owningModel)
        {
            sheetChange.ThrowIfNull(nameof(sheetChange));
            owningModel.ThrowIfNull(nameof(owningModel));

            DeleteObjectByZalsavexId(
                sheetChange.SheetId,
                owningModel.Target!.ObjectId,
                sheetChange.ElementId.ToString(),
                "Sheet",
                isAssetClearConversion: false,
                isDesignAppObject: false,
                parentModel: owningModel,
                deletedObject: sheetChange.Published);
        }

        /// <summary>
        /// Requires a published sheet, because its TitleBlockId is the object deleted. Unlike the
        /// sheet delete, no deleted object is passed.
        /// </summary>
        public void AddZalsavex2SheetTitleDeleteConversion(
            Zalsavex.Plugin.Revit.Extracting.ChangeDetection.RevitSheetDifference sheetChange,
            DomainDocumentAssetReference owningModel)
        {
            sheetChange.ThrowIfNull(nameof(sheetChange));
            owningModel.ThrowIfNull(nameof(owningModel));

            var publishedSheet = sheetChange.Published.ThrowIfNull();

            DeleteObjectByZalsavexId(
                publishedSheet.TitleBlockId,
                owningModel.Target!.ObjectId,
                sheetChange.ElementId.ToString(),
                "TitleBlock",
                isAssetClearConversion: false,
                isDesignAppObject: false,
                parentModel: owningModel,
                deletedObject: null);
        }

        /// <summary>
        /// Builds the wrapper's external properties from the document id and a fingerprint that is
        /// fetched and serialised to JSON on each call.
        /// </summary>
        private static DomainExternalProperties GetAssetExternalProperties(Guid docId)
        {
            return new DomainExternalProperties
            {
                CommonTopLevelAsset = new DomainCommonTopLevelAsset
                {
                    DocumentId = docId.ToString(),
                    Fingerprint = Zalsavex.Plugin.Core.Utilities.FingerprintHelper
                        .GetFingerprint()
                        .ToJson()
                }
            };
        }
    }

    internal static class SheetSetPendingConversionsCreator
    {
        public static SheetSetPendingConversionList Create(
            SheetSetCollectedModel model,
            SheetSetPendingConversionCreatorOptions options)
        {
            model.ThrowIfNull(nameof(model));
            options.ThrowIfNull(nameof(options));

            var conversions = new SheetSetPendingConversionList(options.DocumentId);
            // A new asset gets a create wrapper, an existing one a modify.
            var wrapperChangeType = options.ShouldCreateAsset ? DomainChangeType.Create : DomainChangeType.Modify;

            // The wrapper is added first, ahead of everything that belongs to it.
            conversions.AddWrapperAsset(options.AssetName, options.AssetId, wrapperChangeType);

            foreach (var view in model.OrderedViews)
            {
                conversions.AddViewConversion(
                    view.ElementId,
                    view.ZalsavexId,
                    view.ChangeType,
                    options.ConversionOptions);
            }

            foreach (var viewport in model.Viewports)
            {
                Guid? referenceViewAssetId = null;
                // Lookup by the viewport's view element id. A miss leaves the reference null
                // rather than failing.
                var hasReferenceView = model.ViewAssetZalsavexIds.TryGetValue(viewport.ViewId, out var refZalsavexId);
                if (hasReferenceView)
                {
                    referenceViewAssetId = refZalsavexId;
                }

                conversions.AddViewportConversion(
                    viewport.ViewportId,
                    viewport.SheetId,
                    viewport.ChangeType,
                    options.ConversionOptions,
                    viewport.ViewportZalsavexId,
                    viewport.SheetZalsavexId,
                    referenceViewAssetId);
            }

            // Must run before the orphan pass, which spares every id returned here.
            var publishedAnnotationZalsavexIds = AddAnnotationConversions(
                conversions,
                model,
                options);

            // Listed sheets are deleted after all creates and modifies.
            foreach (var sheet in model.ViewsToDelete)
            {
                conversions.AddDeleteConversion(sheet, options.AssetId);
            }

            // Runs last. It is a no-op for new or cleared assets and when no previous scene is
            // known.
            AddOrphanObjectDeletes(conversions, options, model, publishedAnnotationZalsavexIds);

            return conversions;
        }

        /// <summary>
        /// Adds one conversion per distinct annotation Zalsavex id and returns those ids; with no
        /// annotations it returns an empty set, which leaves every published annotation open to the
        /// orphan pass.
        /// </summary>
        private static HashSet<Guid> AddAnnotationConversions(
            SheetSetPendingConversionList pendingConversions,
            SheetSetCollectedModel model,
            SheetSetPendingConversionCreatorOptions options)
        {
            // An empty set is returned for an empty model. The orphan pass then deletes every
            // published annotation symbol that has a valid id and parent.
            var publishedAnnotationZalsavexIds = new HashSet<Guid>();
            if (model.AnnotationSymbols.Count == 0)
                return publishedAnnotationZalsavexIds;

            // Ids of annotation symbols in the last published scene, with empty ids dropped. A
            // null scene gives an empty set, so every change type below becomes Create.
            var existingAnnotationZalsavexIds = options.FlatSceneState?
                                                 .OfType<DomainViewAnnotationSymbol>()
                                                 .Where(symbol => symbol.ObjectId != Guid.Empty)
                                                 .Select(symbol => symbol.ObjectId)
                                                 .ToHashSet()
                                             ?? [];

            foreach (var annotation in model.AnnotationSymbols)
            {
                // A second entry with the same Zalsavex id is skipped, since the id comes from the
                // external id and would publish the same object twice.
                if (!publishedAnnotationZalsavexIds.Add(annotation.AnnotationZalsavexId))
                    continue;

                // Known to the last published scene of a kept, uncleared asset means modify;
                // otherwise create.
                var changeType = !options.ShouldCreateAsset
                                 && !options.ClearAsset
                                 && existingAnnotationZalsavexIds.Contains(annotation.AnnotationZalsavexId)
                    ? DomainChangeType.Modify
                    : DomainChangeType.Create;

                // Change type example: with ShouldCreateAsset false, ClearAsset false and the id
                // present in the scene, the result is Modify. With ClearAsset true and the same
                // id, it is Create.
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

            // Holds the id of every annotation entry in the model, skipped duplicates included,
            // since duplicates share the first entry's id.
            return publishedAnnotationZalsavexIds;
        }

        /// <summary>
        /// Deletes previous-scene viewports and annotation symbols that this run does not publish.
        /// Each delete targets the object's own parent from the scene.
        /// </summary>
        private static void AddOrphanObjectDeletes(
            SheetSetPendingConversionList pendingConversions,
            SheetSetPendingConversionCreatorOptions options,
            SheetSetCollectedModel model,
            HashSet<Guid> publishedAnnotationZalsavexIds)
        {
            if (options.ShouldCreateAsset || options.ClearAsset || options.FlatSceneState is null)
                return;

            // Every collected viewport id counts as still present, whatever its change type.
            var viewportIds = model.Viewports
                                        .Select(viewport => viewport.ViewportZalsavexId)
                                        .ToHashSet();

            foreach (var viewport in options.FlatSceneState.OfType<DomainViewport>())
            {
                // An object with an empty id cannot be addressed for deletion, so it is skipped.
                if (viewport.ObjectId == Guid.Empty)
                    continue;

                // An object without a usable parent id is skipped, since the delete needs a
                // parent.
                if (viewport.ParentObjectId is not { } parentObjectId || parentObjectId == Guid.Empty)
                    continue;

                // Viewports are matched by Zalsavex id against the collected viewports, whatever
                // their change type.
                if (viewportIds.Contains(viewport.ObjectId))
                    continue;

                // Falls back to the Zalsavex id text when the object carries no source id.
                var targetId = viewport.SourceProperties?.SourceId ?? viewport.ObjectId.ToString();
                // The delete is placed under the viewport's scene parent, not under the sheet-set
                // asset.
                pendingConversions.DeleteObjectByZalsavexId(
                    viewport.ObjectId,
                    parentObjectId,
                    targetId,
                    "Viewport",
                    isAssetClearConversion: false,
                    isDesignAppObject: false,
                    parentModel: null,
                    deletedObject: null);
            }

            foreach (var annotation in options.FlatSceneState.OfType<DomainViewAnnotationSymbol>())
            {
                if (annotation.ObjectId == Guid.Empty)
                    continue;

                if (annotation.ParentObjectId is not { } parentObjectId || parentObjectId == Guid.Empty)
                    continue;

                // Matched against the ids added this run, not against the collected entries
                // directly; the two hold the same ids.
                if (publishedAnnotationZalsavexIds.Contains(annotation.ObjectId))
                    continue;

                var targetId = annotation.SourceProperties?.SourceId ?? annotation.ObjectId.ToString();
                // Same delete as for viewports, but the trailing optional arguments are not given.
                pendingConversions.DeleteObjectByZalsavexId(
                    annotation.ObjectId,
                    parentObjectId,
                    targetId,
                    "ViewAnnotationSymbol",
                    isAssetClearConversion: false,
                    isDesignAppObject: false);
            }
        }
    }
}
