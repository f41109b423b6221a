/*
 * Uploads entity changesets to the gRPC persistence write client, and sends user settings as JSON
 * over HTTP PUT. The bulk path puts every entity into one ApplyChangeset call. The streaming path
 * converts domain objects to entities and packs them into byte-bounded batches on a client stream.
 * It starts a new stream when the entity count or byte limit is reached. A ChangesetStreamSession
 * carries the open call, the pending batch, the counters and the version, and both gRPC paths
 * rethrow RpcException through MapRpcException.
 */
#nullable disable warnings
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport
{
    public sealed partial class ServerTransport2 : ITransport
    {
        /// <summary>
        /// Sends all given entities in a single ApplyChangeset request, with no splitting by size
        /// or count; the assigned version is only logged, not returned.
        /// </summary>
        private async Task SendChangesetBulkAsync(
            DomainProject project,
            Guid assetId,
            IReadOnlyList<Entity> entities,
            int maxKnownVersion,
            CancellationToken cancellationToken)
        {
            // A null or empty list makes no server call at all.
            if (entities == null || entities.Count == 0)
            {
                logger.LogDebug("SendChangesetBulk: no entities to send.");
                return;
            }

            // Checked before ProjectGuid, so a missing asset id is reported first even when both
            // are missing.
            if (assetId == Guid.Empty)
            {
                throw new InvalidOperationException("Backend 2.0 requires a non-empty Zalsavex 2.0 model asset id. Use streaming publish or pass the target model asset id.");
            }

            Guid? projectGuid = project.ProjectGuid;
            if (!projectGuid.HasValue)
            {
                throw new InvalidOperationException("Backend 2.0 requires ProjectGuid. Ensure the project has ProjectGuid set (e.g. from backend 2.0 API).");
            }

            byte[] projectIdBytes = GuidSerializationHelper.ToBigEndianBytes(projectGuid.GetValueOrDefault());
            byte[] modelIdBytes = GuidSerializationHelper.ToBigEndianBytes(assetId);
            var changeset = new Changeset
            {
                ProjectId = ByteString.CopyFrom(projectIdBytes),
                ModelId = ByteString.CopyFrom(modelIdBytes),
                MaxKnownVersion = maxKnownVersion
            };
            // Every entity goes into one message, so the request size grows with the list and is
            // checked only by the server.
            changeset.Changes.Add(entities);

            try
            {
                // CalculateSize is evaluated for this log call whether or not debug logging is
                // enabled.
                logger.LogDebug("SendChangesetBulk: ApplyChangeset total size {Size}.", changeset.CalculateSize());
                var callOptions = new CallOptions(cancellationToken: cancellationToken);
                using (new TimeMeasurement("ApplyChangeset", logger, null, true))
                {
                    var response = await persistenceGrpcClientProvider.GetWriteClient().ApplyChangesetAsync(changeset, callOptions);
                    int version = GetChangesetVersionOrThrow(response, assetId, maxKnownVersion);
                    logger.LogDebug("ApplyChangeset: assigned changeset version {Version}.", version);
                }
            }
            catch (RpcException ex)
            {
                // The mapped exception carries the asset id and the caller's maxKnownVersion for
                // context.
                throw MapRpcException(ex, assetId, maxKnownVersion, cancellationToken);
            }
        }

        /// <summary>
        /// Streams converted entities and returns session.version, which starts at maxKnownVersion.
        /// onBatchSent receives 1 each time a domain object's final entity is written alone or the
        /// watermark object is last, and 0 for other oversized entities.
        /// </summary>
        private async Task<int> SendChangesetStreamAsync(
            DomainProject project,
            Guid modelAssetId,
            IEnumerable<(DomainObject domainObject, bool isLastObject)> objects,
            IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
            int maxKnownVersion,
            Action<int> onBatchSent,
            CancellationToken cancellationToken)
        {
            var session = new ChangesetStreamSession();
            session.modelAssetId = modelAssetId;
            session.onBatchSent = onBatchSent;
            session.transport = this;
            session.modelAssets = modelAssets;

            var options = coreOptionsMonitor.CurrentValue;
            int batchThreshold = options.StreamBatchSizeThresholdBytes2;
            long maxRequestSizeBytes = options.MaxRequestSizeInBytes;
            // A zero or negative MaxChangesCountInSet falls back to DefaultMaxEntitiesPerStream,
            // so the per-stream entity cap is always positive.
            int maxEntitiesPerStream = options.MaxChangesCountInSet > 0 ? options.MaxChangesCountInSet : DefaultMaxEntitiesPerStream;

            Guid? projectGuid = project.ProjectGuid;
            if (!projectGuid.HasValue)
            {
                throw new InvalidOperationException("Backend 2.0 requires ProjectGuid. Ensure the project has ProjectGuid set (e.g. from backend 2.0 API).");
            }

            Guid projectId = projectGuid.GetValueOrDefault();
            if (session.modelAssetId == Guid.Empty)
            {
                throw new InvalidOperationException("Backend 2.0 requires a non-empty Zalsavex 2.0 model asset id.");
            }

            session.projectId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(projectId));
            session.modelId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(session.modelAssetId));
            session.instanceProperties = options.InstanceProperties;
            // Loaded lazily, at most once per call, and only if some object needs it.
            StandardLibraryModel? standardLibraryModel = null;
            session.callOptions = new CallOptions(cancellationToken: cancellationToken);
            session.client = persistenceGrpcClientProvider.GetWriteClient();
            session.call = null;
            session.batch = new ChangesetStream.Types.Batch();
            session.batchSize = 0;
            session.designAppObjectsInCurrentBatch = 0;
            session.streamSize = 0L;
            session.streamEntityCount = 0;
            session.streamHasEntities = false;
            session.sentStream = false;
            session.watermarkIncluded = false;
            session.version = maxKnownVersion;
            // Picks the first model asset that IsWatermarkAsset accepts; with no match, watermark
            // objects are treated as ordinary objects.
            session.watermarkAsset = session.modelAssets?.FirstOrDefault(session.IsWatermarkAsset);

            try
            {
                foreach (var (domainObject, isLastObject) in objects)
                {
                    // The watermark object is the model asset whose ObjectId equals the target
                    // model asset id; it is not converted to entities.
                    bool isWatermarkObject = session.watermarkAsset != null
                        && domainObject is DomainThreeDModelDynamicAsset modelAsset
                        && modelAsset.IsModel
                        && modelAsset.ObjectId == session.modelAssetId;

                    if (isWatermarkObject)
                    {
                        if (!session.watermarkIncluded)
                        {
                            await session.EnsureChangesetStreamOpen().ConfigureAwait(false);
                            await session.EnsureWatermarkIncluded().ConfigureAwait(false);
                        }

                        if (isLastObject)
                        {
                            // Progress is still reported when the skipped watermark object is the
                            // last item, so callers counting completions are not left one short.
                            session.onBatchSent?.Invoke(1);
                        }

                        continue;
                    }

                    // HasValue shows the result is cached in a nullable local; later objects reuse
                    // it.
                    if (NeedsStandardLibrary(domainObject) && !standardLibraryModel.HasValue)
                    {
                        standardLibraryModel = await standardLibraryService.GetLibraryModelAsync(cancellationToken).ConfigureAwait(false);
                    }

                    // One domain object can expand into several entities, each sized and batched
                    // on its own.
                    IReadOnlyList<Entity> nodes = DomainToGrpcChangesetConverter.ToEntities(domainObject, session.modelAssetId, session.modelAssets, session.instanceProperties, standardLibraryModel);
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        Entity primaryNode = nodes[i];
                        bool isLastEntity = i == nodes.Count - 1;
                        int valueSize = primaryNode.CalculateSize();

                        // Rollover happens only when the current stream already holds entities, so
                        // an oversized first entity still gets a stream. Example: limit 1000
                        // bytes, streamSize 900, entity 200 gives 1100 > 1000, so the stream is
                        // completed before adding.
                        if (session.streamHasEntities && session.streamEntityCount >= maxEntitiesPerStream)
                        {
                            logger.LogInformation("Changeset stream entity count {EntityCount:N0} reached the max {MaxEntities:N0}. Starting the next stream.", session.streamEntityCount, maxEntitiesPerStream);
                            await session.CompleteChangesetStream().ConfigureAwait(false);
                        }
                        else if (session.streamHasEntities && session.streamSize + valueSize > maxRequestSizeBytes)
                        {
                            logger.LogInformation("Changeset stream size {StreamSizeBytes:N0} bytes reached the max {MaxBytes:N0} bytes. Starting the next stream.", session.streamSize, maxRequestSizeBytes);
                            await session.CompleteChangesetStream().ConfigureAwait(false);
                        }

                        // Only logged; the entity is still sent, alone in a fresh stream because
                        // of the rollover above.
                        if (valueSize > maxRequestSizeBytes)
                        {
                            logger.LogWarning("Entity size {EntitySizeBytes:N0} exceeds the max {MaxBytes:N0}. Sending the entity alone.", valueSize, maxRequestSizeBytes);
                        }

                        // Reopens a stream after a rollover and makes sure the watermark is
                        // written into it before any entity.
                        await session.EnsureChangesetStreamOpen().ConfigureAwait(false);
                        await session.EnsureWatermarkIncluded().ConfigureAwait(false);

                        AsyncClientStreamingCall<ChangesetStream, ChangesetResponse> call = session.call;
                        if (call == null)
                        {
                            throw new InvalidOperationException("The changeset stream is not open.");
                        }

                        // An entity at or above the batch threshold is written as its own batch.
                        // The pending batch is flushed first so the order of entities on the wire
                        // matches input order.
                        if (valueSize >= batchThreshold)
                        {
                            await session.SendChangesBatch().ConfigureAwait(false);
                            var singleBatch = new ChangesetStream.Types.Batch();
                            singleBatch.Changes.Add(primaryNode);
                            await call.RequestStream.WriteAsync(new ChangesetStream { Batch = singleBatch }).ConfigureAwait(false);
                            session.onBatchSent?.Invoke(isLastEntity ? 1 : 0);
                        }
                        else
                        {
                            // Example: threshold 100, batchSize 70, entity 40 gives 110 >= 100, so
                            // the pending batch is sent and the entity starts the next one.
                            if (valueSize + session.batchSize >= batchThreshold)
                            {
                                await session.SendChangesBatch().ConfigureAwait(false);
                            }

                            if (isLastEntity)
                            {
                                // Counts a domain object only when its final entity enters the
                                // batch, so objects split over several batches are counted once.
                                session.designAppObjectsInCurrentBatch++;
                            }

                            session.batch.Changes.Add(primaryNode);
                            session.batchSize += valueSize;
                        }

                        // Both the single-entity path and the batched path add to the stream
                        // totals used by the rollover checks.
                        session.streamSize += valueSize;
                        session.streamEntityCount++;
                        session.streamHasEntities = true;
                    }
                }

                // Completes the last open stream. If no stream was ever completed, an empty stream
                // is opened and completed, so an empty object sequence still makes a server call.
                if (session.call != null)
                {
                    await session.CompleteChangesetStream().ConfigureAwait(false);
                }
                else if (!session.sentStream)
                {
                    await session.EnsureChangesetStreamOpen().ConfigureAwait(false);
                    await session.CompleteChangesetStream().ConfigureAwait(false);
                }

                // Holds maxKnownVersion unless the session updated it while completing streams.
                return session.version;
            }
            catch (RpcException ex)
            {
                // Passes the version reached so far, which may be past maxKnownVersion if earlier
                // streams succeeded.
                throw MapRpcException(ex, session.modelAssetId, session.version, cancellationToken);
            }
            finally
            {
                // Disposes an open call on every exit, including failures in the middle of a
                // stream.
                session.call?.Dispose();
            }
        }

        /// <summary>
        /// Wraps the settings in UserSettingsRequest.PropertyBlob and PUTs them as JSON to the user
        /// settings endpoint.
        /// </summary>
        public async Task PublishUserSettingsAsync(UserSettings settings, CancellationToken cancellationToken)
        {
            var relativeUrl = "/v1/user/settings";
            try
            {
                string body = V2Json.Serialize<UserSettingsRequest>(new UserSettingsRequest
                {
                    PropertyBlob = settings
                });
                // The status code is logged; this method does not check it for success.
                HttpResponseMessage result = await PutJsonHttp(relativeUrl, body, cancellationToken);
                logger.LogInformation("Send user settings: {StatusCode} Url: {Url}", result.StatusCode, relativeUrl);
            }
            catch (HttpRequestException ex)
            {
                string message = "Failed to send user settings. Url: " + relativeUrl;
                logger.LogError(ex, "{ErrorMessage}", message);
                // Only HttpRequestException is wrapped; other exceptions, including cancellation,
                // pass through unchanged.
                throw new PublishUserSettingsException(ex.Message, ex);
            }
        }
    }
}
