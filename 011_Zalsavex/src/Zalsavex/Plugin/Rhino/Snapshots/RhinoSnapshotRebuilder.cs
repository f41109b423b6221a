/*
 * Rebuilds a RhinoStreamingState's DocumentSnapshot from the flat scene state fetched for its
 * geometry asset. Reconstruct first resets the snapshot and fetches the scene state. It then runs
 * either the Zalsavex 2 change detection or the asset extension step, and it restores entries only
 * when ValidateTargetAsset accepts the asset. RestoreGeometryFromFlatState records container
 * assets first, keyed by Rhino object id. It then places every other object that has a parent
 * either directly under the document or under its container, and copies the model units.
 */
using System;
using System.Collections.Generic;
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

namespace Zalsavex.Plugin.Rhino.Snapshots;

/// <summary>
/// Reconstructs geometry based on the current SceneState dict.
/// </summary>
internal class RhinoSnapshotRebuilder(ITransport transport,
    FingerprintValidationOptions fingerprintValidationOptions,
    ILogger logger)
    : SnapshotRebuilder<RhinoStreamingState>(transport, logger)
{
    /// <summary>
    /// Passed to ValidateTargetAsset when deciding whether the fetched state is used.
    /// </summary>
    public FingerprintValidationOptions FingerprintValidationOptions { get; } = fingerprintValidationOptions;
    protected override DomainAssetType[] AssetTypesForExtension => ThreeDModelAssetTypes;
    public async Task<bool> Reconstruct(RhinoStreamingState streamingState, bool isZalsavex2, CancellationToken cancellationToken)
    {
        streamingState.ThrowIfNull(nameof(streamingState));
        // Reset before anything else, so every false return and every exception leaves an empty
        // snapshot rather than an earlier one.
        streamingState.DocumentSnapshot = new();

        // An empty id means there is no geometry asset, so nothing is fetched.
        if (streamingState.GeometryAsset.Id == Guid.Empty)
            return false;

        try
        {
            logger.LogInformation("Preparing for geometry snapshot reconstruction...");
            var project = streamingState.Project
                ?? throw new InvalidOperationException("Project is required for snapshot reconstruction.");

            // The flat scene state must be fetched first; the Zalsavex 2 change detection and the
            // asset extension both work on it.
            await FetchFlatSceneState(project, streamingState.GeometryAsset.Id, cancellationToken);
            if (isZalsavex2)
                await DetectZalsavexSidePluginChangesAsync(project, streamingState.GeometryAsset.Id, cancellationToken);
            else
                await ExtendFlatSceneStateWithAssetsAsync(project, streamingState.GeometryAsset.Id, cancellationToken);

            // A false result leaves the snapshot empty, and the caller gets false, meaning the
            // target asset should be cleared.
            if (ValidateTargetAsset(streamingState, streamingState.GeometryAsset.Id, FingerprintValidationOptions, cancellationToken))
            {
                logger.LogInformation("Reconstructing geometry snapshot...");
                RestoreGeometryFromFlatState(streamingState);
                return true;
            }

            logger.LogInformation("Target asset should be cleared.");
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to reconstruct the geometry snapshot.");
            // Logged and then rethrown, so callers still see the failure, cancellation included.
            throw;
        }
    }
    private void RestoreGeometryFromFlatState(RhinoStreamingState streamingState)
    {
        // Keyed by ObjectId; ToDictionary throws if two containers share an ObjectId.
        var containerAssets = FlatSceneState.Where(o => o is DomainThreeDModelDynamicAsset or DomainStaticAsset).ToDictionary(o => o.ObjectId, o => o);
        var containerLookup = new Dictionary<Guid, Guid>();
        // Only containers with Rhino external properties get snapshot entries; the lookup maps
        // their ObjectId to the Rhino object id.
        foreach (var containerAsset in containerAssets.Values.Where(ca => ca.ExternalProperties?.RhinoObjectBase != null))
        {
            var externalProps = containerAsset.ExternalProperties.RhinoObjectBase;
            var snapshot = new Snapshot
            {
                Id = externalProps.RhinoObjectId,
                Hash = externalProps.Hash,
                AlmetiaId = containerAsset.ObjectId
            };
            // Dictionary.Add throws if two containers point at the same Rhino object id.
            streamingState.DocumentSnapshot.Assets.Add(snapshot.Id, snapshot);
            containerLookup[snapshot.AlmetiaId] = snapshot.Id;
        }

        // Non-container objects that carry Rhino properties; those without a ParentObjectId are
        // skipped.
        foreach (var @object in FlatSceneState.Where(o => o.ExternalProperties?.RhinoObjectBase != null && !containerAssets.ContainsKey(o.ObjectId)))
        {
            if (@object.ParentObjectId is Guid parentObjectId)
            {
                var externalProps = @object.ExternalProperties.RhinoObjectBase;
                var snapshot = new Snapshot
                {
                    Id = externalProps.RhinoObjectId,
                    Hash = externalProps.Hash,
                    AlmetiaId = @object.ObjectId,
                    AlmetiaParentId = parentObjectId
                };
                // Direct children of the geometry asset go into the top-level Objects; others go
                // into their container's Objects, and a parent missing from containerLookup throws
                // KeyNotFoundException.
                if (parentObjectId == streamingState.GeometryAsset.Id)
                    streamingState.DocumentSnapshot.Objects.Add(snapshot.Id, snapshot);
                else
                    streamingState.DocumentSnapshot.Assets[containerLookup[parentObjectId]].Objects.Add(snapshot.Id, snapshot);
            }
        }
        // Both, static-asset containers and native asset objects, can be ThreeDModelDynamicAsset-like
        var threeDModelAsset = FlatSceneState.OfType<DomainThreeDModelDynamicAsset>().FirstOrDefault(asset => asset.ObjectId == streamingState.GeometryAsset.Id);
        // Units are set only when the geometry asset is found and has unit settings; otherwise
        // ModelUnits keeps the value from the new snapshot.
        if (threeDModelAsset?.ModelUnitSettings is not null)
            streamingState.DocumentSnapshot.ModelUnits = RhinoModelUnitSettingsMapper.ToSnapshotFingerprint(threeDModelAsset.ModelUnitSettings);
    }
}
