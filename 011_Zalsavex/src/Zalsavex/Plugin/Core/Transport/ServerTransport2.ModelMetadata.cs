/*
 * Resolves author and timestamp metadata for projects and models, and streams batches of domain
 * changes to the Persistence gRPC service. Project author strings that parse as GUIDs are swapped
 * for organization user names, and ModelDetail responses are copied onto model assets, either for
 * many models at once or for a single one. ApplyChangesetStream opens a client-streaming call
 * lazily, writes a header, batches of changes and a footer, then reads the assigned changeset
 * version back onto the watermark asset. The two nested classes hold the shared queue and visited
 * set of a flat scene reconstruction, and the inputs of one model query in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Grpc;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport
{
    public sealed partial class ServerTransport2 : ITransport
    {
        private static readonly string JsonContent = MediaTypeNames.Application.Json;
        /// <summary>
        /// Subtracted from the modified timestamp to fill the created slot, so created always sorts
        /// just before modified: a LastChangedAt of 10:00:05 yields a created time of 10:00:03.
        /// </summary>
        private static readonly TimeSpan MirroredCreatedTimestampSkew = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Replaces <see cref="DomainProject.CreatedBy"/> / <see cref="DomainProject.ModifiedBy"/> when the API returns user GUIDs.
        /// </summary>
        private async Task EnrichProjectAuthorDisplayNamesAsync(
            IEnumerable<DomainProject> projects,
            Guid? organizationId,
            CancellationToken cancellationToken)
        {
            // Reuses the caller's list when it is already an IList, so the projects updated below
            // are the caller's instances and the sequence is enumerated only once.
            var projectList = projects as IList<DomainProject> ?? projects.ToList();
            if (projectList.Count == 0)
            {
                return;
            }

            // An explicit organization id wins; otherwise the first project carrying a non-null,
            // non-empty OrganizationId supplies it, so mixed-organization lists are resolved
            // against that first organization only.
            var orgId = organizationId
                        ?? projectList.Select(p => p.OrganizationId)
                            .FirstOrDefault(id => id.HasValue && id.Value != Guid.Empty);

            // Without an organization the user directory cannot be queried, so every author string
            // stays as it was.
            if (orgId is null || orgId.Value == Guid.Empty)
            {
                return;
            }

            // Skips the network call for user lookup entirely when no CreatedBy or ModifiedBy
            // value parses as a GUID.
            if (!projectList.Any(p => LooksLikeUserGuid(p.CreatedBy) || LooksLikeUserGuid(p.ModifiedBy)))
            {
                return;
            }

            IReadOnlyDictionary<Guid, DomainUser> usersById;
            try
            {
                var users = await GetOrganizationUsers(orgId.Value, cancellationToken).ConfigureAwait(false);
                // Grouping first keeps the first user per UserId, so a duplicated user in the
                // response cannot make ToDictionary throw.
                usersById = users
                    .GroupBy(u => u.UserId)
                    .ToDictionary(g => g.Key, g => g.First());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure other than cancellation is logged and leaves every name unchanged;
                // cancellation still propagates to the caller.
                logger.LogWarning(ex, "Failed to resolve organization users for Zalsavex 2.0 project author display names.");
                return;
            }

            foreach (var project in projectList)
            {
                // A null result (not a GUID, unknown user, or no usable name) keeps the original
                // string.
                project.CreatedBy = ResolveGuidAuthorDisplayName(project.CreatedBy, usersById) ?? project.CreatedBy;
                // When ModifiedBy is null it falls back to the already resolved CreatedBy, so a
                // project with only a creator GUID ends up with the same display name in both
                // fields.
                project.ModifiedBy = ResolveGuidAuthorDisplayName(project.ModifiedBy, usersById)
                                     ?? project.ModifiedBy
                                     ?? project.CreatedBy;
            }
        }

        /// <summary>
        /// Any format accepted by Guid.TryParse counts, including braced or hyphen-free forms; null
        /// and whitespace never do.
        /// </summary>
        private static bool LooksLikeUserGuid(string? value)
        {
            return !string.IsNullOrWhiteSpace(value)
                   && Guid.TryParse(value, out _);
        }

        /// <summary>
        /// Picks the first non-blank of DisplayName, FullName and Email; returns null when the
        /// string is not a GUID, the user is not in the map, or all three are blank, which callers
        /// treat as "keep the original".
        /// </summary>
        private static string? ResolveGuidAuthorDisplayName(string? author, IReadOnlyDictionary<Guid, DomainUser> usersById)
        {
            if (!Guid.TryParse(author, out var userId))
            {
                return null;
            }

            if (!usersById.TryGetValue(userId, out var user))
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(user.DisplayName))
            {
                return user.DisplayName;
            }

            if (!string.IsNullOrWhiteSpace(user.FullName))
            {
                return user.FullName;
            }

            return string.IsNullOrWhiteSpace(user.Email) ? null : user.Email;
        }

        /// <summary>
        /// Timestamps are applied only when LastChangedAt is present and authors only when
        /// LastChangedBy holds bytes, so either part can be set without the other.
        /// </summary>
        private static void ApplyModelDetailMetadata(
            DomainThreeDModelDynamicAsset asset,
            ModelDetailResponse detail,
            IReadOnlyDictionary<Guid, DomainUser> usersById)
        {
            if (detail.LastChangedAt != null)
            {
                var modifiedTimestamp = detail.LastChangedAt.ToDateTime();
                asset.ModifiedTimestamp = modifiedTimestamp;

                // The API exposes only the revision modified timestamp; mirror it into the legacy created slot.
                asset.CreatedTimestamp = modifiedTimestamp - MirroredCreatedTimestampSkew;
            }

            // Null or empty author bytes leave both user fields untouched, while any timestamps
            // set above remain.
            if (detail.LastChangedBy is not { IsEmpty: false })
            {
                return;
            }

            // The id bytes are read in big-endian order, so they must not be parsed with the Guid
            // byte-array constructor, which uses a different byte order.
            var authorId = GuidSerializationHelper.FromBigEndianBytes(detail.LastChangedBy);
            var author = ResolveAuthorUser(authorId, usersById);
            asset.ModifiedByUser = author;
            // Only the last changer is known, so the same user object is used for both creator and
            // modifier.
            asset.CreatedByUser = author;
        }

        private static DomainUser ResolveAuthorUser(Guid authorId, IReadOnlyDictionary<Guid, DomainUser> usersById)
        {
            if (usersById.TryGetValue(authorId, out var user))
            {
                return user;
            }

            // Unknown ids still get a user carrying the real id, so author fields are never null
            // after a non-empty LastChangedBy.
            return new DomainUser(authorId, string.Empty)
            {
                DisplayName = "(Zalsavex) Unknown Author",
            };
        }

        /// <summary>
        /// Sends all model ids in a single request and returns responses in stream order, without
        /// matching them to the input models. A user cancellation surfacing as an RpcException
        /// becomes an OperationCanceledException; any other failure is logged and yields an empty
        /// list, so callers must treat metadata as optional.
        /// </summary>
        private async Task<IReadOnlyList<ModelDetailResponse>> TryGetModelDetailsAsync(
            Persistence.PersistenceClient client,
            CallOptions callOptions,
            IReadOnlyList<Model> models,
            CancellationToken cancellationToken)
        {
            try
            {
                var request = new ModelDetailRequest();
                request.ModelIds.AddRange(models.Select(m => m.ModelId));

                var results = new List<ModelDetailResponse>();
                using var call = client.ModelDetail(request, callOptions);
                await foreach (var detail in call.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                {
                    results.Add(detail);
                }

                return results;
            }
            catch (RpcException rpc) when (IsGrpcUserCancellation(rpc, cancellationToken))
            {
                // Rethrowing as OperationCanceledException lets the cancellation pass the catch
                // filter below instead of being logged as a metadata failure.
                throw new OperationCanceledException(rpc.Status.Detail, rpc, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Failed to load Zalsavex 2.0 ModelDetail metadata.");
                return Array.Empty<ModelDetailResponse>();
            }
        }

        /// <summary>
        /// Holds state shared across one reconstruction walk: the scene being built, the ids
        /// already seen and the ids still waiting to be processed.
        /// </summary>
        private sealed class FlatSceneReconstructSession
        {
            public FlatSceneReconstructSession(Persistence.PersistenceClient client, CallOptions callOptions)
            {
                Client = ValidationExtensions.ThrowIfNull(client, nameof(client));
                CallOptions = callOptions;
            }

            public Persistence.PersistenceClient Client { get; }
            public CallOptions CallOptions { get; }
            public FlatSceneBuilder Scene { get; } = new FlatSceneBuilder();
            public HashSet<Guid> VisitedModelIds { get; } = new();
            public Queue<Guid> PendingModels { get; } = new();
            /// <summary>
            /// Defaults come from ComponentsParser but are settable, so one session can narrow or
            /// widen the component filters.
            /// </summary>
            public IReadOnlyList<int> WhereAnyComponents { get; set; } = ComponentsParser.FlatSceneReconstructWhereAnyComponentTypeTags;
            public IReadOnlyList<int> SelectComponents { get; set; } = ComponentsParser.FlatSceneReconstructSelectComponentTypeTags;

            public void EnqueueModel(Guid modelId)
            {
                // HashSet.Add returns false for a repeat, so each model id is queued at most once,
                // even if models reference each other in a cycle.
                if (VisitedModelIds.Add(modelId))
                {
                    PendingModels.Enqueue(modelId);
                }
            }
        }

        /// <summary>
        /// Immutable inputs for querying one model; model and shallow asset are required, while a
        /// null version or parent means none was given.
        /// </summary>
        private sealed class FlatSceneModelQuery
        {
            public FlatSceneModelQuery(
                Model model,
                DomainThreeDModelDynamicAsset shallowAsset,
                int? asOfChangesetVersion = null,
                Guid? parentId = null)
            {
                Model = ValidationExtensions.ThrowIfNull(model, nameof(model));
                ShallowAsset = ValidationExtensions.ThrowIfNull(shallowAsset, nameof(shallowAsset));
                AsOfChangesetVersion = asOfChangesetVersion;
                ParentId = parentId;
            }

            public Model Model { get; }
            public DomainThreeDModelDynamicAsset ShallowAsset { get; }
            public int? AsOfChangesetVersion { get; }
            public Guid? ParentId { get; }
        }

        /// <summary>
        /// Unlike the static overload, only author data is applied, and it is resolved through the
        /// project; timestamps are not touched.
        /// </summary>
        private async Task ApplyModelDetailMetadataAsync(
            DomainThreeDModelDynamicAsset asset,
            ModelDetailResponse detail,
            DomainProject project,
            CancellationToken cancellationToken)
        {
            if (detail.LastChangedBy is not { IsEmpty: false })
            {
                return;
            }

            await ApplyAuthorMetadataAsync(asset, detail.LastChangedBy, project, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Requests a single id and skips any streamed response for another model; if none matches,
        /// it throws InvalidOperationException rather than returning a default, and RPC errors are
        /// not caught.
        /// </summary>
        private static async Task<ModelDetailResponse> TryGetModelDetail(
            Persistence.PersistenceClient client,
            CallOptions callOptions,
            Guid modelId,
            CancellationToken cancellationToken)
        {
            var request = new ModelDetailRequest();
            request.ModelIds.Add(modelId.ToByteString());

            using var call = client.ModelDetail(request, callOptions);
            await foreach (var detail in call.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                if (detail.ModelId is { IsEmpty: false } && detail.ModelId.ToGuid() == modelId)
                {
                    return detail;
                }
            }

            throw new InvalidOperationException($"ModelDetail stream ended without a response for model {modelId:D}.");
        }

        private async Task ApplyChangesetStream(
            Guid projectId,
            Guid modelAssetId,
            bool instanceProperties,
            IEnumerable<DomainChange> changes,
            Action<long, long>? onProgressCallback,
            Action<int>? onBatchSent,
            CancellationToken cancellationToken)
        {
            ValidationExtensions.ThrowIfNull(changes, nameof(changes));
            // Opens the client and call options once; both are captured by the local functions
            // below.
            var (client, callOptions, _) = OpenChannel();

            // Materialized so the Count in the progress callback does not re-enumerate the source;
            // an empty set returns before any call is opened.
            changes = changes.ToArray();
            if (!changes.Any())
            {
                return;
            }

            var batch = new ChangesetStream.Types.Batch();
            var batchSize = 0;
            // The limit is checked only after a whole change is added, so a batch can overshoot:
            // at 14 entries, a change contributing 3 entity changes sends 17.
            const int batchSizeMax = 15;

            // Starts at -1 and is passed as the previous version when the response is read.
            var version = -1;
            long streamSize = 0;
            var streamEntityCount = 0;
            var streamHasEntities = false;
            var sentStream = false;
            AsyncClientStreamingCall<ChangesetStream, ChangesetResponse>? call = null;
            var watermarkIncluded = false;
            // The matching model asset with a CommonTopLevelAsset receives the changeset version
            // assigned by the server after the stream completes.
            var watermarkAsset = this.GetModelAssetById(modelAssetId)?
                .FirstOrDefault(a => a.IsModel && a.ObjectId == modelAssetId && a.ExternalProperties?.CommonTopLevelAsset != null);

            // Opens the call lazily and exactly once, writing the Header as the first message so
            // every batch follows it on the same stream.
            async Task EnsureOpenCallAsync()
            {
                if (call != null)
                {
                    return;
                }

                call = client.ApplyChangesetStream(callOptions);

                var header = new ChangesetStream.Types.Header();
                await call.RequestStream
                    .WriteAsync(new ChangesetStream { Header = header })
                    .ConfigureAwait(false);

                logger.LogDebug("ApplyChangesetStream content initialized. Header set.");
            }

            async Task StoreBatchAsync()
            {
                await EnsureOpenCallAsync().ConfigureAwait(false);

                // A clone is sent because the shared batch is cleared and reused right after the
                // write.
                await call!.RequestStream
                    .WriteAsync(new ChangesetStream
                    {
                        Batch = batch.Clone()
                    })
                    .ConfigureAwait(false);

                logger.LogDebug("ApplyChangesetStream content batch of {BatchSize} sent to server.", batchSize);
                onBatchSent?.Invoke(batchSize);

                streamHasEntities = true;
                streamEntityCount += batchSize;
                batchSize = 0;
                batch.Changes.Clear();
                batch.EntityCustomProperties.Clear();
            }

            // A no-op without an open call; otherwise it flushes the remaining batch (possibly
            // empty), writes the Footer and completes the request side before awaiting the
            // response.
            async Task StoreStreamAsync()
            {
                if (call is null)
                {
                    return;
                }

                await StoreBatchAsync().ConfigureAwait(false);

                await call.RequestStream
                    .WriteAsync(new ChangesetStream { Footer = new ChangesetStream.Types.Footer() })
                    .ConfigureAwait(false);
                await call.RequestStream.CompleteAsync().ConfigureAwait(false);

                var previousVersion = version;
                var sentStreamSize = streamSize;
                var sentEntityCount = streamEntityCount;
                // The call is detached before awaiting its response, so a later
                // EnsureOpenCallAsync would start a fresh stream with its own header.
                var completedCall = call;
                call = null;

                try
                {
                    // Throws through GetChangesetVersionOrThrow when no valid version comes back;
                    // the finally block still disposes the call and resets the counters.
                    version = GetChangesetVersionOrThrow(await completedCall.ResponseAsync.ConfigureAwait(false), modelAssetId, previousVersion);

                    if (watermarkAsset?.ExternalProperties?.CommonTopLevelAsset is { } commonTopLevelAsset)
                    {
                        commonTopLevelAsset.ChangesetVersion = version;
                    }

                    sentStream = true;
                    logger.LogDebug(
                        "ApplyChangesetStream assigned changeset version {Version}. Stream size {StreamSizeBytes:N0} bytes. Entity count {EntityCount:N0}.",
                        version,
                        sentStreamSize,
                        sentEntityCount);
                }
                finally
                {
                    completedCall.Dispose();
                    streamSize = 0;
                    streamEntityCount = 0;
                    streamHasEntities = false;
                    watermarkIncluded = false;
                }
            }

            // Model assets are loaded only when instance properties are requested, and are then
            // reused for every change.
            var modelAssets = instanceProperties ? this.GetModelAssetById(modelAssetId) : null;
            var designAppObjectsInCurrentBatch = 0;
            foreach (var change in changes)
            {
                // Create semantic type changes
                if (change.Object.TryGetApiChanges(out var entityChanges))
                {
                    foreach (var entityChange in entityChanges)
                    {
                        batch.Changes.Add(entityChange);
                        batchSize++;
                    }
                }

                // Create instance change sequence
                if (instanceProperties && modelAssets != null)
                {
                    // Instance changes are produced only for objects that have a model view.
                    var modelView = this.GetModelViewByChildModelViewObjectId(change.Object.ObjectId);
                    if (modelView != null)
                    {
                        if (change.InstanceProperties != null && modelView != null)
                        {
                            var instanceChange = change.InstanceProperties.ToApiChange(this, modelAssets, modelAssetId, modelView, addDefaults: true);
                            if (instanceChange != null)
                            {
                                batch.Changes.Add(instanceChange);
                                batchSize++;
                            }
                        }
                    }
                }

                if (change.Object is DomainThreeDModelDynamicDesignAppAsset)
                {
                    designAppObjectsInCurrentBatch++;
                }

                var fileChangeNeedsStandardLibrary = NeedsStandardLibrary(change.Object);

                // The current change's entries are added before this check, so they go out in the
                // same flush; the design-app counter restarts after each flush triggered here.
                if (batchSize >= batchSizeMax || (fileChangeNeedsStandardLibrary && designAppObjectsInCurrentBatch > 0))
                {
                    await StoreBatchAsync().ConfigureAwait(false);
                    designAppObjectsInCurrentBatch = 0;
                }

                // Reports one step per change against the total count of changes, not per entity
                // change.
                onProgressCallback?.Invoke(1, changes.Count());
            }

            // Guarantees a call exists even when no batch reached the limit, so the final flush,
            // footer and version read always happen.
            await EnsureOpenCallAsync().ConfigureAwait(false);
            await StoreStreamAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the changeset version of the matching model asset, or 0 when none is known.
        /// </summary>
        private static int ResolveMaxKnownVersion(
            Guid modelAssetId,
            IEnumerable<DomainThreeDModelDynamicAsset> modelAssets)
        {
            // A null collection counts as no known version.
            if (modelAssets == null)
            {
                return 0;
            }

            // The first matching model asset decides; later duplicates with the same id are
            // ignored.
            foreach (var a in modelAssets)
            {
                if (a.IsModel && a.ObjectId == modelAssetId)
                {
                    return a.ChangesetVersion;
                }
            }

            return 0;
        }
    }
}
