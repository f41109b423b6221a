/*
 * Talks to the server for projects, boards, changesets and model uploads. Project creation and
 * copying post JSON over HTTP, turn the reply into a domain project and fill in author display
 * names. Board creation builds its result from the request and the local credentials, and
 * SendChanges wraps changes into a parentless changeset for SendChangeset. SendChangesetStream
 * converts model assets to gRPC entities and opens a client-streaming call lazily, writing a
 * header first. It then sends size- and count-limited batches, an optional watermark entity,
 * chunked oversized entities and the last partial batch, in that order, before half-closing and
 * awaiting the server's verdict. PopulateModelDetailProperties copies the modified time and author
 * from a model detail reply onto an asset.
 */
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Events.Args;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Agave;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.OpenTelemetry;
using Zalsavex.Plugin.Core.Serialization.Json.Model;
using Zalsavex.Plugin.Core.Services.Changesets;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Transport.V2.Model;
using Zalsavex.Plugin.Core.Transport.V2.Model.Converters;
using Zalsavex.Plugin.Core.Transport.V2.RetryPolicies;
using Zalsavex.Plugin.Core.Utilities;
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Transport
{
    public sealed partial class ServerTransport2 : ITransport
    {
        //=============================================================
        #region Project API (V2)
        //=============================================================

        public async Task<DomainProject> CreateProject(string projectName, Guid? organizationId, Guid? defaultBoardId, CancellationToken cancellationToken)
        {
            var body = new ProjectCreateRequestDto
            {
                ProjectName = projectName,
                OrganizationId = organizationId,
                DefaultBoardId = defaultBoardId
            };

            // The organization header is always added; it carries an empty value when no
            // organization is given.
            var headers = new Dictionary<string, string>
            {
                { OrganizationIdField, organizationId?.ToString() ?? "" }
            };

            var response = await PostJsonHttp(
                "/v1/projects",
                V2Json.Serialize(body),
                cancellationToken,
                headers
            ).ConfigureAwait(false);
            // Reads the body text of the HTTP reply before it is deserialized into the project
            // DTO.
            var json = await response.ParseResponse().ConfigureAwait(false);
            var resultDto = V2Json.Deserialize<ProjectJsonDto>(json);
            // The converter's result is checked for null below, so a missing or empty reply body
            // yields null.
            var result = ProjectConverter.ToDomain(resultDto);

            // Prefers the organization the server reports for the new project and falls back to
            // the requested one; the single project goes in a one-element array because the
            // enrichment takes a collection.
            if (result is not null)
                await EnrichProjectAuthorDisplayNamesAsync(new[] { result }, result.OrganizationId ?? organizationId, cancellationToken)
                    .ConfigureAwait(false);

            // The project is returned with author names filled in, or null when conversion
            // produced nothing.
            return result;
        }

        public async Task<DomainProject> CopyProject(string projectName, Guid? targetOrganizationId, long projectId, Guid? changesetId, CancellationToken cancellationToken)
        {
            // A null project name is sent as an empty string rather than omitted.
            var body = new ProjectCopyRequestDto
            {
                ProjectName = projectName ?? string.Empty,
                OrganizationId = targetOrganizationId,
                ChangesetId = changesetId
            };

            // Unlike CreateProject, the dictionary exists only when a target organization is
            // given; otherwise null goes in the headers argument.
            var queryHeaders = targetOrganizationId.HasValue
                ? new Dictionary<string, string> { ["targetOrganizationId"] = targetOrganizationId.Value.ToString() }
                : null;

            var response = await PostJsonHttp(
                $"/v1/projects/{projectId}/copy",
                V2Json.Serialize(body),
                cancellationToken,
                queryHeaders
            ).ConfigureAwait(false);
            var json = await response.ParseResponse().ConfigureAwait(false);
            var result = ProjectConverter.ToDomain(V2Json.Deserialize<ProjectJsonDto>(json));

            // Same fallback as in CreateProject: the server's organization for the copy first,
            // then the requested target.
            if (result is not null)
                await EnrichProjectAuthorDisplayNamesAsync(new[] { result }, result.OrganizationId ?? targetOrganizationId, cancellationToken)
                    .ConfigureAwait(false);

            return result;
        }
        #endregion

        //=============================================================
        #region Changesets API (V2)
        //=============================================================

        public async Task SendChanges(DomainProject project, Guid changeId, ICollection<DomainChange> changes, Guid? boardId, CancellationToken cancellationToken)
        {
            // The changeset takes the caller's changeId as its own id and has no parent; project
            // identity comes from the passed project.
            var changeset = new DomainChangeset
            {
                ChangesetId = changeId,
                Changes = changes,
                ParentChangesetId = null,
                ProjectId = project.ProjectId,
                ProjectGuid = project.ProjectGuid,
                BoardId = boardId
            };

            await SendChangeset(changeset, project, Guid.Empty, cancellationToken).ConfigureAwait(false);
        }
        #endregion

        //=============================================================
        #region Changeset Boards API (V2)
        //=============================================================

        /// <summary>
        /// Creates a new changeset board (synchronization unit) for a project.
        /// </summary>
        public async Task<DomainBoard?> CreateChangesetBoard(string boardName, long projectId, CancellationToken cancellationToken)
        {
            // A fresh object id is generated on the client for each call, so the returned board
            // carries the same id that was sent.
            var almetiaGuid = Guid.NewGuid();
            var requestBody = new BoardCreateRequestDto
            {
                Name = boardName,
                AlmetiaObjectId = almetiaGuid
            };

            var requestPayload = V2Json.Serialize(requestBody);
            // Credentials are read only to fill in the creator on the locally built board.
            var credentials = userCredentialsProvider.GetUserCredentials();

            var response = await PostJsonHttp(
                $"/v1/projects/{projectId}/boards",
                requestPayload,
                cancellationToken
            );

            // The response body is never read; on success the board is rebuilt from the request
            // values, with a Guid.Empty user id and a fallback display name when credentials are
            // missing.
            if (response.IsSuccessStatusCode)
            {
                return new DomainBoard
                {
                    Name = requestBody.Name,
                    ObjectId = requestBody.AlmetiaObjectId,
                    CreatedByUser = new DomainUser(Guid.Empty, credentials?.Email ?? string.Empty)
                    {
                        DisplayName = credentials?.UserDisplayName ?? "(Zalsavex) Unknown Author"
                    }
                };
            }
            // A non-success status code gives null here instead of an exception.
            return null;
        }
        #endregion

        //=============================================================
        #region Models API (V2)
        //=============================================================

        public async Task SendChangesetStream(
            long projectId,
            long modelId,
            int version,
            Guid designAppId,
            StandardLibraryModel? standardLibrary,
            IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
            Func<int, int, int, Task>? chunkSendProgressUpdate,
            bool instanceProperties,
            CancellationToken cancellationToken,
            bool includePluginTopLevelWatermark = false,
            Guid? pluginTopLevelModelAssetId = null,
            DomainThreeDModelDynamicAsset? pluginTopLevelAsset = null)
        {

            // The options carry only the cancellation token; the time limit is applied later, when
            // the final response is awaited.
            var callOptions = new CallOptions(cancellationToken: cancellationToken);
            // Stays null until the first write needs it, so an upload with nothing to send returns
            // without ever opening a call.
            AsyncClientStreamingCall<ChangesetStream, ChangesetStreamResponse>? call = null;

            // Opens the call at most once and writes the header message first, so every later
            // batch follows it; MaxKnownVersion is the caller's version.
            async Task InitializeChangesetStreamResponse()
            {
                if (call is null)
                {
                    call = client.ApplyChangesetStream(callOptions);
                    await call.RequestStream.WriteAsync(new ChangesetStream
                    {
                        Header = new ChangesetStream.Types.Header
                        {
                            ProjectId = projectId,
                            ModelId = modelId,
                            MaxKnownVersion = version
                        }
                    }).ConfigureAwait(false);
                }
            }

            // The pending batch and these counters are shared with the local functions, which read
            // and reset them.
            var batch = new ChangesetStream.Types.Batch();
            int batchSize = 0;
            var streamSize = 0;
            var streamEntityCount = 0;
            var designAppObjectsInCurrentBatch = 0;
            var streamHasEntities = false;
            var watermarkIncluded = false;
            // Reports the design-app object count of the batch just flushed, 0, and the current
            // value of streamEntityCount, which the lambda captures.
            Action<int>? onBatchSent = designAppObjects => chunkSendProgressUpdate?.Invoke(designAppObjects, 0, streamEntityCount);

            // Despite its name this flushes whatever is pending: any non-empty batch is written
            // once the call is open, then the batch and its counters are reset.
            async Task SendIfBatchIsFull()
            {
                if (batchSize > 0 && call is not null)
                {
                    await call.RequestStream.WriteAsync(new ChangesetStream
                    {
                        Batch = batch
                    }).ConfigureAwait(false);

                    onBatchSent?.Invoke(designAppObjectsInCurrentBatch);

                    designAppObjectsInCurrentBatch = 0;
                    batchSize = 0;
                    batch = new ChangesetStream.Types.Batch();
                }
            }

            // The watermark's ChangesetVersion is the next one after the known maximum; for
            // example version 7 gives 8.
            var watermarkAsset = pluginTopLevelAsset;
            if (includePluginTopLevelWatermark && watermarkAsset is not null)
            {
                // Set before any conversion below, so entities built from this asset already carry
                // the bumped version.
                watermarkAsset.ExternalProperties.CommonTopLevelAsset.ChangesetVersion = version + 1;
            }

            // Without a supplied id, Guid.Empty is used both for the watermark conversion and for
            // the legacy synthetic asset's id.
            var modelAssetId = pluginTopLevelModelAssetId ?? Guid.Empty;

            // Sends the watermark at most once, as a one-entity batch; it does nothing unless an
            // earlier write has already opened the call.
            async Task SendPluginWatermarkIfNeededAsync()
            {
                if (watermarkAsset is null || watermarkIncluded || call is null)
                    return;

                watermarkAsset.ExternalProperties.CommonTopLevelAsset.ChangesetVersion = version + 1;
                // The watermark is converted with modelAssetId as the second argument, where the
                // other conversions pass designAppId.
                var watermarkEntity = DomainToGrpcChangesetConverter.ToEntity(
                    watermarkAsset,
                    modelAssetId,
                    modelAssets,
                    instanceProperties);

                // If conversion yields nothing, the upload goes on without a watermark.
                if (watermarkEntity is null)
                    return;

                // The ModelId placeholder receives modelAssetId here, not modelId.
                logger.LogDebug(
                    "Chunk carries PluginTopLevelAsset watermark for model {ModelId} with ChangesetVersion {ChangesetVersion}.",
                    modelAssetId,
                    version + 1);

                await InitializeChangesetStreamResponse().ConfigureAwait(false);

                // The watermark goes out in its own batch, so the pending batch is left as it is
                // and is flushed later.
                var watermarkBatch = new ChangesetStream.Types.Batch();
                watermarkBatch.Changes.Add(watermarkEntity);
                await call.RequestStream.WriteAsync(new ChangesetStream
                {
                    Batch = watermarkBatch
                }).ConfigureAwait(false);

                // Counted like a normal entity, so it also makes the stream count as non-empty.
                streamSize += watermarkEntity.CalculateSize();
                streamEntityCount++;
                streamHasEntities = true;
                watermarkIncluded = true;
            }

            // Every asset is converted once, with the standard library, only to measure its size
            // and to hold oversized entities; ToDictionary throws if two assets share a
            // ModelAssetId.
            var library = modelAssets.ToDictionary(x => x.ModelAssetId, x => DomainToGrpcChangesetConverter.ToEntity(x, designAppId, modelAssets, instanceProperties, standardLibrary));
            // Serialize the items that are too big to be sent in one go
            var bigItemKeyValuePairs = library
                .Where(x => x.Value.CalculateSize() > MaxChunkSize)
                .ToDictionary(
                    x => x.Key,
                    x => new GrpcBigItem(DomainModelDataDynamicAsset: modelAssets.First(a => a.ModelAssetId == x.Key), GrpcModelDataDynamicAsset: x.Value));
            // Starts completed so that big-item callbacks can be chained onto it as continuations.
            var streamResponseTask = Task.CompletedTask;
            var maxItemsChunk = MaxItemsInBatch;

            // Iterate through the items and get a ChunkSize
            foreach (var asset in modelAssets)
            {
                // Ignore big items
                // They will be serialized separately in Batch format
                if (bigItemKeyValuePairs.ContainsKey(asset.ModelAssetId))
                    continue;

                // Normal-sized assets are converted again without the standard library, and this
                // second entity is what gets streamed.
                var entity = DomainToGrpcChangesetConverter.ToEntity(asset, designAppId, modelAssets, instanceProperties);

                // Counts entities whose oneof case name contains "Data" toward the design-app
                // objects in the current batch.
                if (entity.DataCase.ToString().Contains("Data"))
                {
                    designAppObjectsInCurrentBatch++;
                }

                // A top-level asset first flushes the pending batch, so it begins a fresh batch.
                if (asset is DomainTopLevelDynamicAsset)
                {
                    await InitializeChangesetStreamResponse().ConfigureAwait(false);
                    await SendIfBatchIsFull().ConfigureAwait(false);
                }

                // An entity joins the batch only while both limits hold: fewer than maxItemsChunk
                // items and a combined size strictly below MaxChunkSize. With a 1000-byte limit, a
                // 900-byte batch and a 200-byte entity give 1100, which forces a flush.
                if (batchSize < maxItemsChunk && batch.CalculateSize() + entity.CalculateSize() < MaxChunkSize)
                {
                    batch.Changes.Add(entity);
                    batchSize++;
                }
                else
                {
                    // Flushes the full batch and starts a new one holding just this entity, so
                    // batchSize restarts at 1.
                    await InitializeChangesetStreamResponse().ConfigureAwait(false);
                    await SendIfBatchIsFull().ConfigureAwait(false);

                    batch = new ChangesetStream.Types.Batch();
                    batch.Changes.Add(entity);
                    batchSize = 1;
                }

                streamSize += entity.CalculateSize();
                streamEntityCount++;
                streamHasEntities = true;
            }

            // The watermark goes after all normal-sized entities and before the emptiness check.
            await SendPluginWatermarkIfNeededAsync();

            // With nothing streamed, progress is reported as zeros and the method returns before
            // any big items are sent.
            if (!streamHasEntities)
            {
                if (chunkSendProgressUpdate is not null)
                    await chunkSendProgressUpdate(0, 0, 0);
                logger?.LogDebug("[TransportLayerV2] No entities to upload for model {ModelId}.", modelId);
                return;
            }

            // Big-item progress passes the given value, the number of big items, and an atomically
            // incremented entity count.
            var transportLayerCallBack = new Action<int>((bytesSent) => chunkSendProgressUpdate?.Invoke(bytesSent, bigItemKeyValuePairs.Count, Interlocked.Increment(ref streamEntityCount)));

            // Applies only when no watermark asset was supplied and instance properties are on; a
            // synthetic asset is then sent as one extra big item.
            if (!watermarkIncluded && watermarkAsset is null && instanceProperties)
            {
                // Legacy GH path (Rhino 7 and older): no watermark asset supplied.
                // Send responses with one big item for all data, since there won't be a task run from Transaction Compile due to instance properties
                DomainThreeDModelDynamicAsset? domainModelDataDynamicAsset = null;
                // A failure while building the synthetic item is logged and the upload continues
                // without it.
                try
                {
                    domainModelDataDynamicAsset = new DomainThreeDModelDynamicAsset();
                    // Unlike the watermark, this header keeps ChangesetVersion at the caller's
                    // version rather than version + 1.
                    domainModelDataDynamicAsset.ExternalProperties.CommonTopLevelAsset = new DomainCommonTopLevelAsset()
                    {
                        Id = pluginTopLevelModelAssetId ?? Guid.Empty,
                        ChangesetVersion = version
                    };
                    domainModelDataDynamicAsset.ObservedProperties.RevitContext.DesignApplicationObjectGuid = designAppId;
                    //As mentioned above, Instance Properties are moved outside of the Model Data Dynamic Asset
                    //Minimizing asset references, required for instance properties workflow
                    domainModelDataDynamicAsset.ExternalProperties.RelatedAssets.ColourAssetReference = default;
                    domainModelDataDynamicAsset.ExternalProperties.RelatedAssets.MaterialAssetReference = default;
                    domainModelDataDynamicAsset.ExternalProperties.RelatedAssets.NestedAssetReferences = [];
                    domainModelDataDynamicAsset.ExternalProperties.RelatedAssets.StandardLibraryReference = standardLibrary?.StandardLibraryAssetReference;

                    logger.LogDebug("Serializing single big item for all data");
                    // Instance properties are forced on for this conversion, whatever the caller
                    // passed.
                    var serializedDomainModelDataDynamicAsset = DomainToGrpcChangesetConverter.ToEntity(domainModelDataDynamicAsset, designAppId, modelAssets, InstanceProperties: true, standardLibrary);

                    if (serializedDomainModelDataDynamicAsset is not null)
                    {
                        // Only this synthetic item gets a ProcessedCallback; big items found by
                        // size have none, so their continuation invokes nothing.
                        var item = new GrpcBigItem(DomainModelDataDynamicAsset: domainModelDataDynamicAsset, GrpcModelDataDynamicAsset: serializedDomainModelDataDynamicAsset)
                        {
                            ProcessedCallback = transportLayerCallBack
                        };

                        // Dictionary.Add throws on an existing key, which the catch below logs.
                        bigItemKeyValuePairs.Add(domainModelDataDynamicAsset.ModelAssetId, item);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to serialize model data dynamic asset {ModelId}", modelId);
                }
                logger.LogDebug("Big item serialization complete. Number of items is {Count}", bigItemKeyValuePairs.Count);
            }

            // Send any large items after iterating through the normal-sized items
            // Each large item needs its own batch
            foreach (var bigItem in bigItemKeyValuePairs)
            {
                // Each oversized entity is split into chunks, and every chunk is written as its
                // own one-entity batch.
                logger.LogDebug("Sending big item for Model {ModelId} with size of {Size} bytes", modelId, bigItem.Value.GrpcModelDataDynamicAsset.CalculateSize());
                try
                {
                    var chunks = await GrpcDataChunker.ChunkDataSync(bigItem.Value.GrpcModelDataDynamicAsset, logger).ConfigureAwait(false);
                    logger.LogDebug("Chunk logic done for big items. Number of chunks is {Count}", chunks.Count);
                    foreach (var data in chunks)
                    {
                        // Opens the call if no earlier write has done so.
                        await InitializeChangesetStreamResponse().ConfigureAwait(false);
                        var bigItemBatch = new ChangesetStream.Types.Batch
                        {
                            Changes =
                            {
                                data
                            }
                        };

                        var bigItemChangesetStream = new ChangesetStream
                        {
                            Batch = bigItemBatch
                        };

                        // call is non-null here because the initializer above has just run.
                        await call!.RequestStream.WriteAsync(bigItemChangesetStream).ConfigureAwait(false);

                        streamSize += data.CalculateSize();
                        streamEntityCount++;
                    }
                    // The -1 progress call is chained after the earlier continuations, so big-item
                    // callbacks run in order.
                    streamResponseTask = streamResponseTask.ContinueWith(_ =>
                    {
                        bigItem.Value.ProcessedCallback?.Invoke(-1);
                    });

                }
                catch (Exception ex)
                {
                    // logged, then passed on to the caller
                    logger.LogError(ex, "Failed to serialize large model data dynamic asset {ModelId}", modelId);
                    // Rethrowing stops the upload, and the request stream is not completed.
                    throw;
                }

            }
            logger.LogDebug("Large item sending complete");

            try
            {
                // Flushes the last partial batch; if only small entities were queued, this is also
                // where the call opens.
                await InitializeChangesetStreamResponse().ConfigureAwait(false);
                await SendIfBatchIsFull().ConfigureAwait(false);
                logger.LogDebug("Done sending batches");
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and completion below still runs.
                logger.LogError(ex, "Failed to send final batch to server");
            }

            // The limit scales with MinFileSizeRequirement: a value of 30 would allow 300 seconds.
            var timeout = TimeSpan.FromSeconds(MinFileSizeRequirement * 10);
            try
            {
                // The request stream must be completed before ResponseAsync is awaited. The server
                // replies only after the client half-closes, so the order cannot be swapped. If no
                // stream was ever opened, the call throws and the catch below logs and rethrows it.
                await call!.RequestStream.CompleteAsync().ConfigureAwait(false);
                var response = await call
                    .ResponseAsync.WithTimeout(timeout)
                    .ConfigureAwait(false);
                // An unsuccessful reply is logged as a warning and turned into an exception, which
                // the catch below logs again and rethrows.
                if (!response.Succeeded)
                {
                    logger.LogWarning(
                        "[TransportLayerV2] Changeset stream completed without success for model {ModelId} (response {Response}).",
                        modelId,
                        response);
                    throw new InvalidOperationException($"Changeset stream completed without success for model {modelId}.");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to complete model for Model {ModelId}.", modelId);
                throw;
            }
        }
        #endregion

        //=============================================================
        #region Models API V2
        //=============================================================

        private async Task PopulateModelDetailProperties(
            ModelDetailResponse detail,
            DomainThreeDModelDynamicAsset asset,
            DomainProject project,
            CancellationToken cancellationToken)
        {
            // The timestamp is updated only when the reply includes one; otherwise the asset keeps
            // its old value.
            if (detail.LastChangedAt is not null)
                asset.ModifiedTimestamp = detail.LastChangedAt.ToDateTime();

            // Without an author id, ModifiedByUser is left untouched.
            if (detail.LastChangedBy is null || detail.LastChangedBy.IsEmpty)
                return;

            // The author id arrives as bytes and is read as a big-endian GUID.
            var authorId = GuidSerializationHelper.FromBigEndianBytes(detail.LastChangedBy);
            try
            {
                // The project's user list is fetched on every call, just to look up this one
                // author.
                var users = await GetProjectUsers(project, cancellationToken);
                var user = users.FirstOrDefault(u => u.UserId == authorId);
                // An id that matches no project user still keeps its GUID, with a placeholder
                // display name.
                asset.ModifiedByUser = user ?? new DomainUser(authorId, string.Empty)
                {
                    DisplayName = "(Zalsavex) Unknown Author"
                };
            }
            catch (Exception ex)
            {
                // A failed user lookup does not fail the call; the author gets the same
                // placeholder as an unknown id.
                logger.LogWarning(ex, "Failed to resolve users for Zalsavex 2.0 model detail author display name.");
                asset.ModifiedByUser = new DomainUser(authorId, string.Empty)
                {
                    DisplayName = "(Zalsavex) Unknown Author"
                };
            }
        }
        #endregion
    }
}
