namespace Zalsavex.Plugin.Rhino.Snapshots;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Snapshot;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Rhino.Conversions;
using Zalsavex.Plugin.Rhino.Metadata;
using Zalsavex.Plugin.Rhino.Streaming;

/// <summary>
/// Rhino-specific current target-state rebuild of the document seed snapshot.
/// </summary>
internal class RhinoSnapshotRebuilder : SnapshotRebuilder<RhinoStreamingState>
{
    public RhinoSnapshotRebuilder(
        ITransport transport,
        FingerprintValidationOptions fingerprintValidationOptions,
        ILogger logger)
        : base(transport, logger)
    {
        this.FingerprintValidationOptions = fingerprintValidationOptions;
    }

    public FingerprintValidationOptions FingerprintValidationOptions { get; }

    /// <summary>
    /// Fetches flat scene state and reconstructs the Rhino snapshot.
    /// </summary>
    /// <param name="streamingState">Streaming state that holds the current document seed snapshot.</param>
    /// <param name="cancellationToken">Request cancellation token.</param>
    /// <returns>True when a snapshot rebuild was completed successfully.</returns>
    public async Task<bool> Reconstruct(
        RhinoStreamingState streamingState,
        bool isZalsavex2,
        CancellationToken cancellationToken)
    {
        streamingState.ThrowIfNull(nameof(streamingState));

        // Start with a brand new snapshot
        streamingState.DocumentSnapshot = new Snapshot();

        if (streamingState.GeometryAsset.Id == Guid.Empty)
        {
            return false;
        }

        try
        {
            this.logger.LogInformation(
                "Preparing for geometry snapshot reconstruction...");

            DomainProject project = streamingState.Project ?? throw new InvalidOperationException("Project is required for snapshot reconstruction.");
            await this.FetchFlatSceneState(project, streamingState.GeometryAsset.Id, cancellationToken);
            // Older projects extend the scene with asset data; Zalsavex2 projects instead detect
            // changes made on the Zalsavex side.
            if (!isZalsavex2)
            {
                await this.ExtendFlatSceneStateWithAssetsAsync(project, streamingState.GeometryAsset.Id, cancellationToken);
            }
            else
            {
                await this.DetectZalsavexSidePluginChangesAsync(project, streamingState.GeometryAsset.Id, cancellationToken);
            }

            // When validation fails, the empty snapshot is kept and the caller is told to clear
            // the target asset.
            if (this.ValidateTargetAsset(streamingState, streamingState.GeometryAsset.Id, this.FingerprintValidationOptions, cancellationToken))
            {
                this.logger.LogInformation(
                    "Reconstructing geometry snapshot...");

                this.RestoreGeometryFromFlatState(streamingState);
                return true;
            }

            this.logger.LogInformation("Target asset should be cleared.");
            return false;
        }
        catch (Exception ex)
        {
            this.logger.LogError(
                ex,
                "Failed to reconstruct the geometry snapshot.");
            // The exception is logged and rethrown, so the caller still decides how to handle the
            // failure.
            throw;
        }
    }

    protected override DomainAssetType[] AssetTypesForExtension =>
        SnapshotRebuilder<RhinoStreamingState>.ThreeDModelAssetTypes;

    private void RestoreGeometryFromFlatState(RhinoStreamingState streamingState)
    {
        // Store geometry container assets first
        var containerAssets =
            this.FlatSceneState
                .Where(o => o is DomainThreeDModelDynamicAsset or DomainStaticAsset)
                .ToDictionary(o => o.ObjectId, o => o);

        // Map asset Ids to the block snapshots we create
        var assetIdToBlockSnapshot = new System.Collections.Generic.Dictionary<Guid, Guid>();

        // Seed container snapshots from the Rhino asset external properties.
        foreach (DomainObject asset in containerAssets.Values.Where(ca => ca.ExternalProperties?.RhinoObjectBase is not null))
        {
            DomainRhinoObjectBaseData rhinoObjectBase = asset.ExternalProperties.RhinoObjectBase;
            var blockSnapshot = new Snapshot
            {
                Id = rhinoObjectBase.RhinoObjectId,
                Hash = rhinoObjectBase.Hash,
                AlmetiaId = asset.ObjectId,
            };

            // Add throws if two containers share a Rhino object id.
            streamingState.DocumentSnapshot.Assets.Add(blockSnapshot.Id, blockSnapshot);
            assetIdToBlockSnapshot[blockSnapshot.AlmetiaId] = blockSnapshot.Id;
        }

        // Now store all other non-container geometry
        foreach (DomainObject sceneObject
            in this.FlatSceneState.Where(o => o.ExternalProperties?.RhinoObjectBase is not null && !containerAssets.ContainsKey(o.ObjectId)))
        {
            // Objects without a parent are skipped and do not appear in the snapshot.
            if (sceneObject.ParentObjectId is Guid objectParentId)
            {
                DomainRhinoObjectBaseData rhinoObjectBase = sceneObject.ExternalProperties.RhinoObjectBase;
                var assetSnapshot = new Snapshot
                {
                    Id = rhinoObjectBase.RhinoObjectId,
                    Hash = rhinoObjectBase.Hash,
                    AlmetiaId = sceneObject.ObjectId,
                    AlmetiaParentId = objectParentId,
                };

                // If the object's parent is the geometry asset,
                // store it as a top-level object, otherwise add it
                // to the block snapshot stored above for its parent
                if (objectParentId == streamingState.GeometryAsset.Id)
                {
                    streamingState.DocumentSnapshot.Objects.Add(assetSnapshot.Id, assetSnapshot);
                }
                else
                {
                    // A parent that is neither the geometry asset nor a container seeded above
                    // throws KeyNotFoundException here, and Reconstruct rethrows it.
                    streamingState.DocumentSnapshot.Assets[assetIdToBlockSnapshot[objectParentId]].Objects.Add(assetSnapshot.Id, assetSnapshot);
                }
            }
        }

        // Get the geometry asset unit info and store it
        var geometryAsset = this.FlatSceneState.OfType<DomainThreeDModelDynamicAsset>().FirstOrDefault(asset => asset.ObjectId == streamingState.GeometryAsset.Id);

        // When no unit settings are found, the snapshot keeps its default units.
        if (geometryAsset?.ModelUnitSettings is not null)
        {
            streamingState.DocumentSnapshot.ModelUnits = RhinoModelUnitSettingsMapper.ToSnapshotFingerprint(geometryAsset.ModelUnitSettings);
        }
    }
}
