/*
 * Base for rebuilding a streaming state's snapshot from remote data. Subclasses implement
 * Reconstruct and ClearSnapshot, and use two helpers in order: FetchFlatSceneState loads the scene
 * objects into FlatSceneState, and ValidateTargetAsset then searches that stored list, so
 * validation sees only what the last fetch returned. Both helpers log a failure and rethrow it.
 * ValidateTargetAsset also writes the asset's timestamp into the shared
 * FingerprintValidationOptions instance.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Core.Utilities.SceneObjects;

namespace Zalsavex.Plugin.Core.Snapshot
{
    /// <summary>
    /// Regenerates snapshot state from remote data.
    /// </summary>
    public abstract class SnapshotRebuilder<T>
        where T : StreamingState
    {
        protected ITransport transport;
        protected ILogger logger;

        /// <summary>
        /// Options for fingerprint validation.
        /// </summary>
        public FingerprintValidationOptions FingerprintValidationOptions { get;  }
        
        /// <summary>
        /// Starts empty, so validating before any fetch finds no asset and returns false.
        /// </summary>
        public IEnumerable<IAlmetiaObject> FlatSceneState { get; protected set; } =
            Enumerable.Empty<IAlmetiaObject>();

        protected SnapshotRebuilder(ITransport transport, FingerprintValidationOptions fingerprintValidationOptions, ILogger logger)
        {
            transport.ThrowIfNull(nameof(transport));
            logger.ThrowIfNull(nameof(logger));
            
            this.transport = transport;
            this.logger = logger;
            FingerprintValidationOptions = fingerprintValidationOptions;
        }

        /// <summary>
        /// Regenerates streaming state snapshot.
        /// </summary>
        /// <param name="streamingState">Streaming state instance to reconstruct snapshot for.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>True if snapshot is successfully reconstructed.</returns>
        public abstract Task<bool> Reconstruct(T streamingState, CancellationToken cancellationToken);

        /// <summary>
        /// Removes snapshot file from disk.
        /// </summary>
        /// <param name="streamingState">Streaming state instance to clear snapshot for.</param>
        public abstract void ClearSnapshot(T streamingState);

        protected async Task FetchFlatSceneState(T streamingState, Guid assetId,
            CancellationToken cancellationToken)
        {
            try
            {
                // External data is requested because validation later reads each object's
                // ExternalProperties; values are left out.
                FlatSceneState = await transport.GetFlatSceneState(
                    streamingState.ProjectId, assetId, fetchValues: false, fetchExternal: true,
                    cancellationToken);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to fetch flat scene state.");
                throw;
            }
        }

        protected bool ValidateTargetAsset(T streamingState, Guid assetId,
            CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation is checked once, before the search; the resulting exception is
                // caught below, logged as an error and rethrown.
                cancellationToken.ThrowIfCancellationRequested();

                IKnownAlmetiaObject matchingObject = FlatSceneState
                    .OfType<IKnownAlmetiaObject>()
                    .FirstOrDefault(ao => ao.ObjectId == assetId);
                if (matchingObject == null)
                {
                    return false;
                }

                // The cast throws if the matching object is not a ThreeDModelDynamicAsset, and
                // that exception is logged and rethrown like any other.
                var asset = (ThreeDModelDynamicAsset)matchingObject;
                // Falls back to the creation time when the asset was never modified, and is set
                // before the next check, so it is recorded even when validation returns false.
                FingerprintValidationOptions.ModifiedTimestamp = asset.ModifiedTimestamp ?? asset.CreatedTimestamp;

                if (matchingObject.ExternalProperties?.CommonTopLevelAsset == null)
                {
                    return false;
                }

                if (FingerprintValidationOptions.CheckFingerprints)
                {
                    // A null DocumentId on the state is compared as Guid.Empty. With fingerprint
                    // checks on, a mismatch throws instead of returning false.
                    FingerprintHelper.ValidateDocumentIdOrThrow(asset, streamingState.DocumentId ?? Guid.Empty);
                    FingerprintHelper.ValidateFingerprintsOrThrow(asset, FingerprintValidationOptions.CurrentFingerprint, FingerprintValidationOptions.CheckPath);
                    return true;
                }
                // Without fingerprint checks, the result depends only on whether the object
                // carries the state's document id.
                return matchingObject.HasDocumentId(streamingState.DocumentId ?? Guid.Empty);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to validate target asset.");
                throw;
            }
        }
    }
}
