/*
 * Builds a flat snapshot of a model's scene through the transport and keeps it in FlatSceneState,
 * the state that every method here shares. Fetching fills it, extension appends project assets
 * that belong to the main document, and target-asset lookup, validation and change detection read
 * from it. A fetch must therefore come first, or GetTargetAsset finds nothing and validation and
 * change detection return early. Derived types pick which asset types extension requests, and
 * extension records in DocumentAssetsWithoutInstanceMap which appended assets matched which
 * document.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Snapshot
{
    public abstract class SnapshotRebuilder<T> where T : StreamingState
    {
        /// <summary>
        /// Starts empty so lookups made before any fetch find nothing instead of throwing.
        /// </summary>
        public IEnumerable<DomainObject> FlatSceneState { get; protected set; } = Enumerable.Empty<DomainObject>();

        /// <summary>
        /// Starts as two empty lists. Each detection run resets it first, so a skipped or failed
        /// run leaves no results from an earlier run.
        /// </summary>
        public ZalsavexSideChanges ZalsavexSideChanges { get; protected set; } = new(Array.Empty<DomainObject>(), Array.Empty<DomainObject>());

        protected ITransport transport;
        protected ILogger logger;

        /// <summary>
        /// Keyed by a document instance asset ID (or the main document's source GUID), holding the
        /// IDs of assets that extension appended under that key. It is cleared at the start of
        /// every extension.
        /// </summary>
        protected Dictionary<Guid, HashSet<Guid>> DocumentAssetsWithoutInstanceMap { get; set; } = new();

        protected SnapshotRebuilder(ITransport transport, ILogger logger)
        {
            this.transport = transport.ThrowIfNull(nameof(transport));
            this.logger = logger.ThrowIfNull(nameof(logger));
        }

        protected Task FetchFlatSceneState(DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            return FetchFlatSceneState(project, assetId, Array.Empty<Guid>(), cancellationToken);
        }

        protected async Task FetchFlatSceneState(DomainProject project, Guid assetId, IReadOnlyCollection<Guid> linkedModelIds, CancellationToken cancellationToken)
        {
            project.ThrowIfNull(nameof(project));
            try
            {
                IEnumerable<DomainObject> flatSceneState;
                using (var t = new TimeMeasurement($"Transport.GetFlatSceneState model asset, project {project.ProjectId}, asset {assetId}", logger))
                {
                    // External properties are requested because GetTargetAsset callers read
                    // ExternalProperties.CommonTopLevelAsset from the result. Plain properties are
                    // skipped.
                    flatSceneState = await transport.GetFlatSceneState(project, assetId, linkedModelIds, includeProperties: false, includeExternalProperties: true, cancellationToken: cancellationToken);
                }

                // A null or empty result is stored as an empty sequence with a warning rather than
                // an error. Later target lookups then simply find nothing.
                if (flatSceneState == null || !flatSceneState.Any())
                {
                    logger.LogWarning("Empty flat scene state received for asset {Asset}.", assetId);
                    FlatSceneState = Enumerable.Empty<DomainObject>();
                    return;
                }

                FlatSceneState = flatSceneState;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to fetch flat scene state for asset {Asset}.", assetId);
                throw;
            }
        }

        /// <summary>
        /// Compares the target asset's changeset version (the tip) with its common top-level
        /// asset's version (the watermark), fetches the changes between them, and splits them into
        /// plugin objects still in the flat scene and plugin-owned changes that are not.
        /// </summary>
        protected async Task DetectZalsavexSidePluginChangesAsync(
            DomainProject project,
            Guid modelAssetId,
            CancellationToken cancellationToken)
        {
            ZalsavexSideChanges = new ZalsavexSideChanges(Array.Empty<DomainObject>(), Array.Empty<DomainObject>());

            var targetAsset = GetTargetAsset(modelAssetId);
            var cta = targetAsset?.ExternalProperties?.CommonTopLevelAsset;
            // No target asset or no common top-level asset leaves the empty result set above.
            if (targetAsset == null || cta == null)
                return;

            var tipVersion = targetAsset.ChangesetVersion;
            var watermarkVersion = cta.ChangesetVersion;

            // For example, tip 12 and watermark 9 fetch changes for the range 9 to 12. A tip of 9
            // or lower does no fetch at all.
            if (tipVersion <= watermarkVersion)
                return;

            try
            {
                using var timer = new TimeMeasurement(
                    $"Detect Zalsavex-side plugin changes, project {project.ProjectId}, model {modelAssetId}", logger);

                logger.LogInformation(
                    "Zalsavex tip {TipVersion} is after plugin watermark {WatermarkVersion} for model {ModelId}. Loading Zalsavex-side plugin changes.",
                    tipVersion,
                    watermarkVersion,
                    modelAssetId);

                var zalsavexChanges = await transport
                    .GetModelChanges(project, modelAssetId, watermarkVersion, tipVersion, cancellationToken)
                    .ConfigureAwait(false);

                // Index the flat scene by object ID.
                var flatSceneById = FlatSceneState
                    .Where(o => o.ObjectId != Guid.Empty)
                    .GroupBy(o => o.ObjectId)
                    .ToDictionary(g => g.Key, g => g.First());

                var pluginChanges = new List<DomainObject>();
                var missingPluginChanges = new List<DomainObject>();
                // A change that does not resolve is kept as missing only when the change itself is
                // plugin-owned. Changes that are not plugin-owned are dropped.
                foreach (var change in zalsavexChanges)
                {
                    // The stored object comes from the flat scene, not from the change feed.
                    if (TryResolvePluginObject(change, flatSceneById, logger, out var pluginObject) && pluginObject != null)
                    {
                        pluginChanges.Add(pluginObject);
                        continue;
                    }

                    // Can happen if the object was deleted between then and now.
                    if (ZalsavexEntityChangeParser.IsPluginOwned(change))
                        missingPluginChanges.Add(change);
                }

                ZalsavexSideChanges = new ZalsavexSideChanges(pluginChanges, missingPluginChanges);

                if (pluginChanges.Count > 0 || missingPluginChanges.Count > 0)
                {
                    logger.LogInformation(
                        "Found {ChangeCount} Zalsavex-side plugin change(s) still in the flat scene for model {ModelId}, and {MissingCount} deleted plugin object(s).",
                        pluginChanges.Count, modelAssetId, missingPluginChanges.Count);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Failures other than cancellation are only logged, which leaves
                // ZalsavexSideChanges as the empty lists set at the start. Cancellation
                // propagates.
                logger.LogError(ex, "Failed to detect Zalsavex-side plugin changes for model {ModelId}.", modelAssetId);
            }
        }

        /// <summary>
        /// Adds the project assets that belong to the main document but are missing from the
        /// flat scene state.
        /// </summary>
        protected async Task ExtendFlatSceneStateWithAssetsAsync(
            DomainProject project,
            Guid mainDocAssetId,
            CancellationToken cancellationToken)
        {
            project.ThrowIfNull(nameof(project));
            try
            {
                List<DomainObject> allProjectAssets;
                using (new TimeMeasurement($"Transport.GetAssets, project {project.ProjectId}, types {string.Join("+", AssetTypesForExtension)}", logger))
                {
                    allProjectAssets = (await transport.GetAssets(project, AssetTypesForExtension, cancellationToken, ZalsavexObjectConstants.ZalsavexAssetExcludedFields)).ToList();
                }

                // When the derived type does not request model assets, the main document would be
                // absent from the list. It is fetched on its own because
                // ExtendFlatSceneStateWithAssets needs it to find the source GUID.
                if (!AssetTypesForExtension.Contains(DomainAssetType.ThreeDModelDynamicAsset))
                {
                    using (new TimeMeasurement($"Transport.GetAsset main document, project {project.ProjectId}, asset {mainDocAssetId}", logger))
                    {
                        var mainDocumentAsset = await transport.GetAsset(project, mainDocAssetId, cancellationToken);
                        if (mainDocumentAsset != null)
                            allProjectAssets.Add(mainDocumentAsset);
                    }
                }

                FlatSceneState = ExtendFlatSceneStateWithAssets(FlatSceneState, allProjectAssets, mainDocAssetId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to extend flat scene state with assets.");
                throw;
            }
        }

        protected static readonly DomainAssetType[] ThreeDModelAssetTypes = [DomainAssetType.ThreeDModelDynamicAsset];
        protected static readonly DomainAssetType[] StaticAssetTypes = new DomainAssetType[1];

        /// <summary>
        /// Decides which asset types extension fetches, and so whether the main document must be
        /// fetched separately.
        /// </summary>
        protected abstract DomainAssetType[] AssetTypesForExtension { get; }

        protected virtual IEnumerable<DomainObject> ExtendFlatSceneStateWithAssets(
            IEnumerable<DomainObject> flatSceneState,
            IEnumerable<DomainObject> allProjectAssets,
            Guid mainDocAssetId)
        {
            DocumentAssetsWithoutInstanceMap.Clear();

            // Materialized once so the appended assets can be added and the list returned even on
            // the early exit.
            var flatSceneStateList = flatSceneState.ToList();

            // Collect the types of the project assets
            var assetTypes = new HashSet<Type>(allProjectAssets.Select(a => a.GetType()));

            // Create a HashSet of existing asset IDs for faster lookup
            var existingAssetIds = new HashSet<Guid>(flatSceneStateList
                                        .Where(a => assetTypes.Contains(a.GetType()))
                                        .Select(a => a.ObjectId));

            // Find the main document asset
            var mainDocument = allProjectAssets
                .OfType<DomainThreeDModelDynamicAsset>()
                .FirstOrDefault(x => x.ObjectId == mainDocAssetId);
            // With no main document, or a SourceId that does not parse as a GUID, the scene comes
            // back unchanged as a list and the map stays empty.
            if (!Guid.TryParse(mainDocument?.SourceProperties?.SourceId, out Guid mainDocGuid))
            {
                return flatSceneStateList;
            }

            // Get all document instance assets that start with the SourceId
            var documentInstanceAssets = new HashSet<Guid>(allProjectAssets.OfType<DomainThreeDModelDynamicAsset>()
                        .Where(a => a.IsLinkedDocumentAsset() && (a.SourceProperties?.SourceId?.StartsWith(mainDocGuid.ToString()) ?? false))
                        .Select(a => a.ObjectId)
                        .ToList())
            { mainDocGuid };

            // Find assets that aren't in the existing assets
            var missingAssets = allProjectAssets.Where(a => !existingAssetIds.Contains(a.ObjectId)).ToList();

            var documentAssetsWithoutInstance = new List<DomainObject>();
            // An asset counts as missing only if no flat-scene object of one of the fetched
            // assets' runtime types has its ID. An object of another type with the same ID does
            // not hide it.
            foreach (var asset in missingAssets)
            {
                var sourceId = asset.SourceProperties?.SourceId;
                // Assets without a SourceId can never match a document prefix.
                if (sourceId == null)
                    continue;

                foreach (var documentInstanceAsset in documentInstanceAssets)
                {
                    // A case-sensitive prefix match against the GUID's default hyphenated form, so
                    // a SourceId beginning with the main document's GUID matches the main-document
                    // key.
                    if (sourceId.StartsWith(documentInstanceAsset.ToString()))
                    {
                        // Add to document instance asset map
                        if (!DocumentAssetsWithoutInstanceMap.TryGetValue(documentInstanceAsset, out var assetIds))
                        {
                            // The slot is created on first match so the Add below always has a
                            // set.
                            DocumentAssetsWithoutInstanceMap[documentInstanceAsset] = new HashSet<Guid>();
                        }
                        DocumentAssetsWithoutInstanceMap[documentInstanceAsset].Add(asset.ObjectId);

                        // Add to list
                        documentAssetsWithoutInstance.Add(asset);
                        // Each asset is appended at most once, under the first key that matches.
                        // Hash set order decides which key wins when several match.
                        break;
                    }
                }
            }
            // Appended assets come after all original scene objects.
            flatSceneStateList.AddRange(documentAssetsWithoutInstance);

            return flatSceneStateList;
        }

        protected bool ValidateTargetAsset(T streamingState, Guid assetId, FingerprintValidationOptions options, CancellationToken cancellationToken)
        {
            // Always checks the document ID, using the one from the streaming state.
            return ValidateTargetAsset(streamingState.DocumentId, assetId, true, options, cancellationToken);
        }

        protected bool ValidateTargetAsset(Guid? documentId, Guid assetId, bool validateDocumentId, FingerprintValidationOptions options, CancellationToken cancellationToken)
        {
            var targetAsset = GetTargetAsset(assetId);

            // Returns false when the asset is not in the flat scene. Exceptions from the validator
            // other than fingerprint mismatches propagate to the caller.
            return targetAsset != null && AssetValidator.Validate(targetAsset, documentId, validateDocumentId, options, logger, cancellationToken);
        }

        protected DomainThreeDModelDynamicAsset? GetTargetAsset(Guid assetId)
        {
            // A linear scan that takes the first model asset with the ID.
            return FlatSceneState.OfType<DomainThreeDModelDynamicAsset>().FirstOrDefault(ao => ao.ObjectId == assetId);
        }

        /// <summary>
        /// Resolves the flat-scene representation of a Zalsavex-side plugin change.
        /// </summary>
        internal static bool TryResolvePluginObject(
            DomainObject change,
            IReadOnlyDictionary<Guid, DomainObject> flatSceneById,
            ILogger logger,
            out DomainObject? pluginObject)
        {
            pluginObject = null;

            // Resolution succeeds only when the flat scene holds the object and that flat-scene
            // object is plugin-owned. The change's own ownership is not checked on this path.
            if (flatSceneById.TryGetValue(change.ObjectId, out var inFlat)
                && ZalsavexEntityChangeParser.IsPluginOwned(inFlat))
            {
                pluginObject = inFlat;
                return true;
            }

            // A plugin-owned change with no plugin-owned counterpart in the flat scene is logged
            // as an error. The false return lets the caller list it as missing.
            if (ZalsavexEntityChangeParser.IsPluginOwned(change))
            {
                logger.LogError("The flat scene has no plugin object for Zalsavex change {ObjectId}.", change.ObjectId);
            }
            return false;
        }
    }
}
