/*
 * Base for rebuilding a plugin-side snapshot from the flat scene state that a transport returns.
 * Subclasses first call FetchFlatSceneState to load the scene into FlatSceneState, and the other
 * steps read that property, so they depend on this order. DetectZalsavexSidePluginChangesAsync
 * compares the target model asset's changeset version with the plugin's watermark and fills
 * ZalsavexSideChanges with changed and deleted plugin objects. ExtendFlatSceneStateWithAssetsAsync
 * appends project assets belonging to the main document or its linked documents that the scene
 * lacks, recording them per document in DocumentAssetsWithoutInstanceMap. ValidateTargetAsset and
 * GetTargetAsset look up the target model asset in that same state.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Snapshot.V2;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Transport.V2;

namespace Zalsavex.Plugin.Core.Snapshot
{
    public abstract class SnapshotRebuilder<T>(ITransport transport, ILogger logger)
        where T : StreamingState
    {
        protected ITransport transport = transport.ThrowIfNull(nameof(transport));
        protected ILogger logger = logger.ThrowIfNull(nameof(logger));

        protected static readonly DomainAssetType[] ThreeDModelAssetTypes =
        [
            DomainAssetType.ThreeDModelDynamicAsset
        ];

        protected static readonly DomainAssetType[] StaticAssetTypes =
        [
            default
        ];

        /// <summary>
        /// Replaced rather than mutated by each fetch or extension step. It starts empty, so
        /// lookups made before the first fetch find nothing.
        /// </summary>
        public IEnumerable<DomainObject> FlatSceneState { get; protected set; } = [];
        /// <summary>
        /// Reset to two empty lists at the start of each detection run, so a run that returns early
        /// reports no changes.
        /// </summary>
        public ZalsavexSideChanges ZalsavexSideChanges { get; protected set; } = new([], []);
        /// <summary>
        /// Keyed by document guid, with each set holding the ids of assets appended to the scene
        /// for that document; rebuilt on every call to ExtendFlatSceneStateWithAssets.
        /// </summary>
        protected Dictionary<Guid, HashSet<Guid>> DocumentAssetsWithoutInstanceMap { get; set; } = [];

        /// <summary>
        /// Asset types requested from the transport when extending the scene. Whether they include
        /// ThreeDModelDynamicAsset decides if the main document must be fetched separately.
        /// </summary>
        protected abstract DomainAssetType[] AssetTypesForExtension { get; }

        protected Task FetchFlatSceneState(DomainProject project, Guid assetId, CancellationToken cancellationToken)
            => FetchFlatSceneState(project, assetId, Array.Empty<Guid>(), cancellationToken);

        protected async Task FetchFlatSceneState(
            DomainProject project,
            Guid assetId,
            IReadOnlyCollection<Guid> linkedModelIds,
            CancellationToken cancellationToken)
        {
            project.ThrowIfNull(nameof(project));

            try
            {
                IEnumerable<DomainObject> flatSceneState;
                using (new TimeMeasurement($"Transport.GetFlatSceneState model asset, project {project.ProjectId}, asset {assetId}", logger))
                {
                    flatSceneState = await transport.GetFlatSceneState(
                        project,
                        assetId,
                        linkedModelIds,
                        includeCameraAndNodeRemarks: false,
                        includeUserTemplate: true,
                        cancellationToken);
                }

                // A null or empty result is stored as an empty scene and only logged as a warning,
                // so later steps simply find no target asset.
                if (flatSceneState is null || !flatSceneState.Any())
                {
                    logger.LogWarning("Empty flat scene state received for asset {Asset}.", assetId);
                    FlatSceneState = [];
                    return;
                }

                FlatSceneState = flatSceneState;
            }
            catch (Exception exception)
            {
                // Failures are logged with the asset id and rethrown. FlatSceneState keeps its
                // previous value, since it is assigned only after the call returns.
                logger.LogError(exception, "Failed to fetch flat scene state for asset {Asset}.", assetId);
                throw;
            }
        }

        /// <summary>
        /// Detects plugin objects changed Zalsavex-side after the plugin's last download.
        /// Changed plugin objects still present in the flat scene, and plugin-owned changes
        /// that can no longer be resolved (deleted plugin objects), are reported in
        /// <see cref="ZalsavexSideChanges"/>.
        /// </summary>
        protected async Task DetectZalsavexSidePluginChangesAsync(
            DomainProject project,
            Guid modelAssetId,
            CancellationToken cancellationToken)
        {
            ZalsavexSideChanges = new([], []);

            // The target asset comes from FlatSceneState, so FetchFlatSceneState must have run
            // first. Without the asset or its plugin watermark there is no baseline to compare
            // against.
            var asset = GetTargetAsset(modelAssetId);
            var pluginWatermark = asset?.ExternalProperties?.CommonTopLevelAsset;
            if (asset is null || pluginWatermark is null)
            {
                return;
            }

            var zalsavexTip = asset.ChangesetVersion;
            var pluginVersion = pluginWatermark.ChangesetVersion;
            // Only a Zalsavex tip newer than the watermark has changes to load. For example, tip
            // 12 with watermark 10 proceeds, while tip 10 with watermark 10 returns with no
            // changes.
            if (zalsavexTip <= pluginVersion)
            {
                return;
            }

            // Cancellation is excluded from the catch below and propagates to the caller; every
            // other failure is logged and leaves ZalsavexSideChanges empty.
            try
            {
                using var measurement = new TimeMeasurement(
                    $"Detect Zalsavex-side plugin changes, project {project.ProjectId}, model {modelAssetId}",
                    logger);

                logger.LogInformation(
                    "Zalsavex tip {TipVersion} is after plugin watermark {WatermarkVersion} for model {ModelId}. Loading Zalsavex-side plugin changes.",
                    zalsavexTip,
                    pluginVersion,
                    modelAssetId);

                // Requests the model's changes between the plugin's version and the Zalsavex tip,
                // e.g. from 10 to 12.
                var yVersion = await transport
                    .GetModelChanges(project, modelAssetId, pluginVersion, tipVersion: zalsavexTip, cancellationToken)
                    .ConfigureAwait(false);

                // Objects with an empty id are skipped, and when several share an id the first in
                // scene order wins, so ToDictionary cannot throw on duplicates.
                var flatSceneById = FlatSceneState
                    .Where(o => o.ObjectId != Guid.Empty)
                    .GroupBy(o => o.ObjectId)
                    .ToDictionary(g => g.Key, g => g.First());

                var changedPluginObjects = new List<DomainObject>();
                var missingPluginObjects = new List<DomainObject>();

                foreach (var change in yVersion)
                {
                    // Each change ends in one of three places: resolved plugin objects go to the
                    // changed list, unresolved plugin-owned changes go to the missing list, and
                    // anything else is ignored.
                    if (!TryResolvePluginObject(change, flatSceneById, logger, out var pluginObject)
                        || pluginObject is null)
                    {
                        // A plugin-owned change that cannot be resolved is a deleted plugin object.
                        if (ZalsavexEntityChangeParser.IsPluginOwned(change))
                        {
                            missingPluginObjects.Add(change);
                        }
                        continue;
                    }

                    changedPluginObjects.Add(pluginObject);
                }

                // Assigned once after the loop, so a failure midway leaves the empty result set at
                // the start of the method.
                ZalsavexSideChanges = new(changedPluginObjects, missingPluginObjects);

                if (changedPluginObjects.Count > 0 || missingPluginObjects.Count > 0)
                {
                    logger.LogInformation(
                        "Found {ChangeCount} Zalsavex-side plugin change(s) still in the flat scene for model {ModelId}, and {MissingCount} deleted plugin object(s).",
                        changedPluginObjects.Count,
                        modelAssetId,
                        missingPluginObjects.Count);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Change detection is best-effort: a failure here is logged, not rethrown.
                logger.LogError(
                    exception,
                    "Failed to detect Zalsavex-side plugin changes for model {ModelId}.",
                    modelAssetId);
            }
        }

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
            
                // When the extension types exclude ThreeDModelDynamicAsset, the main document is
                // fetched on its own. ExtendFlatSceneStateWithAssets looks for it among the
                // project assets as a DomainThreeDModelDynamicAsset with mainDocAssetId.
                if (!AssetTypesForExtension.Contains(DomainAssetType.ThreeDModelDynamicAsset))
                {
                    using (new TimeMeasurement($"Transport.GetAsset main document, project {project.ProjectId}, asset {mainDocAssetId}", logger))
                    {
                        DomainObject? mainDoc = await transport.GetAsset(project, mainDocAssetId, cancellationToken);
                        // A missing main document is not added; if the lookup then fails, the
                        // extension step returns the scene unchanged.
                        if (mainDoc is not null)
                        {
                            allProjectAssets.Add(mainDoc);
                        }
                    }
                }

                // The merge is virtual, so subclasses can change how fetched assets are combined
                // with the scene.
                FlatSceneState = ExtendFlatSceneStateWithAssets(FlatSceneState, allProjectAssets, mainDocAssetId);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to extend flat scene state with assets.");
                throw;
            }
        }

        protected virtual IEnumerable<DomainObject> ExtendFlatSceneStateWithAssets(
            IEnumerable<DomainObject> flatSceneState,
            IEnumerable<DomainObject> allProjectAssets,
            Guid mainDocAssetId)
        {
            // Cleared first so the map reflects only this call, even when the method returns early
            // below.
            DocumentAssetsWithoutInstanceMap.Clear();

            // Works on a copied list; the input sequence itself is not modified.
            var result = flatSceneState.ToList();

            // Determine which asset types the project assets have
            var assetTypes = new HashSet<Type>(allProjectAssets.Select(a => a.GetType()));

            // Collect existing asset IDs of those types from the flat state
            var existingAssetIds = new HashSet<Guid>(
                result.Where(a => assetTypes.Contains(a.GetType())).Select(a => a.ObjectId));

            // Resolve the main document ID (primary linked file)
            if (!Guid.TryParse(
                    allProjectAssets.OfType<DomainThreeDModelDynamicAsset>()
                        .FirstOrDefault(x => x.ObjectId == mainDocAssetId)?
                        .SourceProperties?.SourceId,
                    out var mainDocGuid))
            {
                // The scene copy is returned with an empty map if no main document asset has this
                // id, if it has no SourceId, or if that SourceId does not parse as a guid.
                return result;
            }

            // All document guids to consider (main + linked documents under the main document)
            var docGuids = new HashSet<Guid>(
                allProjectAssets.OfType<DomainThreeDModelDynamicAsset>()
                    .Where(a => a.IsLinkedDocumentAsset() && (a.SourceProperties?.SourceId?.StartsWith(mainDocGuid.ToString())) == true)
                    .Select(a => a.ObjectId)
                    .ToList())
            {
                // The set combines the ObjectIds of linked document assets whose SourceId begins
                // with the main document guid and the main guid itself. Each entry is matched
                // below as a text prefix of asset SourceIds.
                mainDocGuid
            };

            // Find all assets in the project that aren't in the flat state yet,
            // and check whether they belong to a tracked document
            var missingAssets = allProjectAssets
                .Where(a => !existingAssetIds.Contains(a.ObjectId))
                .ToList();

            var newAssetsToFetch = new List<DomainObject>();
            // An asset counts as missing unless an object with the same ObjectId whose runtime
            // type appears among the project assets is already in the scene.
            foreach (var asset in missingAssets)
            {
                var sourceId = asset.SourceProperties?.SourceId;
                // Assets without a SourceId cannot be tied to a document and are skipped.
                if (sourceId is null)
                {
                    continue;
                }

                // Check each document guid as a prefix of the source ID
                foreach (var docGuid in docGuids)
                {
                    // Each guid is compared in its default hyphenated text form, so a SourceId
                    // must begin with exactly that text to be mapped under the guid.
                    if (sourceId.StartsWith(docGuid.ToString()))
                    {
                        // Record a mapping docGuid -> asset.ObjectId so further processing
                        // can find instances corresponding to asset.ObjectId for the given docGuid.
                        if (!DocumentAssetsWithoutInstanceMap.TryGetValue(docGuid, out var set))
                        {
                            DocumentAssetsWithoutInstanceMap[docGuid] = new HashSet<Guid>();
                        }
                        DocumentAssetsWithoutInstanceMap[docGuid].Add(asset.ObjectId);
                        newAssetsToFetch.Add(asset);
                        // Stopping at the first match adds and maps each asset once. If several
                        // guids match, HashSet enumeration order decides which key receives it.
                        break;
                    }
                }
            }

            // New assets are appended after the existing objects, so the original scene order
            // comes first.
            result.AddRange(newAssetsToFetch);
            return result;
        }

        protected bool ValidateTargetAsset(T streamingState, Guid assetId, FingerprintValidationOptions options, CancellationToken cancellationToken)
            => ValidateTargetAsset(streamingState.DocumentId, assetId, validateDocumentId: true, options, cancellationToken);

        protected bool ValidateTargetAsset(Guid? documentId, Guid assetId, bool validateDocumentId, FingerprintValidationOptions options, CancellationToken cancellationToken)
        {
            var targetAsset = GetTargetAsset(assetId);
            // An asset absent from the flat scene fails validation without calling the validator.
            return targetAsset is not null && AssetValidator.Validate(targetAsset, documentId, validateDocumentId, options, logger, cancellationToken);
        }

        protected DomainThreeDModelDynamicAsset? GetTargetAsset(Guid assetId)
            => FlatSceneState.OfType<DomainThreeDModelDynamicAsset>().FirstOrDefault(ao => ao.ObjectId == assetId);

        /// <summary>
        /// Resolves a Zalsavex change to the plugin-owned object it refers to by id, or reports
        /// that it cannot be resolved.
        /// </summary>
        /// <param name="change">The Zalsavex-side object the changeset references.</param>
        /// <param name="flatSceneById">The flat scene state, keyed by entity id.</param>
        internal static bool TryResolvePluginObject(
            DomainObject change,
            IReadOnlyDictionary<Guid, DomainObject> flatSceneById,
            ILogger logger,
            out DomainObject? pluginObject)
        {
            pluginObject = null;

            // Resolution succeeds only when the scene holds an object with the change's id and
            // that scene object is plugin-owned; the change's own ownership is not checked here.
            if (flatSceneById.TryGetValue(change.ObjectId, out var candidate) && ZalsavexEntityChangeParser.IsPluginOwned(candidate))
            {
                pluginObject = candidate;
                return true;
            }

            // An error is logged only for plugin-owned changes, including one whose id maps to a
            // scene object that is not plugin-owned. Other unresolved changes return false without
            // logging.
            if (ZalsavexEntityChangeParser.IsPluginOwned(change))
            {
                logger.LogError("The flat scene has no plugin object for Zalsavex change {ObjectId}.", change.ObjectId);
            }

            return false;
        }
    }
}
