/*
 * Turns a Revit document node tree into the ordered list of pending conversions that one publish
 * must run. Each Create overload first prunes the tree in place: it removes cropped top-level
 * instances, link types and family symbols that no instance places, and instance-geometry family
 * instances that go to mesh export. It then builds the native-geometry index on the Revit main
 * thread, diffs the tree against either a remote flat scene state index or a previous document
 * node, and builds an asset id lookup from the diffed tree. From that diff it schedules links
 * recursively, then CAD links, symbols, types, instances, levels and elements, then void-cut
 * meshes, cropped instances and the document asset. The shared Revit3DConversionOptions is mutated
 * along the way, so the steps must keep this order.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Helpers;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.UI.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Extracting
{
    /// <summary>
    /// Diffs a <see cref="RevitDocumentNodeBase" /> hierarchy and produces all pending conversions.
    /// Handles section box culling, void-cut meshing, linked model diffing, and schedules
    /// cropped instances on each publish.
    /// </summary>
    /// <remarks>
    /// Constructs the creator.
    /// </remarks>
    /// <param name="documentNodeDiffer">Document node differ.</param>
    /// <param name="flatSceneStateDiffer">Flat scene state differ.</param>
    /// <param name="mainThreadDispatcher">Main-thread dispatcher used for Revit-API-dependent
    /// work (ALL-212). Marshalling the native-geometry descriptor build here — and only here —
    /// keeps every Revit API call off background threads.</param>
    /// <param name="logger">Logger.</param>
    public class PendingConversionsCreator(
        DocumentNodeDiffer documentNodeDiffer,
        FlatSceneStateDiffer flatSceneStateDiffer,
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<PendingConversionsCreator> logger)
    {
        /// <summary>
        /// Ordered native schedulers shared by every call on this instance. Both
        /// TryScheduleElementType and TryAddElement stop at the first scheduler that accepts a
        /// node, so a node that two schedulers could handle goes to the wall scheduler because it
        /// is listed first.
        /// </summary>
        private readonly NativePendingConversionsScheduler[] nativeSchedulers =
        {
            new ParametricWallPendingConversionsScheduler(),
            new BoundarySlabPendingConversionsScheduler()
        };

        /// <summary>
        /// Diffs the flat scene state index with the document node and creates all pending conversions.
        /// </summary>
        /// <param name="documentNode">Current document node hierarchy.</param>
        /// <param name="flatSceneStateIndex">Index of the remote flat scene state.</param>
        /// <param name="options">Conversion options.</param>
        /// <param name="categoriesStateDiff">Categories state diff (from FlatSceneState vs ZalsavexDynamicSessionSettings).</param>
        /// <returns>List of pending conversions.</returns>
        public List<IPendingConversion> Create(
            RevitMainDocumentNode documentNode,
            FlatSceneStateIndex? flatSceneStateIndex,
            PendingConversionCreatorOptions options,
            CategoriesStateDiff categoriesStateDiff)
        {
            // The list is created before the asset branches below. A document-asset Create, or the
            // clear deletions followed by the asset Modify, therefore precede every conversion
            // that the diff produces.
            RevitPendingConversionsList pendingConversions = new RevitPendingConversionsList();
            
            Revit3DConversionOptions conversionOptions = options.ConversionOptions;

            // Sets up the owning-model reference before any conversion reads the options. Passing
            // the index lets the remote top-level asset be registered when its id equals
            // DocumentAssetId.
            InitializeZalsavex2ModelReferences(conversionOptions, flatSceneStateIndex);

            // For a new asset, the Create is scheduled and the index is rebuilt around an asset
            // that carries only the new DocumentAssetId plus the old linked models. The diff and
            // the clear branch below then work against the new asset rather than the remote one.
            if (options.ShouldCreateAsset)
            {
                pendingConversions.DocumentAsset(
                    conversionOptions,
                    DomainChangeType.Create);
                // Only the asset id is copied into the new top-level asset. Any other remote asset
                // fields are not carried into the diff.
                flatSceneStateIndex = new FlatSceneStateIndex(
                    new DomainThreeDModelDynamicAsset
                    {
                        ObjectId = conversionOptions.DocumentAssetId
                    },
                    flatSceneStateIndex.LinkedModels);
            }
            else if (options.IsClearDocumentAsset)
            {
                // Clearing schedules deletions for every object found under the asset before the
                // asset Modify. The diff below then recreates all elements.
                ScheduleAssetClearConversions(pendingConversions, conversionOptions, flatSceneStateIndex, options.FlatSceneState);

                pendingConversions.DocumentAsset(
                    conversionOptions,
                    DomainChangeType.Modify);
            }

            // Prepare section box context BEFORE diffing so cropped instances/elements
            // are removed from the document node and won't appear in the diff.
            var (cutElementIds, cutInstances, voidCutInstances, sectionBoxInfo, voidCutInstanceIds) =
                PrepareSectionBoxAndVoidCutContext(documentNode, conversionOptions);

            // Widens the session's modified element ids by family symbol ids found in the
            // already-pruned document node. Change detection receives the widened set, not the raw
            // session set.
            ImmutableHashSet<ElementId> modifiedElementIdsExpanded =
                ModifiedElementsSessionExpander.ExpandFamilySymbolIds(documentNode, options.ModifiedElementsInSession);

            // Build native-geometry descriptors on the Revit main thread before diffing (ALL-212).
            conversionOptions.NativeGeometry = BuildNativeGeometryIndex(documentNode, conversionOptions);

            // forceUpdate is false, so only detected changes are scheduled. The same
            // NativeGeometry index that conversions will read is handed to change detection, so
            // both sides judge native geometry from one set of descriptors.
            ChangesDetectionOptions changesDetectionOptions =
                new ChangesDetectionOptions(forceUpdate: false, modifiedElementIdsExpanded, categoriesStateDiff,
                    isZalsavex2: conversionOptions.IsZalsavex2, projectGuid: options.ProjectGuid,
                    nativeGeometry: conversionOptions.NativeGeometry);

            // When clearing, diff against an empty remote state — all document elements become "Created"
            FlatSceneStateIndex diffAgainst = options.IsClearDocumentAsset
                ? new FlatSceneStateIndex(flatSceneStateIndex.TopLevelAsset, flatSceneStateIndex.LinkedModels)
                : flatSceneStateIndex;

            // DiffAndMap returns the mapped document node, the per-kind differences and the link
            // owners. Every later step reads from this result rather than from the input node.
            RevitDocumentDifference differenceResult = flatSceneStateDiffer.DiffAndMap(
                documentNode,
                diffAgainst,
                changesDetectionOptions);

            // Build a lookup of all DomainObject UUIDs by Revit ElementId from the diffed document node.
            Dictionary<(Guid ParentAssetId, AssetLookupKind Kind, long ElementId), Guid> assetIdLookup = BuildAssetIdLookup(differenceResult.DocumentNode);

            // The modified-link model set is computed from this same diff before population
            // starts. Link recursion and the missing-link-instance pass then share one set.
            PopulatePendingConversions(
                differenceResult,
                pendingConversions,
                conversionOptions,
                differenceResult.LinkOwners,
                CollectLinkModelsToUpdate(differenceResult, differenceResult.LinkOwners, conversionOptions.IsZalsavex2),
                cutElementIds: cutElementIds,
                sectionBoxInfo: sectionBoxInfo,
                voidCutInstanceIds: voidCutInstanceIds);

            // Runs after population so that void-cut meshes and cropped instances follow the
            // regular conversions in the list. It resolves asset ids through the lookup built from
            // the diffed tree.
            ScheduleVoidCutAndCroppedInstances(
                pendingConversions,
                conversionOptions,
                voidCutInstances,
                cutInstances,
                sectionBoxInfo,
                assetIdLookup,
                differenceResult.DocumentNode);

            // When clearing, the document asset DELETE pairs with the CREATE operations from the diff
            // (same pattern as single-element share). The diff's empty state makes everything "Created".
            if (!options.ShouldCreateAsset && !options.IsClearDocumentAsset)
            {
                // Only a plain publish reaches this point. The create and clear branches have
                // already scheduled their own document-asset conversion.
                ScheduleDocumentAssetIfNeeded(pendingConversions, conversionOptions, differenceResult);
            }

            // The caller receives the list's Items directly, in scheduling order.
            return pendingConversions.Items;
        }

        /// <summary>
        /// Diffs instances, elements and links and creates all pending conversions.
        /// </summary>
        /// <param name="documentNode">Current document node hierarchy.</param>
        /// <param name="previousDocumentNode">Previous version of RevitMainDocumentNode.</param>
        /// <param name="options">Conversion options.</param>
        /// <param name="categoriesStateDiff">Categories state diff (from FlatSceneState vs ZalsavexDynamicSessionSettings).</param>
        /// <returns>List of pending conversions.</returns>
        public List<IPendingConversion> Create(
            RevitMainDocumentNode documentNode,
            RevitMainDocumentNode previousDocumentNode,
            PendingConversionCreatorOptions options,
            CategoriesStateDiff categoriesStateDiff)
        {
            // Pruning runs before the diff here as well, so cropped and void-cut instances never
            // appear in the node-to-node difference.
            var (cutElementIds, cutInstances, voidCutInstances, sectionBoxInfo, voidCutInstanceIds) =
                PrepareSectionBoxAndVoidCutContext(documentNode, options.ConversionOptions);

            // Uses the same widening of session-modified ids as the flat-state overload, again
            // over the pruned node.
            ImmutableHashSet<ElementId> modifiedElementIdsExpanded =
                ModifiedElementsSessionExpander.ExpandFamilySymbolIds(documentNode, options.ModifiedElementsInSession);

            // Build native-geometry descriptors on the Revit main thread before diffing (ALL-212).
            options.ConversionOptions.NativeGeometry = BuildNativeGeometryIndex(documentNode, options.ConversionOptions);

            // This is identical to the flat-state overload. The native-geometry index has to be
            // stored on the options before this line so that it can be passed in.
            ChangesDetectionOptions changesDetectionOptions =
                new ChangesDetectionOptions(forceUpdate: false, modifiedElementIdsExpanded, categoriesStateDiff,
                    isZalsavex2: options.ConversionOptions.IsZalsavex2, projectGuid: options.ProjectGuid,
                    nativeGeometry: options.ConversionOptions.NativeGeometry);

            // Diffs the current node tree against the previous one instead of a remote state.
            // There is no create or clear handling in this overload.
            RevitDocumentDifference differenceResult = documentNodeDiffer.DiffAndMap(
                documentNode,
                previousDocumentNode,
                changesDetectionOptions);

            // Built from the diffed tree before any conversion is scheduled. Cropped instances
            // later read their parent and symbol ids from it.
            Dictionary<(Guid ParentAssetId, AssetLookupKind Kind, long ElementId), Guid> assetIdLookup = BuildAssetIdLookup(differenceResult.DocumentNode);

            // Unlike the other overload, the list is created only after the diff, because no asset
            // conversion is scheduled up front.
            RevitPendingConversionsList pendingConversions = new RevitPendingConversionsList();

            Revit3DConversionOptions conversionOptions = options.ConversionOptions;
            // No index is passed, so the owning model always takes the EnsureOwningModelTarget
            // path instead of registering a remote top-level asset.
            InitializeZalsavex2ModelReferences(conversionOptions);

            // Same population path as the flat-state overload, with the modified-link model set
            // taken from this diff.
            PopulatePendingConversions(
                differenceResult,
                pendingConversions,
                conversionOptions,
                differenceResult.LinkOwners,
                CollectLinkModelsToUpdate(differenceResult, differenceResult.LinkOwners, conversionOptions.IsZalsavex2),
                cutElementIds: cutElementIds,
                sectionBoxInfo: sectionBoxInfo,
                voidCutInstanceIds: voidCutInstanceIds);

            // Void-cut and cropped instances are scheduled after the regular conversions, as in
            // the other overload.
            ScheduleVoidCutAndCroppedInstances(
                pendingConversions,
                options.ConversionOptions,
                voidCutInstances,
                cutInstances,
                sectionBoxInfo,
                assetIdLookup,
                differenceResult.DocumentNode);

            // Always checked here, because this overload never schedules the document asset
            // itself.
            ScheduleDocumentAssetIfNeeded(pendingConversions, conversionOptions, differenceResult);
            // Returns the scheduled conversions in the order they were added.
            return pendingConversions.Items;
        }

        /// <summary>
        /// Schedules one document level of the diff. It is called once for the root and again by
        /// TryAddLink for each scheduled link, using that link's options. The order is fixed: links
        /// first, which recurse into their own contents, then CAD links, symbols, element types,
        /// instances, link instances the diff missed, levels, deleted element types, and finally
        /// elements.
        /// </summary>
        private void PopulatePendingConversions(
            RevitDocumentDifference diff,
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            LinkDocumentOwners linkOwners,
            HashSet<Guid> modifiedLinkModelIds,
            HashSet<ElementId>? cutElementIds = null,
            RevitSectionBoxInfo? sectionBoxInfo = null,
            HashSet<ElementId>? voidCutInstanceIds = null)
        {
            // Every per-kind difference is read from the same diff object.
            RevitDocumentNodeBase documentNode = diff.DocumentNode;
            Difference<RevitDocumentDifference> links = diff.Links;
            Difference<RevitCADLinkDifference> cadLinks = diff.CADLinks;
            Difference<RevitSymbolDifference> symbols = diff.Symbols;
            Difference<RevitElementTypeNode> elementTypes = diff.ElementTypes;
            Difference<RevitInstanceNodeBase> instances = diff.Instances;
            Difference<RevitElementNode> elements = diff.Elements;
            // A null set becomes an empty one, so that TryAddInstance can call Contains without a
            // null check.
            voidCutInstanceIds ??= new HashSet<ElementId>();

            // The resolver is built only at the root, before links are processed; recursive link
            // calls keep the resolver of the root options, whose copies carry it into link options.
            if (options.IsZalsavex2 && documentNode is RevitMainDocumentNode)
            {
                options.RoomBoundingElementResolver = BuildRoomBoundingElementResolver(documentNode, linkOwners);
            }

            // Link documents are scheduled and recursed into before this document's own objects.
            ProcessLinks(pendingConversions, links, options, documentNode, linkOwners, modifiedLinkModelIds, cutElementIds, sectionBoxInfo, voidCutInstanceIds);
            ProcessCADLinks(pendingConversions, cadLinks, options, documentNode);
            ProcessSymbols(pendingConversions, symbols, options, documentNode);
            ProcessElementTypes(pendingConversions, elementTypes, options);
            ProcessInstances(pendingConversions, instances, options, voidCutInstanceIds, linkOwners);
            // Runs after ProcessInstances so that it can skip link instances the diff already
            // scheduled as Created or Modified.
            ScheduleMissingModifiedLinkInstances(pendingConversions, options, documentNode, instances, linkOwners, modifiedLinkModelIds);

            if (options.IsZalsavex2)
            {
                // In Zalsavex 2, levels are scheduled only by this scheduler. ProcessElements then
                // skips them through ShouldSkipLevelElement, so no level is converted twice.
                LevelPendingConversionsScheduler.ScheduleLevels(pendingConversions, elements, options, logger);
            }

            // ProcessElementTypes handles only Created and Modified types. Deleted types go
            // through the generic delete path here, after levels and before elements.
            elementTypes.Deleted.ForEach(node => TryAddDeleted(pendingConversions, node, options));
            // Elements come last. Their cropped path is chosen from the host's cut element ids and
            // section box.
            ProcessElements(pendingConversions, elements, options, documentNode, cutElementIds, sectionBoxInfo);
        }

        /// <summary>
        /// Schedules created links as Create and modified links as Modify. A link type that
        /// duplicates another type of the same file is skipped, so each file's model is published
        /// once.
        /// </summary>
        private void ProcessLinks(
            RevitPendingConversionsList pendingConversions,
            Difference<RevitDocumentDifference> links,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase parentDocumentNode,
            LinkDocumentOwners linkOwners,
            HashSet<Guid> modifiedLinkModelIds,
            HashSet<ElementId>? cutElementIds,
            RevitSectionBoxInfo? sectionBoxInfo,
            HashSet<ElementId> voidCutInstanceIds)
        {
            foreach (RevitDocumentDifference linkDiff in links.Created)
            {
                // A non-owner duplicate gets neither a link conversion nor recursion into its
                // contents.
                if (IsOwnerLink(linkDiff, linkOwners, logger))
                {
                    TryAddLink(pendingConversions, options, parentDocumentNode, linkDiff, DomainChangeType.Create,
                        linkOwners, modifiedLinkModelIds, cutElementIds, sectionBoxInfo, voidCutInstanceIds);
                }
            }

            foreach (RevitDocumentDifference linkDiff in links.Modified)
            {
                if (IsOwnerLink(linkDiff, linkOwners, logger))
                {
                    TryAddLink(pendingConversions, options, parentDocumentNode, linkDiff, DomainChangeType.Modify,
                        linkOwners, modifiedLinkModelIds, cutElementIds, sectionBoxInfo, voidCutInstanceIds);
                }
            }

            // Link codes can keep identical elements/instances while the linked model changes.
            // Convert the owner's document even when the top-level link-type itself is unchanged.
            if (options.IsZalsavex2)
            {
                // This walks the parent's link nodes instead of the diff, because a link whose
                // type is unchanged has no entry in links.Created or links.Modified.
                foreach (RevitLinkDocumentNode linkNode in parentDocumentNode.Links.Values)
                {
                    // A link is taken only if its model id was marked modified, it owns its file,
                    // and it is not already in the diff's created or modified links. Matching is
                    // by node reference, so each owner link is scheduled at most once per parent.
                    if (linkNode.ZalsavexObjectId is Guid modelId &&
                        modifiedLinkModelIds.Contains(modelId) &&
                        linkOwners.IsOwner(linkNode) &&
                        !links.Created.Concat(links.Modified).Any(link => link.DocumentNode == linkNode))
                    {
                        // The unchanged node is wrapped in a new difference and scheduled as
                        // Modify, which runs the usual recursion with that wrapper as the diff.
                        TryAddLink(pendingConversions, options, parentDocumentNode,
                            new RevitDocumentDifference(linkNode), DomainChangeType.Modify,
                            linkOwners, modifiedLinkModelIds, cutElementIds, sectionBoxInfo, voidCutInstanceIds);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the link document is allowed to publish: documents that are not links,
        /// and links that own their file. Logs the link for diagnostics when it is a duplicate of
        /// another link type of the same file.
        /// </summary>
        private static bool IsOwnerLink(
            RevitDocumentDifference linkDiff,
            LinkDocumentOwners owners,
            Microsoft.Extensions.Logging.ILogger logger)
        {
            // A difference whose node is not a link document (for example, the main document)
            // always passes.
            if (linkDiff.DocumentNode is not RevitLinkDocumentNode linkNode || owners.IsOwner(linkNode))
            {
                return true;
            }

            // Logs the element id and document title at debug level. A skipped duplicate is an
            // expected case, not an error.
            logger.LogDebug(
                "Link type {ElementId} of '{File}' is a duplicate. The model of another link type of the same file is published.",
                linkNode.ElementId.ToLong(), linkNode.Document?.Title);
            return false;
        }

        /// <summary>
        /// Only Created and Modified CAD link differences are scheduled here, each with the parent
        /// document node as its container.
        /// </summary>
        private void ProcessCADLinks(
            RevitPendingConversionsList pendingConversions,
            Difference<RevitCADLinkDifference> cadLinks,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase parentDocumentNode)
        {
            cadLinks.Created.ForEach(diff => TryAddCADLink(pendingConversions, options, parentDocumentNode, diff,
                DomainChangeType.Create));
            cadLinks.Modified.ForEach(diff => TryAddCADLink(pendingConversions, options, parentDocumentNode, diff,
                DomainChangeType.Modify));
        }

        private void ProcessSymbols(
            RevitPendingConversionsList pendingConversions,
            Difference<RevitSymbolDifference> symbols,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase documentNode)
        {
            // Created and modified symbols both go through TryAddFamilySymbol, which also
            // schedules the symbol's component and geometry changes.
            symbols.Created.ForEach(d =>
                TryAddFamilySymbol(pendingConversions, options, documentNode, d, DomainChangeType.Create));
            symbols.Modified.ForEach(d =>
                TryAddFamilySymbol(pendingConversions, options, documentNode, d, DomainChangeType.Modify));
            // No DomainChangeType.Delete for FamilySymbol
        }

        /// <summary>
        /// Element types are scheduled only when a native scheduler accepts them. The bool result
        /// is discarded, so a type that no scheduler takes produces no conversion here.
        /// </summary>
        private void ProcessElementTypes(
            RevitPendingConversionsList pendingConversions,
            Difference<RevitElementTypeNode> elementTypes,
            Revit3DConversionOptions options)
        {
            elementTypes.Created.ForEach(node => TryScheduleElementType(pendingConversions, options, node,
                DomainChangeType.Create));
            elementTypes.Modified.ForEach(node => TryScheduleElementType(pendingConversions, options, node,
                DomainChangeType.Modify));
        }

        /// <summary>
        /// Asks each native scheduler in array order and stops at the first one that accepts the
        /// type. It returns false when none does.
        /// </summary>
        private bool TryScheduleElementType(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitElementTypeNode node,
            DomainChangeType changeType)
        {
            // The first scheduler whose ScheduleType returns true wins, so the array order decides
            // ownership of a type.
            foreach (NativePendingConversionsScheduler scheduler in nativeSchedulers)
            {
                if (scheduler.ScheduleType(pendingConversions, options, node, changeType))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Deletions are scheduled before creations and modifications, so within this document a
        /// removed instance's delete precedes any new instance conversion.
        /// </summary>
        private void ProcessInstances(
            RevitPendingConversionsList pendingConversions,
            Difference<RevitInstanceNodeBase> instances,
            Revit3DConversionOptions options,
            HashSet<ElementId> voidCutInstanceIds,
            LinkDocumentOwners linkOwners)
        {
            instances.Deleted.ForEach(node => TryAddDeleted(pendingConversions, node, options));
            instances.Created.ForEach(node =>
                TryAddInstance(pendingConversions, options, node, DomainChangeType.Create, voidCutInstanceIds, linkOwners));
            instances.Modified.ForEach(node =>
                TryAddInstance(pendingConversions, options, node, DomainChangeType.Modify, voidCutInstanceIds, linkOwners));
        }

        /// <summary>
        /// Schedules element deletions, creations and modifications. Zalsavex 2 levels are skipped
        /// because they are handled by the level scheduler. Any element whose id is among the
        /// host's cut element ids goes down the cropped path with the section box.
        /// </summary>
        private void ProcessElements(
            RevitPendingConversionsList pendingConversions,
            Difference<RevitElementNode> elements,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase documentNode,
            HashSet<ElementId>? cutElementIds = null,
            RevitSectionBoxInfo? sectionBoxInfo = null)
        {
            elements.Deleted.ForEach(node =>
            {
                // Returning from the lambda skips only this node. ForEach continues with the next
                // one.
                if (ShouldSkipLevelElement(options, node))
                {
                    return;
                }

                TryAddDeleted(pendingConversions, node, options);
            });
            elements.Created.ForEach(node =>
            {
                if (ShouldSkipLevelElement(options, node))
                {
                    return;
                }

                // The section box is passed only for elements that the pre-diff analysis marked as
                // cut. All other elements convert with a null box.
                TryAddElement(pendingConversions, options, documentNode, node, DomainChangeType.Create,
                    IsCutTopLevelElement(node, cutElementIds, sectionBoxInfo) ? sectionBoxInfo : null);
            });

            // Openings hosted on modified walls are appended as extra Modify entries. The returned
            // query is lazy, so it is evaluated during this loop.
            foreach (RevitElementNode node in elements.Modified.Concat(CollectOpeningsOfModifiedWalls(
                         documentNode, elements, options)))
            {
                if (ShouldSkipLevelElement(options, node))
                {
                    continue;
                }

                TryAddElement(pendingConversions, options, documentNode, node, DomainChangeType.Modify,
                    IsCutTopLevelElement(node, cutElementIds, sectionBoxInfo) ? sectionBoxInfo : null);
            }
        }

        /// <summary>
        /// Native geometry: schedules every unchanged opening hosted on a modified wall. ALL-280 —
        /// a wall edit recomposes its whole body, and view-specific openings must cut through the
        /// NEW wall, so the openings re-convert against it. They travel in the SAME transaction, so
        /// the parent republishes atomically and no consumer ever sees a stale opening.
        /// </summary>
        private static IEnumerable<RevitElementNode> CollectOpeningsOfModifiedWalls(
            RevitDocumentNodeBase documentNode,
            Difference<RevitElementNode> elements,
            Revit3DConversionOptions options)
        {
            // Only active for Zalsavex 2 exports with native geometry export enabled.
            if (!options.IsZalsavex2 || !options.NativeGeometryExport)
            {
                return Array.Empty<RevitElementNode>();
            }

            // Wall ids are compared as long values, because an opening's Host exposes a Revit
            // ElementId that is converted the same way below.
            HashSet<long> modifiedWallIds = elements.Modified
                .Where(node => node.Element is Wall)
                .Select(node => node.ElementId.ToLong())
                .ToHashSet();

            // If no wall was modified, the opening scan over the whole element map is skipped.
            if (modifiedWallIds.Count == 0)
            {
                return Array.Empty<RevitElementNode>();
            }

            // An opening already inside the diff carries its own (then-current) host MeshIds; do not
            // double-schedule it.
            HashSet<ElementId> scheduledOpeningIds = elements.Created
                .Concat(elements.Modified)
                .Where(node => node.Element is Opening)
                .Select(node => node.ElementId)
                .ToHashSet();

            // Only openings in this document node's element map are considered. An opening whose
            // host is a non-wall element, or an unmodified wall, is not scheduled. For example, if
            // wall 10 is modified and opening 20 hosted on it is unchanged, opening 20 is returned
            // as an extra Modify.
            return documentNode.Elements.Values.Where(node =>
                node.Element is Opening opening &&
                opening.Host is Wall host &&
                modifiedWallIds.Contains(host.Id.ToLong()) &&
                !scheduledOpeningIds.Contains(node.ElementId));
        }

        /// <summary>
        /// Builds the native-geometry descriptor index on the Revit main thread (ALL-212).
        /// Every Revit API call the descriptor builder makes happens inside one main-thread dispatch.
        /// Returns an empty index for legacy (non-M2) exports so they never pay the Revit geometry cost.
        /// </summary>
        private NativeGeometryIndex BuildNativeGeometryIndex(
            RevitDocumentNodeBase documentNode,
            Revit3DConversionOptions conversionOptions)
        {
            // Legacy exports get the shared empty index, and no Revit geometry is touched.
            if (!conversionOptions.IsZalsavex2)
            {
                return NativeGeometryIndex.Empty;
            }

            using IDisposable? timer = conversionOptions.NativeGeometryExport
                ? new TimeMeasurement("BuildNativeGeometryIndex", logger)
                : null;

            // Invoke returns the builder's result to this thread. The timer is disposed only after
            // the dispatch returns, so the measured time includes any wait for the main thread.
            return mainThreadDispatcher.Invoke(() =>
                NativeGeometryIndexBuilder.Build(documentNode, conversionOptions.NativeGeometryExport, logger));
        }

        /// <summary>
        /// Routing order for one element: spatial elements first, then wall-hosted openings, then
        /// the native schedulers, and finally the generic element conversion. The first path that
        /// reports it handled the node ends the method.
        /// </summary>
        private void TryAddElement(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase documentNode,
            RevitElementNode node,
            DomainChangeType changeType,
            RevitSectionBoxInfo? sectionBoxInfo)
        {
            // When TryScheduleSpatialElement returns true, the element is treated as handled even
            // if it was only logged and dropped. The opening scheduler is never reached for it.
            if (TryScheduleSpatialElement(pendingConversions, options, documentNode, node, changeType, sectionBoxInfo) ||
                ParametricWallPendingConversionsScheduler.TryScheduleOpening(
                    pendingConversions, options, documentNode, node, changeType))
            {
                return;
            }

            // Native geometries (parametric walls, boundary slabs) are scheduled by their own schedulers;
            // anything unsupported falls back to the regular element conversion.
            foreach (NativePendingConversionsScheduler scheduler in nativeSchedulers)
            {
                if (scheduler.Schedule(pendingConversions, options, documentNode, node, changeType, sectionBoxInfo, logger))
                {
                    return;
                }
            }
            // This is the fallback for any element that no specific path claimed. It keeps the
            // cropped section box, if one was passed.
            pendingConversions.Element(options, node, changeType, sectionBoxInfo);
        }

        /// <summary>
        /// Returns true when the element belongs to the spatial path. In legacy exports only rooms
        /// take it, with an empty level id, while areas and spaces fall back to generic conversion.
        /// In Zalsavex 2, rooms, areas and spaces all take it and need their level's object id.
        /// </summary>
        private bool TryScheduleSpatialElement(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase documentNode,
            RevitElementNode node,
            DomainChangeType changeType,
            RevitSectionBoxInfo? sectionBoxInfo)
        {
            if (node.Element is not SpatialElement spatialElement)
            {
                return false;
            }

            bool isRoom = spatialElement is Room;
            if (!isRoom && spatialElement is not Area && spatialElement is not Space)
            {
                return false;
            }

            if (!options.IsZalsavex2)
            {
                if (!isRoom)
                {
                    return false;
                }

                // Legacy rooms carry Guid.Empty as their level id.
                pendingConversions.SpatialElement(options, node, changeType, Guid.Empty, sectionBoxInfo);
                return true;
            }

            // A Zalsavex 2 spatial element needs its level's object id. If the level is missing, the
            // method still returns true, so the element is dropped, not converted generically.
            if (!documentNode.Elements.TryGetValue(spatialElement.LevelId, out RevitElementNode? levelNode)
                || levelNode.ZalsavexObjectId is not Guid levelId)
            {
                // The log includes both ids so the missing level can be traced. Returning true
                // afterwards keeps the element from falling through to the generic conversion.
                logger.LogError(
                    "Skip Zalsavex 2.0 spatial element conversion. Level entity is missing. ElementId={ElementId}, LevelId={LevelId}.",
                    node.ElementId.ToLong(),
                    spatialElement.LevelId.ToLong());
                return true;
            }

            pendingConversions.SpatialElement(options, node, changeType, levelId, sectionBoxInfo);
            return true;
        }

        /// <summary>
        /// Builds three maps for the resolver. Host elements are keyed by element id, linked
        /// elements by the pair of link instance id and element id, and link instances by their id
        /// with the owner model's asset id and changeset version.
        /// </summary>
        private static RevitSpatialBoundingElementResolver BuildRoomBoundingElementResolver(
            RevitDocumentNodeBase documentNode,
            LinkDocumentOwners linkOwners)
        {
            Dictionary<long, Guid> hostElementZalsavexIds = [];
            Dictionary<(long LinkInstanceId, long ElementId), Guid> linkedElementZalsavexIds = [];
            Dictionary<long, (Guid AssetId, int ChangesetVersion)> linkModelRefs = [];

            VisitRoomBoundingElements(
                documentNode,
                linkOwners,
                hostElementZalsavexIds,
                linkedElementZalsavexIds,
                linkModelRefs);

            return new RevitSpatialBoundingElementResolver(hostElementZalsavexIds, linkedElementZalsavexIds, linkModelRefs);
        }

        /// <summary>
        /// Walks elements and family instances of one document. For each link instance that
        /// resolves to a link type in this document, it recurses into that link's owner document.
        /// Linked ids are keyed by the nearest enclosing link instance, so duplicate link types
        /// resolve to the owner's object ids. A later write to the same key replaces the earlier
        /// one.
        /// </summary>
        private static void VisitRoomBoundingElements(
            RevitDocumentNodeBase documentNode,
            LinkDocumentOwners owners,
            Dictionary<long, Guid> hostElementZalsavexIds,
            Dictionary<(long LinkInstanceId, long ElementId), Guid> linkedElementZalsavexIds,
            Dictionary<long, (Guid AssetId, int ChangesetVersion)> linkModelRefs,
            ElementId? linkInstanceId = null)
        {
            foreach (KeyValuePair<ElementId, RevitElementNode> element in documentNode.Elements)
            {
                TryRegisterRoomBoundingElement(
                    element.Key,
                    element.Value.ZalsavexObjectId,
                    hostElementZalsavexIds,
                    linkedElementZalsavexIds,
                    linkInstanceId);
            }

            foreach (KeyValuePair<ElementId, RevitInstanceNodeBase> instance in documentNode.Instances)
            {
                if (instance.Value is RevitFamilyInstanceNode)
                {
                    TryRegisterRoomBoundingElement(
                        instance.Key,
                        instance.Value.ZalsavexObjectId,
                        hostElementZalsavexIds,
                        linkedElementZalsavexIds,
                        linkInstanceId);
                }
                else if (instance.Value is RevitLinkInstanceNode linkInstance &&
                         documentNode.Links.TryGetValue(linkInstance.RevitLinkType.Id, out RevitLinkDocumentNode? link))
                {
                    // The owner is visited instead of the link node itself, so a duplicate link
                    // type reuses the ids published under the owner's model.
                    RevitLinkDocumentNode owner = owners.GetOwner(link);

                    if (owner.ZalsavexObjectId is Guid ownerModelId)
                    {
                        // If the owner's domain object is not a dynamic asset, version 0 is
                        // stored.
                        int ownerChangesetVersion = (owner.DomainObject as DomainThreeDModelDynamicAsset)?.ChangesetVersion ?? 0;
                        linkModelRefs[instance.Key.ToLong()] = (ownerModelId, ownerChangesetVersion);
                    }

                    VisitRoomBoundingElements(
                        owner,
                        owners,
                        hostElementZalsavexIds,
                        linkedElementZalsavexIds,
                        linkModelRefs,
                        instance.Key);
                }
            }
        }

        /// <summary>
        /// Skips ids that are null or Guid.Empty. A null or invalid link instance id means the
        /// element belongs to the host document.
        /// </summary>
        private static void TryRegisterRoomBoundingElement(
            ElementId elementId,
            Guid? zalsavexObjectId,
            Dictionary<long, Guid> hostElementZalsavexIds,
            Dictionary<(long LinkInstanceId, long ElementId), Guid> linkedElementZalsavexIds,
            ElementId? linkInstanceId)
        {
            if (zalsavexObjectId is not Guid objectId || objectId == Guid.Empty)
            {
                return;
            }

            long elementIdValue = elementId.ToLong();
            if (linkInstanceId is null || linkInstanceId == ElementId.InvalidElementId)
            {
                hostElementZalsavexIds[elementIdValue] = objectId;
                return;
            }

            linkedElementZalsavexIds[(linkInstanceId.ToLong(), elementIdValue)] = objectId;
        }

        /// <summary>
        /// Schedules a <see cref="RevitDocumentDifference"/> for a linked model file and its nested conversions.
        /// </summary>
        private bool TryAddLink(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase parentDocumentNode,
            RevitDocumentDifference link,
            DomainChangeType changeType,
            LinkDocumentOwners linkOwners,
            HashSet<Guid> modifiedLinkModelIds,
            HashSet<ElementId>? cutElementIds,
            RevitSectionBoxInfo? sectionBoxInfo,
            HashSet<ElementId> voidCutInstanceIds)
        {
            // Creates child options from the link document and the parent options. The link
            // conversion is scheduled with both option sets. If that succeeds, the method recurses
            // into the link's own difference with the child options. If the link conversion is
            // rejected, nothing inside the link is scheduled.
            RevitDocumentNodeBase linkDocumentNode = link.DocumentNode;

            Revit3DConversionOptions convertOptions = new Revit3DConversionOptions(linkDocumentNode, options);

            if (options.IsZalsavex2)
            {
                // Zalsavex 2 gives the link a new owning-model reference; the parent's owning model
                // becomes its scope.
                convertOptions.OwningModel = new DomainDocumentAssetReference();
                // The parent's owning model becomes the link's scope, so each link level knows the
                // model that contains it.
                convertOptions.ParentModelScope = options.OwningModel;

                if (linkDocumentNode.DomainObject is DomainThreeDModelDynamicAsset linkedAsset)
                {
                    // An existing remote asset on the link is registered as its owning model.
                    // Otherwise the target is ensured against the host's DocumentAssetId.
                    convertOptions.RegisterOwningModelAsset(linkedAsset);
                }
                else
                {
                    convertOptions.EnsureOwningModelTarget(options.DocumentAssetId);
                }
            }

            bool scheduled = pendingConversions.RevitLink(options, parentDocumentNode, changeType, linkDocumentNode,
                convertOptions);
            if (!scheduled)
            {
                logger.LogError("Invalid Link node.");
                return false;
            }

            // Void-cut ids belong to the host document; linked void-cut instances were already
            // removed from their document nodes.
            PopulatePendingConversions(link, pendingConversions, convertOptions, linkOwners,
                modifiedLinkModelIds, cutElementIds, sectionBoxInfo, new HashSet<ElementId>());

            return true;
        }

        /// <summary>
        /// Schedules one CAD link under its parent document. It logs and returns false when the
        /// list rejects the node.
        /// </summary>
        private bool TryAddCADLink(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase parentDocumentNode,
            RevitCADLinkDifference cadLinkDiff,
            DomainChangeType changeType)
        {
            bool scheduled = pendingConversions.CADLink(options, parentDocumentNode, changeType, cadLinkDiff);
            if (!scheduled)
            {
                logger.LogError("Invalid CAD link node.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Schedules a family symbol together with its contents, in a fixed order. Deleted
        /// components go first, then the symbol itself, then modified and created components as
        /// instances, then created and modified geometry as elements without a section box. The
        /// method always returns true.
        /// </summary>
        private bool TryAddFamilySymbol(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase documentNode,
            RevitSymbolDifference symbolDifference,
            DomainChangeType changeType)
        {
            RevitFamilySymbolNode symbolNode = symbolDifference.FamilySymbolNode;
            symbolDifference.Components.Deleted.ForEach(node => TryAddDeleted(pendingConversions, node, options));

            pendingConversions.FamilySymbol(options, documentNode, changeType, symbolNode);

            symbolDifference.Components.Modified.ForEach(node => pendingConversions.Instance(options, node, DomainChangeType.Modify));
            symbolDifference.Components.Created.ForEach(node => pendingConversions.Instance(options, node, DomainChangeType.Create));

            symbolDifference.Geometry.Created.ForEach(node => pendingConversions.Element(options, node, DomainChangeType.Create, null));
            symbolDifference.Geometry.Modified.ForEach(node => pendingConversions.Element(options, node, DomainChangeType.Modify, null));

            return true;
        }

        /// <summary>
        /// Instances routed to void-cut mesh export are logged and skipped, so they never also get
        /// a regular instance conversion. Every other instance is scheduled with its linked model
        /// version, which is set only for link instances.
        /// </summary>
        private void TryAddInstance(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitInstanceNodeBase node,
            DomainChangeType changeType,
            HashSet<ElementId> voidCutInstanceIds,
            LinkDocumentOwners linkOwners)
        {
            if (voidCutInstanceIds.Contains(node.ElementId))
            {
                logger.LogWarning(
                    "Skipping document instance conversion for void-cut host routed to mesh export. InstanceId={InstanceId}, ChangeType={ChangeType}.",
                    node.ElementId.ToLong(),
                    changeType);
                return;
            }

            int? linkedModelVersion = GetLinkedModelVersion(node, linkOwners);
            pendingConversions.Instance(options, node, changeType, linkedModelVersion);
        }

        /// <summary>
        /// Returns the changeset version of the owner model for a link instance that has an asset.
        /// A missing owner or a non-positive version gives null. For example, an owner at changeset
        /// 3 gives 3, and an owner with no dynamic asset gives 0, which becomes null.
        /// </summary>
        private static int? GetLinkedModelVersion(RevitInstanceNodeBase node, LinkDocumentOwners linkOwners)
        {
            if (node is not RevitLinkInstanceNode ||
                node.Asset == null)
            {
                return null;
            }

            int version = (linkOwners.FindByModelId(node.Asset.ObjectId)?.DomainObject as DomainThreeDModelDynamicAsset)?.ChangesetVersion ?? 0;
            return version > 0 ? version : null;
        }

        /// <summary>
        /// Removes family symbol entries from nested documents when no instance of that symbol is
        /// placed in the corresponding document (e.g. another link-code document in the same file).
        /// This prevents the "no instances" diagnostic log for types that are intentionally unused.
        /// </summary>
        private void RemoveSymbolsWithoutInstances(RevitDocumentNodeBase documentNode)
        {
            // Depth-first walk over the main document and every linked document reachable through
            // Links. Each document's Symbols map is pruned in place.
            Stack<RevitDocumentNodeBase> documentsToVisit = new Stack<RevitDocumentNodeBase>();
            documentsToVisit.Push(documentNode);

            while (documentsToVisit.Count > 0)
            {
                RevitDocumentNodeBase currentDocument = documentsToVisit.Pop();

                HashSet<ElementId>
                    instanceSymbolIds = new HashSet<ElementId>(); // Get symbol ids present in instances
                // Only family instances contribute symbol ids. Link instances and other instance
                // kinds are ignored.
                foreach (RevitInstanceNodeBase instance in currentDocument.Instances.Values)
                {
                    if (instance is RevitFamilyInstanceNode fi)
                        instanceSymbolIds.Add(fi.FamilySymbol.Id);
                }

                // Skip symbols (also nested ones) without instances
                HashSet<ElementId> symbolsToRemove = new HashSet<ElementId>(currentDocument.Symbols.Keys);
                // Whatever remains is every symbol in this document that no family instance here
                // places.
                symbolsToRemove.ExceptWith(instanceSymbolIds);

                foreach (ElementId symbolId in symbolsToRemove)
                {
                    currentDocument.Symbols.Remove(symbolId);
                }

                if (symbolsToRemove.Count > 0)
                {
                    logger.LogDebug(
                        "Skipped {SkippedCount} family symbols that no instance places in document {DocumentTitle}.",
                        symbolsToRemove.Count, currentDocument.Document.Title);
                }

                // Links are pushed after pruning, so each linked document is pruned against its
                // own instances.
                foreach (RevitLinkDocumentNode linkDocumentNode in currentDocument.Links.Values)
                {
                    documentsToVisit.Push(linkDocumentNode);
                }
            }
        }

        /// <summary>
        /// Schedules a delete by remote object id and parent id. A node that is missing either id
        /// cannot be addressed remotely, so it is logged and skipped. This path serves deleted
        /// instances, element types, elements and symbol components alike, all under the same
        /// "DeletedInstance" label.
        /// </summary>
        private bool TryAddDeleted(RevitPendingConversionsList pendingConversions, RevitNodeBase deleted,
            Revit3DConversionOptions options)
        {
            if (deleted.ZalsavexObjectId == null || deleted.ZalsavexParentObjectId == null)
            {
                logger.LogError(
                    "Invalid remote state for deleted object. ElementId: {ElementId}.",
                    deleted.DomainObject?.ExternalProperties?.RevitObjectBase?.ElementId.ToString() ?? "unknown");
                return false;
            }

            // An empty string stands in when the domain object has no Revit element id.
            string elementId = deleted.DomainObject?.ExternalProperties?.RevitObjectBase?.ElementId.ToString() ?? string.Empty;
            pendingConversions.DeleteObjectByZalsavexId(
                deleted.ZalsavexObjectId.Value, deleted.ZalsavexParentObjectId.Value,
                elementId, "DeletedInstance",
                false, true,
                options.IsZalsavex2 ? options.OwningModel : null);
            return true;
        }

        /// <summary>
        /// Does nothing for legacy exports. In Zalsavex 2, it keeps an owning-model reference that
        /// is already set, registers the remote top-level asset only when its id equals
        /// DocumentAssetId, and otherwise ensures a target with no argument.
        /// </summary>
        private static void InitializeZalsavex2ModelReferences(
            Revit3DConversionOptions conversionOptions,
            FlatSceneStateIndex? flatSceneStateIndex = null)
        {
            if (!conversionOptions.IsZalsavex2)
            {
                return;
            }

            conversionOptions.OwningModel ??= new DomainDocumentAssetReference();
            DomainThreeDModelDynamicAsset? topLevelAsset = flatSceneStateIndex?.TopLevelAsset;
            if (topLevelAsset != null && topLevelAsset.ObjectId == conversionOptions.DocumentAssetId)
            {
                conversionOptions.RegisterOwningModelAsset(topLevelAsset);
            }
            else
            {
                conversionOptions.EnsureOwningModelTarget();
            }
        }

        /// <summary>
        /// Zalsavex 2 only. Schedules a Modify for each link instance whose linked model was marked
        /// modified, or whose own version is behind that model's changeset, when the diff did not
        /// already schedule it. For example, an instance at Version 2 whose owner is at changeset 5
        /// is re-sent with version 5.
        /// </summary>
        private static void ScheduleMissingModifiedLinkInstances(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            RevitDocumentNodeBase documentNode,
            Difference<RevitInstanceNodeBase> instances,
            LinkDocumentOwners linkOwners,
            HashSet<Guid> modifiedLinkModelIds)
        {
            if (!options.IsZalsavex2)
            {
                return;
            }

            foreach (RevitInstanceNodeBase node in documentNode.Instances.Values)
            {
                if (node is not RevitLinkInstanceNode linkInstance ||
                    linkInstance.Asset?.ObjectId is not Guid assetId)
                {
                    continue;
                }

                if (!modifiedLinkModelIds.Contains(assetId) && !IsBehindLinkedModel(linkInstance, linkOwners))
                {
                    continue;
                }

                // Matching is by element id against both Created and Modified, so a link instance
                // is never scheduled twice in one document.
                if (instances.Created.Any(node => node.ElementId == linkInstance.ElementId) ||
                    instances.Modified.Any(node => node.ElementId == linkInstance.ElementId))
                {
                    continue;
                }

                pendingConversions.Instance(options, linkInstance, DomainChangeType.Modify, GetLinkedModelVersion(linkInstance, linkOwners));
            }
        }

        /// <summary>
        /// Starts from the ids of modified link models anywhere in the diff. In Zalsavex 2, it then
        /// repeatedly adds the model of each owner link that hosts a marked or lagging child, until
        /// a full pass adds nothing. With owner links A hosting B hosting C, and C modified, the
        /// first pass adds B and the second pass adds A.
        /// </summary>
        private static HashSet<Guid> CollectLinkModelsToUpdate(
            RevitDocumentDifference diff,
            LinkDocumentOwners linkOwners,
            bool isZalsavex2)
        {
            HashSet<Guid> modelIds = new HashSet<Guid>();
            CollectModifiedLinkModelIds(diff, modelIds);
            if (!isZalsavex2)
            {
                return modelIds;
            }

            // The list is filled depth-first, parent before child. That order is why a parent can
            // miss its child's addition in one pass and needs the do/while to repeat.
            var ownerLinks = new List<RevitLinkDocumentNode>();
            CollectOwnerLinks(diff.DocumentNode, linkOwners, ownerLinks);

            bool changed;
            do
            {
                changed = false;
                foreach (RevitLinkDocumentNode ownerLink in ownerLinks)
                {
                    // Links without a model id, or already in the set, are skipped. The set only
                    // grows and is bounded by the owner links, so the loop ends.
                    if (ownerLink.ZalsavexObjectId is not Guid ownerModelId ||
                        ownerModelId == Guid.Empty ||
                        modelIds.Contains(ownerModelId))
                    {
                        continue;
                    }

                    bool hostsModifiedChild =
                        ownerLink.Instances.Values.OfType<RevitLinkInstanceNode>().Any(instance =>
                            instance.Asset?.ObjectId is Guid childModelId &&
                            (modelIds.Contains(childModelId) || IsBehindLinkedModel(instance, linkOwners)));

                    if (!hostsModifiedChild)
                    {
                        continue;
                    }

                    modelIds.Add(ownerModelId);
                    changed = true;
                }
            } while (changed);

            return modelIds;
        }

        /// <summary>
        /// Collects owner links depth-first. A non-owner link is not added, and nothing beneath it
        /// is visited.
        /// </summary>
        private static void CollectOwnerLinks(
            RevitDocumentNodeBase documentNode,
            LinkDocumentOwners linkOwners,
            List<RevitLinkDocumentNode> result)
        {
            foreach (RevitLinkDocumentNode link in documentNode.Links.Values)
            {
                if (linkOwners.IsOwner(link))
                {
                    result.Add(link);
                    CollectOwnerLinks(link, linkOwners, result);
                }
            }
        }

        /// <summary>
        /// True when the instance's domain version is strictly lower than the linked model's
        /// changeset version. An instance with no version to compare, or with no linked version,
        /// counts as current.
        /// </summary>
        private static bool IsBehindLinkedModel(RevitLinkInstanceNode instance, LinkDocumentOwners linkOwners)
        {
            if (instance.DomainObject is not DomainAssetInstance domainInstance)
            {
                return false;
            }

            int? linkedVersion = GetLinkedModelVersion(instance, linkOwners);
            return linkedVersion.HasValue && domainInstance.Version < linkedVersion.Value;
        }

        /// <summary>
        /// Adds the ids of modified links only. Created links contribute no id of their own, but
        /// both created and modified links are searched recursively for modified links nested
        /// inside them.
        /// </summary>
        private static void CollectModifiedLinkModelIds(RevitDocumentDifference diff, HashSet<Guid> result)
        {
            foreach (RevitDocumentDifference link in diff.Links.Modified)
            {
                if (link.DocumentNode.ZalsavexObjectId is Guid zalsavexObjectId && zalsavexObjectId != Guid.Empty)
                {
                    result.Add(zalsavexObjectId);
                }
            }

            foreach (RevitDocumentDifference link in diff.Links.Created.Concat(diff.Links.Modified))
            {
                CollectModifiedLinkModelIds(link, result);
            }
        }

        /// <summary>
        /// Each object is deleted with the document asset as its parent and the "DeletedElement"
        /// label. The owning model is passed only in Zalsavex 2.
        /// </summary>
        private static void AddAssetClearConversions(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions options,
            IEnumerable<(Guid ObjectId, string ElementId)> toDelete)
        {
            DomainDocumentAssetReference? owningModel = options.IsZalsavex2 ? options.OwningModel : null;

            foreach ((Guid objectId, string elementId) in toDelete)
            {
                pendingConversions.DeleteObjectByZalsavexId(objectId, options.DocumentAssetId, elementId, "DeletedElement",
                    true, false, owningModel);
            }
        }

        /// <summary>
        /// Builds the deletion list for an overwrite. It uses the raw flat scene state when that
        /// list is non-empty, and otherwise traverses the index. The index must then be non-null. A
        /// missing Revit element id becomes an empty string.
        /// </summary>
        private void ScheduleAssetClearConversions(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions conversionOptions,
            FlatSceneStateIndex? flatSceneStateIndex,
            IReadOnlyList<DomainObject>? flatSceneState)
        {
            List<(Guid ObjectId, string ExternalElementId)> toDelete =
                (flatSceneState != null && flatSceneState.Count > 0
                    ? FlatSceneStateIndexTraversal.GetObjectsToClearFromFlatSceneState(flatSceneState, conversionOptions.DocumentAssetId)
                    : FlatSceneStateIndexTraversal.GetObjectsToClear(flatSceneStateIndex!))
                .Select(o => (o.ObjectId, o.ExternalProperties?.RevitObjectBase?.ElementId.ToString() ?? ""))
                .ToList();

            AddAssetClearConversions(pendingConversions, conversionOptions, toDelete);
            // An overwrite that finds nothing to delete is logged as a warning, but the asset
            // Modify is still scheduled by the caller.
            if (toDelete.Count == 0)
            {
                logger.LogWarning("Overwrite requested but no objects were scheduled for deletion in asset {AssetId}.",
                    conversionOptions.DocumentAssetId);
            }
            else
            {
                logger.LogInformation("Scheduled {Count} deletions while clearing asset {AssetId}.",
                    toDelete.Count, conversionOptions.DocumentAssetId);
            }
        }

        private void ScheduleVoidCutAndCroppedInstances(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions conversionOptions,
            List<VoidCutScheduledInstance> voidCutInstances,
            List<RevitInstanceNodeBase> cutInstances,
            RevitSectionBoxInfo? sectionBoxInfo,
            IReadOnlyDictionary<(Guid, AssetLookupKind, long), Guid> assetIdLookup,
            RevitDocumentNodeBase documentNode)
        {
            // Void-cut meshes are scheduled before cropped instances.
            ScheduleVoidCutInstances(pendingConversions, voidCutInstances, documentNode, conversionOptions);
            ScheduleCroppedInstances(pendingConversions, conversionOptions, cutInstances, sectionBoxInfo, assetIdLookup);
        }

        /// <summary>
        /// Runs pre-diff analysis: section box classification, cropped instance removal,
        /// link pruning, void-cut collection, and symbol pruning.
        /// Returns context needed for post-diff processing and scheduling.
        /// </summary>
        private (
            HashSet<ElementId> CutElementIds,
            List<RevitInstanceNodeBase> CutInstances,
            List<VoidCutScheduledInstance> VoidCutInstances,
            RevitSectionBoxInfo? SectionBoxInfo,
            HashSet<ElementId> VoidCutInstanceIds
        ) PrepareSectionBoxAndVoidCutContext(RevitMainDocumentNode documentNode, Revit3DConversionOptions conversionOptions)
        {
            // Only the instance and element lists from the analysis are used here. The id set of
            // cut elements is rebuilt from the element list on the next lines.
            var (cutElementIds, (cutInstances, cutElements)) = AnalyzeSectionBox(documentNode, conversionOptions.IsZalsavex2);
            // Every cut element gets a new random VersionGuid on each run, so its version never
            // matches the previous run.
            AssignCroppedElementVersions(cutElements);
            var cutElementIdSet = ToIdSet(cutElements);

            // The box used for scheduling comes from the publishing view. It is null when the view
            // is not a 3D view or has no active section box.
            RevitSectionBoxInfo? sectionBoxInfo = GetSectionBoxInfo(conversionOptions);
            List<VoidCutScheduledInstance> voidCutInstances = new List<VoidCutScheduledInstance>();
            var voidCutInstanceIds = new HashSet<ElementId>();

            Guid rootDocumentAssetId = conversionOptions.DocumentAssetId;
            // Host void-cut instances use the root asset as their mesh parent and the identity
            // transform. Their ids go into the host set that TryAddInstance checks.
            CollectVoidCutForDocument(documentNode, conversionOptions, rootDocumentAssetId,
                sectionBoxInfo, Transform.Identity, voidCutInstances, voidCutInstanceIds);

            // An instance that goes to void-cut mesh export is dropped from the cropped list, so
            // it is not exported both ways.
            var remainingCutInstances = cutInstances.Where(instance => !voidCutInstanceIds.Contains(instance.ElementId))
                .ToList();

            logger.LogDebug(
                "Section box and void-cut analysis: {CutInstancesCount} cut instances, {VoidCutInstancesCount} void-cut instances, {VoidCutInstanceIdsCount} void-cut instance ids, {CutElementsCount} cut elements.",
                remainingCutInstances.Count,
                voidCutInstances.Count,
                voidCutInstanceIds.Count,
                cutElements.Count);

            // Only top-level host instances are removed. An id that is no longer in the map is not
            // counted.
            HashSet<ElementId> removedFromDocument = RemoveCroppedTopLevelInstances(documentNode, remainingCutInstances);
            logger.LogDebug("Removed {RemovedCount} cut instances from document node before diff.", removedFromDocument.Count);

            // Runs after the cropped removal. A link type whose only instances were cropped loses
            // its entry in Links, so its document is not diffed as a link.
            RemoveLinksWithoutInstances(documentNode);

            // Linked documents are searched after link pruning, so only links that still have
            // instances are visited.
            VisitLinkDocumentsForVoidCut(
                documentNode,
                documentNode.Document,
                Transform.Identity,
                conversionOptions,
                sectionBoxInfo,
                voidCutInstances,
                voidCutInstanceIds);

            // Remove family symbol entries from nested documents when no instance of those symbols
            // is placed in that specific document. This happens when a Revit file has multiple link
            // types that load the same family: the symbol is collected in the shared document but
            // only one document node actually contains instances.
            RemoveSymbolsWithoutInstances(documentNode);

            // The returned cut element ids are those of the cut elements, not those of the fully
            // inside instances.
            return (cutElementIdSet, remainingCutInstances, voidCutInstances, sectionBoxInfo, voidCutInstanceIds);
        }

        /// <summary>
        /// Recursively visits link document nodes. For each link the correct host-to-world
        /// transform is computed and passed alongside the link's own asset id as the mesh parent.
        /// </summary>
        private void VisitLinkDocumentsForVoidCut(
            RevitDocumentNodeBase documentNode,
            Document containingDocument,
            Transform parentToWorld,
            Revit3DConversionOptions hostOptions,
            RevitSectionBoxInfo? sectionBoxInfo,
            List<VoidCutScheduledInstance> voidCutInstances,
            HashSet<ElementId> voidCutInstanceIds)
        {
            // For every link of this document, composes the link's transform onto the parent's,
            // collects void-cut instances in the link using link-scoped options, and then recurses
            // with the composed transform. Nested links of any depth therefore get world
            // coordinates.
            foreach (KeyValuePair<ElementId, RevitLinkDocumentNode> linkPair in documentNode.Links)
            {
                RevitLinkDocumentNode linkNode = linkPair.Value;
                Transform linkToWorld = GetLinkToWorldTransform(containingDocument, linkPair.Key, parentToWorld);

                var linkConversionOptions = new Revit3DConversionOptions(linkNode, hostOptions);
                // A link without a remote id gives Guid.Empty. ScheduleVoidCutInstances then
                // resolves the mesh parent through the scope node instead.
                Guid meshParentAssetId = linkNode.ZalsavexObjectId ?? Guid.Empty;

                // A fresh set is passed for each link, so linked void-cut ids never reach the host
                // set that filters host instances.
                CollectVoidCutForDocument(
                    linkNode,
                    linkConversionOptions,
                    meshParentAssetId,
                    sectionBoxInfo,
                    linkToWorld,
                    voidCutInstances,
                    new HashSet<ElementId>());

                VisitLinkDocumentsForVoidCut(
                    linkNode,
                    linkNode.Document,
                    linkToWorld,
                    hostOptions,
                    sectionBoxInfo,
                    voidCutInstances,
                    voidCutInstanceIds);
            }
        }

        /// <summary>
        /// Collects void-cut instances from a single document node and removes them from
        /// that document's node tree so they do not enter the element diff.
        /// </summary>
        private void CollectVoidCutForDocument(
            RevitDocumentNodeBase documentNode,
            Revit3DConversionOptions options,
            Guid meshParentAssetId,
            RevitSectionBoxInfo? sectionBoxInfo,
            Transform toWorld,
            List<VoidCutScheduledInstance> voidCutInstances,
            HashSet<ElementId> voidCutInstanceIds)
        {
            // Removals are deferred to the end, because removing from Instances while enumerating
            // it would throw.
            List<ElementId> toRemove = new List<ElementId>();

            foreach (RevitInstanceNodeBase instanceNode in documentNode.Instances.Values)
            {
                if (instanceNode is not RevitFamilyInstanceNode familyInstanceNode)
                {
                    continue;
                }

                FamilyInstance instance = familyInstanceNode.FamilyInstance;
                AxisAlignedBoundsSectionClassification sectionRelation =
                    ClassifyFamilyInstanceSectionRelation(instance, toWorld, sectionBoxInfo, options);

                // Anything not fully outside counts as cut. With no section box the classification
                // is Inside, so every family instance that uses instance geometry goes to mesh
                // export.
                bool hasParameterCut = sectionRelation != AxisAlignedBoundsSectionClassification.Outside;
                bool meshExportRequested = hasParameterCut && InstanceGeometryDetection.UsesInstanceGeometry(
                    instance,
                    familyInstanceNode.FamilySymbol,
                    options.GeometryCache);

                if (!meshExportRequested)
                {
                    continue;
                }

                voidCutInstanceIds.Add(familyInstanceNode.ElementId);

                if (voidCutInstances != null)
                {
                    // The box is null when no section box is active, so the mesh is exported
                    // without cropping.
                    RevitSectionBoxInfo? meshSectionBox = sectionBoxInfo != null && hasParameterCut ? sectionBoxInfo : null;

                    logger.LogTrace(
                        "Scheduling instance-geometry family mesh export. InstanceId={InstanceId}, SymbolId={SymbolId}, SectionRelation={SectionRelation}, MeshParentAssetId={MeshParentAssetId}.",
                        instance.Id.ToLong(),
                        familyInstanceNode.FamilySymbol.Id.ToLong(),
                        sectionRelation,
                        meshParentAssetId);
                    voidCutInstances.Add(new VoidCutScheduledInstance(
                        familyInstanceNode,
                        options,
                        meshParentAssetId,
                        meshSectionBox,
                        toWorld));
                }
                else
                {
                    logger.LogTrace(
                        "Excluding instance-geometry family from document diff; cropped link converter will export mesh. InstanceId={InstanceId}, SymbolId={SymbolId}, SectionRelation={SectionRelation}.",
                        instance.Id.ToLong(),
                        familyInstanceNode.FamilySymbol.Id.ToLong(),
                        sectionRelation);
                }

                // The instance leaves the node tree whichever branch logged it, so it never enters
                // the element diff.
                toRemove.Add(familyInstanceNode.ElementId);
            }

            foreach (ElementId id in toRemove)
            {
                documentNode.Instances.Remove(id);
            }
        }

        private static AxisAlignedBoundsSectionClassification ClassifyFamilyInstanceSectionRelation(
            FamilyInstance instance,
            Transform toWorld,
            RevitSectionBoxInfo? sectionBoxInfo,
            Revit3DConversionOptions options)
        {
            // Without a section box, every instance is treated as inside.
            if (sectionBoxInfo == null)
            {
                return AxisAlignedBoundsSectionClassification.Inside;
            }

            IReadOnlyList<Plane> planes = RevitCroppedGeometryExporter.BuildSectionBoxPlanes(sectionBoxInfo);
            // The model bounding box is tried first and the publishing view's box second. If
            // neither exists, the instance counts as outside and stays on the regular path.
            BoundingBoxXYZ? bbox = instance.get_BoundingBox(null) ?? instance.get_BoundingBox(options.PublishingView);

            if (bbox == null)
            {
                return AxisAlignedBoundsSectionClassification.Outside;
            }

            // All eight corners are transformed, so a rotated link still yields a world
            // axis-aligned box that contains the instance.
            var worldCorners = RevitCroppedGeometryExporter.EnumerateBoundingBoxWorldCorners(bbox)
                .Select(corner => toWorld.OfPoint(corner));
            var (worldMin, worldMax) = RevitCroppedGeometryExporter.ComputeAxisAlignedBounds(worldCorners);

            return RevitCroppedGeometryExporter.ClassifyAxisAlignedBoundsAgainstSectionBox(worldMin, worldMax, planes);
        }

        /// <summary>
        /// Removes links from the document node that have no corresponding instances.
        /// This prevents the "no instances" diagnostic log for link types that are intentionally
        /// unused in a specific document (e.g. another link-code document in the same file).
        /// </summary>
        private void RemoveLinksWithoutInstances(RevitDocumentNodeBase documentNode)
        {
            // Depth-first walk that removes, from each document, link types that no link instance
            // in that document places. Children are pushed after pruning, so the subtrees of
            // removed links are never visited.
            Stack<RevitDocumentNodeBase> documentsToVisit = new Stack<RevitDocumentNodeBase>();
            documentsToVisit.Push(documentNode);

            while (documentsToVisit.Count > 0)
            {
                RevitDocumentNodeBase currentDocument = documentsToVisit.Pop();

                HashSet<ElementId> instanceLinkIds = new HashSet<ElementId>();
                foreach (RevitInstanceNodeBase instance in currentDocument.Instances.Values)
                {
                    if (instance is RevitLinkInstanceNode linkInstance)
                        instanceLinkIds.Add(linkInstance.RevitLinkType.Id);
                }

                HashSet<ElementId> linksToRemove = new HashSet<ElementId>(currentDocument.Links.Keys);
                linksToRemove.ExceptWith(instanceLinkIds);

                linksToRemove.ToList().ForEach(id => currentDocument.Links.Remove(id));

                if (linksToRemove.Count > 0)
                {
                    logger.LogDebug(
                        "Skipped {SkippedCount} Revit link types that no instance places in document {DocumentTitle}.",
                        linksToRemove.Count, currentDocument.Document.Title);
                }

                // The values are copied to a list before pushing, so the stack is filled from a
                // snapshot of the map.
                currentDocument.Links.Values.ToList().ForEach(documentsToVisit.Push);
            }
        }

        /// <summary>
        /// Computes the total transform from linked-document coordinates to the host document's world (main Revit API) coordinates.
        /// The transform of the link instance placing <paramref name="linkTypeId"/> in <paramref name="containingDocument"/>
        /// is composed with <paramref name="parentToWorld"/>, so nested links of any depth resolve to world coordinates.
        /// </summary>
        private static Transform GetLinkToWorldTransform(Document containingDocument, ElementId linkTypeId, Transform parentToWorld)
        {
            // Uses the first link instance of that type in the containing document. If there is
            // none, the identity is used, so the link is treated as placed at its parent's origin.
            Transform hostToLink = new FilteredElementCollector(containingDocument)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .FirstOrDefault(instance => instance.GetTypeId() == linkTypeId)
                ?.GetTotalTransform()
                ?? Transform.Identity;

            // parentToWorld is applied after hostToLink, so a point in link coordinates maps first
            // into the containing document and then to world.
            return parentToWorld.Multiply(hostToLink);
        }

        /// <summary>
        /// Resolves the mesh parent for each collected void-cut instance and schedules it as
        /// Modify. The parent is the instance's own recorded id, or else the id of the document
        /// node whose Document matches its options. Instances with neither are logged and skipped.
        /// </summary>
        private void ScheduleVoidCutInstances(
            RevitPendingConversionsList pendingConversions,
            IEnumerable<VoidCutScheduledInstance> voidCutInstances,
            RevitDocumentNodeBase documentNode,
            Revit3DConversionOptions hostOptions)
        {
            foreach (VoidCutScheduledInstance scheduled in voidCutInstances)
            {
                RevitDocumentNodeBase? scopeNode = TryFindDocumentScopeNode(documentNode, scheduled.ConversionOptions.Document);

                Guid meshParentAssetId = scheduled.MeshParentAssetId != Guid.Empty
                    ? scheduled.MeshParentAssetId
                    : scopeNode?.ZalsavexObjectId ?? Guid.Empty;

                if (meshParentAssetId == Guid.Empty)
                {
                    logger.LogWarning(
                        "Skipping instance-geometry mesh export: unresolved mesh parent asset. InstanceId={InstanceId}, ScopeDocument={ScopeDocument}.",
                        scheduled.Node.ElementId.ToLong(),
                        scheduled.ConversionOptions.Document.Title);
                    continue;
                }

                // Options are rebuilt against the found link node only when the recorded parent id
                // was empty. Otherwise the options captured during collection are kept.
                var scopeOptions = scopeNode is RevitLinkDocumentNode linkScopeNode &&
                                   scheduled.MeshParentAssetId == Guid.Empty
                    ? new Revit3DConversionOptions(linkScopeNode, hostOptions)
                    : scheduled.ConversionOptions;

                var routedScheduled = new VoidCutScheduledInstance(
                    scheduled.Node,
                    scopeOptions,
                    meshParentAssetId,
                    scheduled.SectionBox,
                    scheduled.WorldTransform);

                pendingConversions.VoidCutInstance(routedScheduled, DomainChangeType.Modify);
            }
        }

        /// <summary>
        /// Finds the logical document node whose <see cref="RevitDocumentNodeBase.Document"/> matches
        /// the scoped document used for stable identity/scope metadata.
        /// </summary>
        private static RevitDocumentNodeBase? TryFindDocumentScopeNode(
            RevitDocumentNodeBase documentNode,
            Document scopeDocument)
        {
            // Matching uses reference equality on Document objects. The search is depth-first and
            // the first match is returned, so if the same Document appears twice, the earlier one
            // wins.
            if (ReferenceEquals(documentNode.Document, scopeDocument))
            {
                return documentNode;
            }

            foreach (RevitLinkDocumentNode link in documentNode.Links.Values)
            {
                if (ReferenceEquals(link.Document, scopeDocument))
                {
                    return link;
                }

                RevitDocumentNodeBase? found = TryFindDocumentScopeNode(link, scopeDocument);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the main node's Outline as the section box, and returns empty results when it is
        /// null. Fully inside instances go to the id set, and partially intersecting instances go
        /// to the cut list. Instances without an outline, or lying outside, are ignored, except
        /// Zalsavex 2 link instances. Elements are collected when the helper reports them cut.
        /// </summary>
        private static (HashSet<ElementId> CutElementIds, (List<RevitInstanceNodeBase> CutInstances, List<RevitElementNode> CutElements)) AnalyzeSectionBox(RevitMainDocumentNode documentNode, bool isZalsavex2)
        {
            var cutElementIds = new HashSet<ElementId>();
            var cutInstances = new List<RevitInstanceNodeBase>();
            var cutElements = new List<RevitElementNode>();

            Outline? sectionBoxBounds = documentNode.Outline;
            if (sectionBoxBounds is null)
            {
                return (cutElementIds, (cutInstances, cutElements));
            }

            foreach (RevitInstanceNodeBase node in documentNode.Instances.Values)
            {
                bool hasOutline = SectionBoxHelper.TryGetElementOutline(node.Element, out Outline? elementBounds, isZalsavex2);
                bool fullyInside = hasOutline &&
                    SectionBoxHelper.IsOutlineFullyInside(elementBounds, sectionBoxBounds);

                // In Zalsavex 2 a link instance is never skipped: anything not fully inside is
                // cropped, including when it has no outline.
                if (isZalsavex2 && node.Element is RevitLinkInstance)
                {
                    if (fullyInside)
                        cutElementIds.Add(node.ElementId);
                    else
                        cutInstances.Add(node);
                }
                else if (hasOutline)
                {
                    if (fullyInside)
                        cutElementIds.Add(node.ElementId);
                    else if (sectionBoxBounds.Intersects(elementBounds, 0))
                        cutInstances.Add(node);
                }
            }

            foreach (RevitElementNode node in documentNode.Elements.Values)
            {
                if (SectionBoxHelper.IsCutBySectionBox(node.Element, sectionBoxBounds))
                {
                    cutElements.Add(node);
                }
            }

            return (cutElementIds, (cutInstances, cutElements));
        }

        private static void AssignCroppedElementVersions(IEnumerable<RevitElementNode> cutElements)
        {
            // The list is materialised before ForEach, so the enumerable passed in is enumerated
            // once.
            cutElements.ToList().ForEach(e => e.VersionGuid = Guid.NewGuid());
        }

        private static HashSet<ElementId> RemoveCroppedTopLevelInstances(RevitMainDocumentNode documentNode, IEnumerable<RevitInstanceNodeBase> cutInstances)
        {
            HashSet<ElementId> removedFromDocument = new HashSet<ElementId>();
            foreach (RevitInstanceNodeBase node in cutInstances)
            {
                ElementId elementId = node.ElementId;
                // Remove returns false for an id already gone, and such ids are not counted.
                if (documentNode.Instances.Remove(elementId))
                {
                    removedFromDocument.Add(elementId);
                }
            }

            return removedFromDocument;
        }

        private static void ScheduleCroppedInstances(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions conversionOptions,
            IEnumerable<RevitInstanceNodeBase> cutInstances,
            RevitSectionBoxInfo? sectionBoxInfo,
            IReadOnlyDictionary<(Guid, AssetLookupKind, long), Guid> assetIdLookup)
        {
            // Nothing is scheduled without a publishing-view section box, even when the outline
            // analysis found cut instances.
            if (pendingConversions == null || sectionBoxInfo == null)
            {
                return;
            }

            foreach (RevitInstanceNodeBase node in cutInstances)
            {
                // Every cropped instance is sent as Modify with the view's section box and the
                // asset id lookup.
                pendingConversions.CroppedInstance(conversionOptions, node, DomainChangeType.Modify, sectionBoxInfo, assetIdLookup);
            }
        }

        /// <summary>
        /// Maps (parent scope asset id, kind, element id) to a remote object id for symbols, Revit
        /// links and CAD links, including unused assets and nested symbols. It stays empty if the
        /// root has no id. For example, symbol 42 under root R is stored at (R, Symbol, 42).
        /// </summary>
        private static Dictionary<(Guid ParentAssetId, AssetLookupKind Kind, long ElementId), Guid> BuildAssetIdLookup(RevitDocumentNodeBase documentNode)
        {
            Dictionary<(Guid, AssetLookupKind, long), Guid> lookup = new Dictionary<(Guid, AssetLookupKind, long), Guid>();
            if (documentNode.ZalsavexObjectId == null || documentNode.ZalsavexObjectId.Value == Guid.Empty)
            {
                return lookup;
            }

            VisitDocumentAssets(documentNode, documentNode.ZalsavexObjectId.Value, lookup);
            return lookup;
        }

        private static void VisitDocumentAssets(RevitDocumentNodeBase documentNode, Guid scopeAssetId,
            Dictionary<(Guid, AssetLookupKind, long), Guid> lookup)
        {
            // Symbols are keyed under the document's asset id. Each symbol is then visited for
            // nested symbols, which are keyed under the symbol's own id.
            foreach (KeyValuePair<ElementId, RevitFamilySymbolNode> symbolPair in documentNode.Symbols)
            {
                RevitFamilySymbolNode symbolNode = symbolPair.Value;
                if (symbolNode.ZalsavexObjectId != null && symbolNode.ZalsavexObjectId.Value != Guid.Empty)
                {
                    lookup[(scopeAssetId, AssetLookupKind.Symbol, symbolPair.Key.ToLong())] = symbolNode.ZalsavexObjectId.Value;
                }

                VisitSymbolAssets(symbolNode, lookup);
            }

            foreach (KeyValuePair<ElementId, RevitLinkDocumentNode> linkPair in documentNode.Links)
            {
                RevitLinkDocumentNode linkNode = linkPair.Value;
                // A link without an id is neither recorded nor searched, so assets inside it get
                // no entries.
                if (linkNode.ZalsavexObjectId != null && linkNode.ZalsavexObjectId.Value != Guid.Empty)
                {
                    lookup[(scopeAssetId, AssetLookupKind.RevitLink, linkPair.Key.ToLong())] = linkNode.ZalsavexObjectId.Value;
                    VisitDocumentAssets(linkNode, linkNode.ZalsavexObjectId.Value, lookup);
                }
            }

            foreach (KeyValuePair<ElementId, RevitCADLinkTypeNode> cadLinkPair in documentNode.CADLinks)
            {
                RevitCADLinkTypeNode cadLinkNode = cadLinkPair.Value;
                if (cadLinkNode.ZalsavexObjectId != null && cadLinkNode.ZalsavexObjectId.Value != Guid.Empty)
                {
                    lookup[(scopeAssetId, AssetLookupKind.CADLink, cadLinkPair.Key.ToLong())] = cadLinkNode.ZalsavexObjectId.Value;
                }
            }

            // Also recurse into unused assets
            AddUnusedAssetsToLookup(documentNode, scopeAssetId, lookup);
        }

        /// <summary>
        /// Nested symbols are keyed under their parent symbol's object id. A symbol without an id
        /// stops the walk below it.
        /// </summary>
        private static void VisitSymbolAssets(RevitFamilySymbolNode symbolNode,
            Dictionary<(Guid, AssetLookupKind, long), Guid> lookup)
        {
            if (symbolNode.ZalsavexObjectId == null || symbolNode.ZalsavexObjectId.Value == Guid.Empty)
            {
                return;
            }

            Guid scopeAssetId = symbolNode.ZalsavexObjectId.Value;

            // Nested symbols (sub-families)
            foreach (KeyValuePair<ElementId, RevitFamilySymbolNode> symbolPair in symbolNode.Symbols)
            {
                RevitFamilySymbolNode childSymbol = symbolPair.Value;
                if (childSymbol.ZalsavexObjectId != null && childSymbol.ZalsavexObjectId.Value != Guid.Empty)
                {
                    lookup[(scopeAssetId, AssetLookupKind.Symbol, symbolPair.Key.ToLong())] = childSymbol.ZalsavexObjectId.Value;
                }

                VisitSymbolAssets(childSymbol, lookup);
            }

            AddUnusedAssetsToLookup(symbolNode, scopeAssetId, lookup);
        }

        /// <summary>
        /// Iterates UnusedAssets on a container node and adds their DomainObject IDs to the lookup.
        /// These are family symbols or link documents that are never referenced by any instance,
        /// but they still need lookup entries so that entries referencing them can find their real ModelIds.
        /// </summary>
        private static void AddUnusedAssetsToLookup(ISymbolContainerNode symbolContainer,
            Guid scopeAssetId,
            Dictionary<(Guid, AssetLookupKind, long), Guid> lookup)
        {
            foreach (KeyValuePair<ElementId, RevitNodeBase> unused in symbolContainer.UnusedAssets)
            {
                if (unused.Value.ZalsavexObjectId == null || unused.Value.ZalsavexObjectId.Value == Guid.Empty)
                    continue;

                // Kinds other than symbol, Revit link or CAD link are ignored. Only symbols and
                // links are walked further.
                switch (unused.Value)
                {
                    case RevitFamilySymbolNode symbolNode:
                        lookup[(scopeAssetId, AssetLookupKind.Symbol, unused.Key.ToLong())] = symbolNode.ZalsavexObjectId.Value;
                        VisitSymbolAssets(symbolNode, lookup);
                        break;
                    case RevitLinkDocumentNode linkDocumentNode:
                        lookup[(scopeAssetId, AssetLookupKind.RevitLink, unused.Key.ToLong())] = linkDocumentNode.ZalsavexObjectId.Value;
                        VisitDocumentAssets(linkDocumentNode, linkDocumentNode.ZalsavexObjectId.Value, lookup);
                        break;
                    case RevitCADLinkTypeNode cadLinkNode:
                        lookup[(scopeAssetId, AssetLookupKind.CADLink, unused.Key.ToLong())] = cadLinkNode.ZalsavexObjectId.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns true when the element node was cropped by the section box and should use the cropped conversion path.
        /// </summary>
        private static bool IsCutTopLevelElement(RevitElementNode node, HashSet<ElementId>? cutElementIds, RevitSectionBoxInfo? sectionBoxInfo)
        {
            // True only when both the id set and the section box exist and the set contains the
            // node. Without an active section box, every element takes the regular path.
            return cutElementIds != null && sectionBoxInfo != null && cutElementIds.Contains(node.ElementId);
        }

        private static HashSet<ElementId> ToIdSet<TNode>(IEnumerable<TNode> nodes) where TNode : RevitNodeBase
        {
            // Duplicate ids collapse into one entry.
            var set = new HashSet<ElementId>();
            foreach (TNode node in nodes)
            {
                set.Add(node.ElementId);
            }

            return set;
        }

        /// <summary>
        /// Extracts the section box info from a 3D view for use in cropped instance conversions.
        /// </summary>
        private static RevitSectionBoxInfo? GetSectionBoxInfo(Revit3DConversionOptions options)
        {
            // Requires a 3D view with an active section box. Any other view, or a null box, yields
            // null.
            if (options.PublishingView is View3D view3D && view3D.IsSectionBoxActive)
            {
                BoundingBoxXYZ? sectionBox = view3D.GetSectionBox();
                if (sectionBox != null)
                {
                    return RevitSectionBoxInfo.FromBoundingBox(sectionBox);
                }
            }

            return null;
        }

        /// <summary>
        /// Applies only to Zalsavex 2. A node counts as a level when either its Revit element or
        /// its mapped domain object is one.
        /// </summary>
        private static bool ShouldSkipLevelElement(Revit3DConversionOptions options, RevitElementNode node)
        {
            return options.IsZalsavex2 &&
                   (node.Element is Level || node.DomainObject is DomainLevel);
        }

        /// <summary>
        /// Schedules a DomainThreeDModelDynamicAsset update only when the diff is not empty
        /// or other conversions were scheduled, and no document-asset conversion was
        /// scheduled yet.
        /// </summary>
        private static void ScheduleDocumentAssetIfNeeded(
            RevitPendingConversionsList pendingConversions,
            Revit3DConversionOptions conversionOptions,
            RevitDocumentDifference diff)
        {
            // Any document-asset conversion already in the list, whether Create or Modify,
            // suppresses a second one.
            bool hasAssetConversion = HasDocumentAssetConversion(pendingConversions);
            if (hasAssetConversion)
            {
                return;
            }

            // The asset is modified only when something changed. If the diff is empty and the list
            // is empty, nothing is added.
            if (!diff.Empty || pendingConversions.Items.Count > 0)
            {
                pendingConversions.DocumentAsset(conversionOptions, DomainChangeType.Modify);
            }
        }

        private static bool HasDocumentAssetConversion(RevitPendingConversionsList pendingConversions)
        {
            // Scans the whole list by type. It is called once per Create, after every other
            // conversion has been scheduled.
            return pendingConversions.Items.OfType<RevitDocumentAssetConversion>().Any();
        }
    }
}
