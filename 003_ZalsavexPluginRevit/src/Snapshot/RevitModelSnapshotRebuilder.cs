/*
 * Rebuilds a Revit document's geometry snapshot from remote data through the shared
 * SnapshotRebuilder base, limited to 3D model asset types. Reconstruct first fetches the flat
 * scene state for the geometry asset and any linked models. It then either extends that state with
 * asset inputs or, for isZalsavex2 callers, detects side-plugin changes. It returns false without
 * doing any work when there is nothing to load and true on completion; any failure is logged and
 * rethrown.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Revit.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit.Snapshot
{
    internal class RevitModelSnapshotRebuilder : SnapshotRebuilder<DocumentState>
    {
        /// <summary>
        /// Provides ThreeDModelAssetTypes as the asset types this rebuilder works with.
        /// </summary>
        protected override DomainAssetType[] AssetTypesForExtension => ThreeDModelAssetTypes;

        public RevitModelSnapshotRebuilder(ITransport transport, ILogger logger)
            : base(transport, logger)
        { }

        public async Task<bool> Reconstruct(
            DomainProject project,
            Guid geometryAssetId,
            bool isZalsavex2,
            CancellationToken cancellationToken,
            IReadOnlyCollection<Guid>? linkedModelIds = null)
        {
            ValidationExtensions.ThrowIfNull(project, nameof(project));

            // Linked models are only considered for isZalsavex2 callers; for any other caller the
            // supplied list is discarded, so a null list never reaches the count check below.
            linkedModelIds = isZalsavex2
                ? linkedModelIds ?? Array.Empty<Guid>()
                : Array.Empty<Guid>();

            // Exit if no geometry or linked docs to load
            if (geometryAssetId.Equals(Guid.Empty) && linkedModelIds.Count == 0)
            {
                // For example, a caller that is not isZalsavex2 and passes an empty geometry asset
                // id always ends here, because its linked list was forced to empty.
                return false;
            }

            try
            {
                logger.LogInformation($"Preparing for geometry snapshot reconstruction...");

                // 1) Initialize FlatSceneState
                await FetchFlatSceneState(project, geometryAssetId, linkedModelIds, cancellationToken);

                // 2) Extend FlatSceneState with asset inputs.
                if (!isZalsavex2)
                {
                    await ExtendFlatSceneStateWithAssetsAsync(project, geometryAssetId, cancellationToken);
                }
                else
                {
                    await DetectZalsavexSidePluginChangesAsync(project, geometryAssetId, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to reconstruct the geometry snapshot.");
                // After logging, the exception still reaches the caller with its original stack.
                throw;
            }

            return true;
        }
    }
}
