/*
 * Loads a project's 3D model assets and their objects through a persistence gRPC read client. The
 * single-model and list loads fetch each model's root entity, convert it to a domain dynamic
 * asset, and attach detail or list metadata afterwards. The flat-scene load queries the main
 * model's entities first, then drains the session's pending queue seeded from the linked ids, and
 * builds the scene from the session. The change query reads changes between two versions and then
 * loads last known parents for them, using the model id as big-endian bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Zalsavex.Api.V1;
using Zalsavex.Api.V1.Persistence;
using Zalsavex.Plugin.Core.Constants;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Derived.ProjectVersionHistory;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.GeoSpatial;
using Zalsavex.Plugin.Core.Security;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;
using System.Text.Json;
using DomainPoint3D = Zalsavex.Plugin.Core.Models.Domain.Point3D;

namespace Zalsavex.Plugin.Core.Transport;

/// <summary>
/// Represents a server transport layer for communicating with Zalsavex services via gRPC and HTTP.
/// </summary>
public sealed partial class ServerTransport2 : ITransport
{
    public async Task<DomainThreeDModelDynamicAsset?> GetModelAssetAsync(
        Guid modelId,
        DomainProject project,
        CancellationToken cancellationToken)
    {
        // The caller's token travels inside CallOptions, so every gRPC call made with these
        // options is cancelled along with the task.
        var fetchCallOptions = new CallOptions(cancellationToken: cancellationToken);
        var persistenceReadClient = persistenceGrpcClientProvider.GetReadClient();
        var modelDetail = await TryGetModelDetail(persistenceReadClient, fetchCallOptions, modelId, cancellationToken);
        // When no detail comes back, the method returns null and makes no root-entity query.
        if (modelDetail == null)
        {
            return null;
        }

        // The Model carries only the detail's id and its last changed version as the changeset
        // version; these two values are what the root-entity query receives.
        var model = new Model
        {
            ModelId = modelDetail.ModelId,
            ChangesetVersion = modelDetail.LastChangedVersion
        };

        var entity = await QueryModelRootEntity(
                persistenceReadClient,
                fetchCallOptions,
                model,
                cancellationToken);

        var domainAsset = EntityToDomainConverter.ToDomainDynamicAsset(model, entity);
        // Metadata is applied after conversion because the converter only receives the model and
        // the root entity.
        await ApplyModelDetailMetadataAsync(domainAsset, modelDetail, project, cancellationToken);
        return domainAsset;
    }

    public async Task<IEnumerable<DomainThreeDModelDynamicAsset>> GetModelAssetsAsync(
        DomainProject project,
        CancellationToken cancellationToken)
    {
        var fetchCallOptions = new CallOptions(cancellationToken: cancellationToken);
        var persistenceReadClient = this.persistenceGrpcClientProvider.GetReadClient();
        var protoModels = await GetProjectModels(
            project,
            persistenceReadClient,
            cancellationToken);

        // Both collections are presized to the model count.
        var dynamicAssets = new List<DomainThreeDModelDynamicAsset>(protoModels.Count);
        var dynamicAssetsById = new Dictionary<Guid, DomainThreeDModelDynamicAsset>(protoModels.Count);

        foreach (var model in protoModels)
        {
            // Each model costs one awaited root-entity query, run one after another, so the time
            // grows with the number of models.
            var entity = await QueryModelRootEntity(
                    persistenceReadClient,
                    fetchCallOptions,
                    model,
                    cancellationToken);

            var asset = EntityToDomainConverter.ToDomainDynamicAsset(model, entity);
            dynamicAssets.Add(asset);
            // The key is the Guid decoded from the big-endian ModelId bytes. A repeated id
            // overwrites the dictionary entry while the list keeps both assets.
            dynamicAssetsById[GuidSerializationHelper.FromBigEndianBytes(model.ModelId)] = asset;
        }

        // Metadata is applied once for the whole list, after every asset exists, to the same asset
        // instances held in the list that is returned.
        await this.ApplyModelListMetadataAsync(
                dynamicAssetsById,
                protoModels,
                project,
                persistenceReadClient,
                fetchCallOptions,
                cancellationToken)
            .ConfigureAwait(false);

        return dynamicAssets;
    }

    public async Task<IEnumerable<DomainObject>> GetFlatSceneModelAssetAsync(
        Guid assetId,
        IReadOnlyCollection<Guid> linkedModelIds,
        DomainProject project,
        CancellationToken cancellationToken)
    {
        try
        {
            var fetchCallOptions = new CallOptions(cancellationToken: cancellationToken);
            var persistenceReadClient = this.persistenceGrpcClientProvider.GetReadClient();
            var projectModels = await GetProjectModels(
                project,
                persistenceReadClient,
                cancellationToken);

            // Assets are converted with a null entity only to key them by ObjectId; ToDictionary
            // throws if two models yield the same ObjectId.
            var assetsById = projectModels
                .Select(m => (Asset: EntityToDomainConverter.ToDomainDynamicAsset(m, null), Model: m))
                .ToDictionary(x => x.Asset.ObjectId);

            var session = new FlatSceneReconstructSession(persistenceReadClient, fetchCallOptions);

            Model? mainModel = null;
            DomainThreeDModelDynamicAsset? metadataAsset = null;
            Guid? mainModelId = null;
            // The main model is marked visited before its entities are queried, and the asset
            // returned by that query is kept for the metadata step.
            if (assetsById.TryGetValue(assetId, out var mainAssetTuple) && mainAssetTuple.Model != null)
            {
                mainModel = mainAssetTuple.Model;
                mainModelId = assetId;
                session.VisitedModelIds.Add(assetId);
                metadataAsset = await this.QueryModelEntities(
                    session,
                    new FlatSceneModelQuery(mainModel, mainAssetTuple.Asset, null, null),
                    cancellationToken);
            }

            foreach (var linkedModelId in linkedModelIds)
            {
                // Linked ids that are not among the project's models are skipped here without
                // logging.
                if (assetsById.ContainsKey(linkedModelId))
                {
                    session.EnqueueModel(linkedModelId);
                }
            }

            // Returns an empty sequence when no model has been recorded as visited at this point.
            if (session.VisitedModelIds.Count == 0)
            {
                return Enumerable.Empty<DomainObject>();
            }

            while (session.PendingModels.Count > 0)
            {
                var modelId = session.PendingModels.Dequeue();
                // A queued id with no matching project model is logged and skipped, so one missing
                // model does not fail the whole scene.
                if (!assetsById.TryGetValue(modelId, out var assetTuple) || assetTuple.Model == null)
                {
                    this.logger.LogError("Missing model {CrossModelId} in project.", modelId);
                    continue;
                }

                // The main model id is passed with every linked query; it is null when the main
                // asset was not found.
                var query = new FlatSceneModelQuery(assetTuple.Model, assetTuple.Asset, null, mainModelId);
                await this.QueryModelEntities(session, query, cancellationToken);
            }

            // The scene is built only after the pending queue is empty.
            var scene = session.Scene.Build();

            // Apply detail metadata to the main model asset
            if (mainModel != null && metadataAsset != null)
            {
                // Detail metadata goes only to the asset returned by the main model's query, after
                // the scene has been built.
                await this.ApplyModelDetailMetadataToModelAsset(
                        metadataAsset,
                        mainModel,
                        project,
                        persistenceReadClient,
                        fetchCallOptions,
                        cancellationToken);
            }

            return scene;
        }
        catch (RpcException ex) when (IsGrpcUserCancellation(ex, cancellationToken))
        {
            // A gRPC failure caused by the caller's cancellation is rethrown as
            // OperationCanceledException, keeping the status detail and the original exception as
            // inner.
            throw new OperationCanceledException(ex.Status.Detail, ex, cancellationToken);
        }
    }

    private async Task<HttpResponseMessage> SendAuthenticatedRequest(
        string url,
        IEnumerable<KeyValuePair<string, string>>? queryParameters,
        CancellationToken cancellationToken)
    {
        // Query parameters are appended to the URL before the request is created.
        url = await url.BuildUrlWithQuery(queryParameters);

        var requestMessage = this.CreateRequest(url, null, HttpMethod.Get);

        var response = await this.GetHttpClient().SendAsync(requestMessage, cancellationToken);
        // The status check goes through an extension that receives the logger, and its result is
        // what the caller gets.
        return await response.EnsureSuccessStatusCode(this.logger);
    }

    public async Task<IReadOnlyList<DomainObject>> GetModelAssetChanges(DomainProject project, Guid modelAssetId, int fromVersion, int? toVersion, CancellationToken cancellationToken)
    {
        ValidationExtensions.ThrowIfNull(project, nameof(project));

        if (modelAssetId == Guid.Empty)
        {
            // An empty model id returns an empty list without any gRPC call.
            return [];
        }

        var fetchCallOptions = new CallOptions(cancellationToken: cancellationToken);
        var persistenceReadClient = this.persistenceGrpcClientProvider.GetReadClient();

        var changes = await this.GetChanges(persistenceReadClient, fetchCallOptions, modelAssetId, fromVersion, toVersion, cancellationToken).ConfigureAwait(false);
        // The id is encoded big-endian, the same byte order that FromBigEndianBytes decodes when
        // model assets are listed.
        var modelAssetIdBytes = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(modelAssetId));
        // The parent lookup receives the changes list and the start version, and the method then
        // returns that same list.
        await this.LoadLastKnownParentsAsync(
            persistenceReadClient,
            fetchCallOptions,
            modelAssetIdBytes,
            modelAssetId,
            fromVersion,
            changes,
            cancellationToken).ConfigureAwait(false);

        return changes;
    }
}
