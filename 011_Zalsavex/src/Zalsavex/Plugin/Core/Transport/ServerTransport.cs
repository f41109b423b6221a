/*
 * Implements the transport operations as HTTP calls, building a new caller object on each call and
 * handing it the shared credentials provider, HTTP client factory and logger. Read operations turn
 * each returned serialization model into a domain object. Comments are tagged with the
 * organization of the relation or record they came from and sorted by creation time. A null result
 * from a caller counts as failure: it is logged and turned into an empty collection, an empty
 * result object or null. Comment create, update and delete calls all go through
 * CreateAndSendChangeset. Single and bulk flat scene state queries share one rate limiter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Model;
using Almetia.Core.Serialization;
using Almetia.Core.Serialization.Json.Model;
using Almetia.Domain;
using Almetia.Domain.Hashing;
using Almetia.Domain.Properties;
using Fennonix.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.BackendDiscovery;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Logging;
using Zalsavex.Plugin.Core.Metrics;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Core.Serialization.Binary;
using Zalsavex.Plugin.Core.Serialization.Json.SerializationBinders;
using Zalsavex.Plugin.Core.Serialization.Json.SerializationModels;
using Zalsavex.Plugin.Core.Serialization.Sql;
using Zalsavex.Plugin.Core.Services;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Transport.Rest;
using Zalsavex.Plugin.Core.Transport.Rest.Callers;
using Zalsavex.Plugin.Core.Transport.Rest.Callers.Admin;
using Zalsavex.Plugin.Core.Transport.Rest.Callers.Flow;
using Zalsavex.Plugin.Core.Transport.Rest.Callers.Graphql;
using Zalsavex.Plugin.Core.Transport.Rest.Callers.Project;
using Zalsavex.Plugin.Core.Transport.Rest.Callers.Representation;
using Zalsavex.Plugin.Core.Transport.Rest.Callers.Representation.Generate.V02;
using Zalsavex.Plugin.Core.Transport.Rest.Callers.Representation.Sign;
using Zalsavex.Plugin.Core.Transport.Rest.Callers.Support;
using Zalsavex.Plugin.Core.Transport.Utilities;
using Zalsavex.Plugin.Core.Security;
using Zalsavex.Plugin.Core.Services.Webhooks;
using Newtonsoft.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;
using HttpMethod = System.Net.Http.HttpMethod;
using HttpRequestException = System.Net.Http.HttpRequestException;
using Project = Almetia.Core.Model.Project;
using Almetia.Core.Model.Logging;
using Zalsavex.Plugin.UserInterface.Models;

namespace Zalsavex.Plugin.Core.Transport
{
    /// <inheritdoc cref="ServerTransport"/>
    public sealed partial class ServerTransport : ITransport
    {
        /// <summary>
        /// These dependencies are set once in the constructor and passed into every caller built by
        /// the methods below. The transport itself keeps no per-request state beyond them.
        /// </summary>
        private readonly IUserCredentialsProvider userCredentialsProvider;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly ILogger logger;
        /// <summary>
        /// Resolved once at construction from the host logging settings, so later changes to those
        /// settings are not picked up by this instance.
        /// </summary>
        private readonly string logsDirectory;
        
        /// <summary>
        /// One limiter per transport instance. Both GetFlatSceneState and GetFlatSceneStateBulk run
        /// their queries through it, so whatever limiting it applies covers the two methods
        /// together, not each one separately.
        /// </summary>
        private readonly SimpleRateLimiter flatSceneStateRateLimiter = new();
        private readonly ISubscriptionService subscriptionService;
        private const string ObjectTypesField = "object_types";
        /// <summary>
        /// Sent as the default excluded-fields list in GetAssets whenever the caller passes no list
        /// of its own.
        /// </summary>
        private const string ExcludedPropertiesField = "exclude_fields";
        private const string OrganizationIdField = "organizationId";
        private const string PermissionField = "permission";

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ServerTransport(
            ISubscriptionService subscriptionService,
            IUserCredentialsProvider userCredentialsProvider,
            IHttpClientFactory httpClientFactory,
            PluginHostSettings pluginHostSettings,
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            ILogger<ServerTransport> logger)
        {
            // Each injected dependency goes through ThrowIfNull and the returned value is stored.
            // pluginHostSettings does not go through it; null is instead handled with the
            // null-conditional chain below.
            this.subscriptionService = subscriptionService.ThrowIfNull(nameof(subscriptionService));
            this.userCredentialsProvider = userCredentialsProvider.ThrowIfNull(nameof(userCredentialsProvider));
            this.httpClientFactory = httpClientFactory.ThrowIfNull(nameof(httpClientFactory));
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            this.logger = logger.ThrowIfNull(nameof(logger));

            // If the settings, their LoggingSettings or the LogFileDirectory is null, the system
            // temp path is used. For example, a host with no logging settings ends up using the
            // value of Path.GetTempPath().
            logsDirectory = pluginHostSettings?.LoggingSettings?.LogFileDirectory ?? Path.GetTempPath();
        }

        /// <inheritdoc />
        public Task CreateComment(DomainComment comment, DomainProject project, Guid assetId, Guid? boardId, CancellationToken cancellationToken)
        {
            // Comment content is written to the debug log, so it appears in log output whenever
            // debug level is enabled.
            logger.LogDebug("Create comment: {CommentId}, with content: {Content}.", comment.ObjectId, comment.Content);
            // The single comment is wrapped in a one-element change list with Create type. Passing
            // a non-null list makes CreateAndSendChangeset take the provided-changes branch and
            // not the latest-state branch.
            return CreateAndSendChangeset(new List<DomainChange> { new() { Object = comment, ChangeType = DomainChangeType.Create } }, project, assetId, boardId, cancellationToken);
        }

        /// <inheritdoc />
        public Task UpdateComment(DomainComment comment, DomainProject project, Guid assetId, Guid? boardId, CancellationToken cancellationToken)
        {
            logger.LogDebug("Update comment: {CommentId}, with content: {Content}.", comment.ObjectId, comment.Content);
            // Same path as creation, but the change type is Modify and the board ID is passed
            // through.
            return CreateAndSendChangeset(new List<DomainChange> { new() { Object = comment, ChangeType = DomainChangeType.Modify } }, project, assetId, boardId, cancellationToken);
        }

        /// <inheritdoc />
        public Task DeleteComment(DomainComment comment, DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            logger.LogDebug("Delete comment: {CommentId}, with content: {Content}.", comment.ObjectId, comment.Content);
            // Deletion always passes a null board ID, unlike create and update.
            return CreateAndSendChangeset(new List<DomainChange> { new() { Object = comment, ChangeType = DomainChangeType.Delete } }, project, assetId, null, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<DomainComment>> GetCommentReplies(Guid commentId, DomainProject project, CancellationToken cancellationToken)
        {
            var repliesCaller = new RepliesCaller(logger, httpClientFactory, userCredentialsProvider);
            // A null result is how the caller signals failure here; it is logged and an empty
            // sequence is returned, not null.
            var relations = await repliesCaller.GetRepliesByCommentIdAsync(commentId, project.InstanceBaseAddress, cancellationToken);

            if (relations is null)
            {
                logger.LogError("Failed to get replies for comment with ID: {CommentId}.", commentId);
                return Enumerable.Empty<DomainComment>();
            }

            var comments = new List<DomainComment>();
            foreach (var relation in relations)
            {
                // Relations that hold no Comment objects (for example only other related object
                // types) are skipped entirely.
                if (!relation.Related.OfType<Comment>().Any())
                {
                    continue;
                }

                foreach (var commentData in relation.Related.OfType<Comment>())
                {
                    // Conversion has two steps: serialization model to model object, then model
                    // object to domain object. The cast to DomainComment throws
                    // InvalidCastException if ConvertToDomain yields a different domain type.
                    var modelObject = commentData.ConvertFromSerializationModel();
                    var comment = (DomainComment)modelObject.ConvertToDomain();
                    // The organization is not carried by the comment data itself; it is copied
                    // from the enclosing relation after conversion.
                    comment.Organization = relation.Organization;
                    comments.Add(comment);
                }
            }

            // OrderBy is deferred and stable: sorting happens when the result is enumerated, and
            // comments with equal Created values keep their list order.
            return comments.OrderBy(c => c.Created);
        }

        /// <inheritdoc />
        public async Task<CommentsWithRelations> GetCommentsWithRelations(DomainProject project, Guid assetGuid, IEnumerable<Guid> commentUuids, CancellationToken cancellationToken)
        {
            logger.LogDebug("Fetching comments and broadcasts from instance metadata: {InstanceName}, for asset GUID: {AssetGuid}.",
                project.InstanceName, assetGuid);

            // Takes the asset GUID and an explicit set of comment UUIDs and returns both comments
            // and broadcasts from one request.
            var getCommentsWithRelationsCaller = new GetCommentsWithRelationsCaller(logger, httpClientFactory, userCredentialsProvider);
            var relations = await getCommentsWithRelationsCaller.GetCommentsWithRelations(
                project.InstanceBaseAddress, assetGuid, commentUuids, cancellationToken);

            if (relations == null)
            {
                logger.LogError("Failed to retrieve comments and broadcasts from instance metadata: {InstanceName}, for asset GUID: {AssetGuid}.",
                    project.InstanceName, assetGuid);
                // On failure an empty, default-constructed result is returned, not null, so
                // callers get a usable object.
                return new CommentsWithRelations();
            }

            logger.LogDebug("Relations retrieved from instance metadata: {InstanceName}, for asset GUID: {AssetGuid}.",
                project.InstanceName, assetGuid);

            var comments = new List<DomainComment>();
            var broadcasts = new List<DomainBroadcast>();

            foreach (var relation in relations)
            {
                // The branches are exclusive. If a relation contains comments, any broadcasts in
                // that same relation are not collected. Broadcasts are read only from relations
                // with no comments.
                if (relation.Related.OfType<Comment>().Any())
                {
                    foreach (var commentData in relation.Related.OfType<Comment>())
                    {
                        var modelObject = commentData.ConvertFromSerializationModel();
                        var comment = (DomainComment)modelObject.ConvertToDomain();
                        comment.Organization = relation.Organization;
                        comments.Add(comment);
                    }
                }
                else if (relation.Related.OfType<BroadcastModel>().Any())
                {
                    foreach (var broadcast in relation.Related.OfType<BroadcastModel>())
                    {
                        // EpochSeconds is converted to a string with ToString before being passed
                        // into DomainBroadcast, together with the description and permalink.
                        broadcasts.Add(
                            new DomainBroadcast(
                                broadcast.Description,
                                broadcast.EpochSeconds.ToString(),
                                broadcast.Permalink));
                    }
                }
                else
                {
                    // Logged once for each relation that has neither comments nor broadcasts;
                    // processing continues with the next relation.
                    logger.LogError("No comment or broadcast in relations body, from instance metadata: " +
                                    "{InstanceName}, for asset GUID: {AssetGuid}.", project.InstanceName, assetGuid);
                }
            }

            // Both sequences are sorted lazily when enumerated: comments by creation time,
            // broadcasts by InitialTimestamp.
            return new CommentsWithRelations
            {
                Comments = comments.OrderBy(c => c.Created),
                Broadcasts = broadcasts.OrderBy(b => b.InitialTimestamp),
            };
        }

        /// <inheritdoc />
        public async Task<DomainAssetRelations> GetAssetRelations(DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            logger.LogDebug("Fetching asset relations from instance metadata: {InstanceName}, for asset UUID: {AssetId}.",
                project.InstanceName, assetId);

            var getAssetCaller = new GetAssetRelationsCaller(logger, httpClientFactory, userCredentialsProvider);
            var relations = await getAssetCaller.GetAssetRelations(project.InstanceBaseAddress, assetId, cancellationToken);

            if (relations == null)
            {
                logger.LogError("Failed to fetch asset relations from instance metadata: {InstanceName}, for asset UUID: {AssetId}.",
                    project.InstanceName, assetId);
                // An empty DomainAssetRelations is returned on failure, so the caller cannot tell
                // it apart from an asset with no relations except through the error log.
                return new DomainAssetRelations();
            }

            var assetRelations = relations.ToAssetRelations();

            // The counts split links by the asset's role. A link whose source is the asset counts
            // as a source link, and one whose sink is the asset counts as a sink link. A link with
            // the asset at both ends would count in both.
            logger.LogDebug("Relations retrieved from instance metadata: {InstanceName}, for asset UUID: {AssetId}, containing " +
                            "{SourceLinks} source links, {SinkLinks} sink links, and {Groups} groups.", project.InstanceName,
                            assetId, assetRelations.AssetLinks.Where(l => l.SourceObjectId == assetId).ToList().Count, 
                            assetRelations.AssetLinks.Where(l => l.SinkObjectId == assetId).ToList().Count, 
                            assetRelations.AssetGroups.Count);

            return assetRelations;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<DomainObject>> GetFlatSceneState(DomainProject project, Guid assetId, bool includeProperties, bool includeExternalProperties, CancellationToken cancellationToken)
        {
            // Logging and caller creation happen inside the delegate, so they run only when the
            // rate limiter invokes it. The batch size is read from CurrentValue on each call, so
            // option changes apply to the next query.
            return await flatSceneStateRateLimiter.Invoke(() =>
            {
                logger.LogDebug("Fetching scene state from instance metadata: {InstanceName}, for asset UUID: {AssetId}. " +
                                "Include properties: {IncludeProperties}.", project.InstanceName, assetId, includeProperties);

                var stateCaller = new FlatSceneStateCaller(logger, httpClientFactory, userCredentialsProvider);
                return stateCaller.GetFlatSceneState(project, assetId, includeProperties,
                    includeExternalProperties, coreOptionsMonitor.CurrentValue.SceneQueryBatchSize, cancellationToken);
            }, cancellationToken);
        }
        
        /// <inheritdoc />
        public Task<IEnumerable<DomainObject>> GetFlatSceneState(DomainProject project, Guid assetId, IReadOnlyCollection<Guid> linkedModelIds, bool includeProperties, bool includeExternalProperties, CancellationToken cancellationToken)
        {
            return GetFlatSceneState(project, assetId, includeProperties,
                includeExternalProperties, cancellationToken);
        }

        /// <inheritdoc/>
        public async Task<IEnumerable<DomainObject>> GetFlatSceneStateBulk(DomainProject project, IEnumerable<Guid> assetIds, bool includeProperties,
            bool includeExternalProperties, CancellationToken cancellationToken)
        {
            // Goes through the same limiter as the single-asset query. The asset IDs are joined
            // with ", " for the log, so three IDs appear as one comma-separated string.
            return await flatSceneStateRateLimiter.Invoke(() =>
            {
                logger.LogDebug("Fetching aggregated scene state from instance metadata: {InstanceName}, for asset UUIDs: {AssetIds}. " +
                                "Include properties: {IncludeProperties}.", project.InstanceName, string.Join(", ", assetIds), includeProperties);

                var stateCaller = new FlatSceneStateCaller(logger, httpClientFactory, userCredentialsProvider);
                return stateCaller.GetFlatSceneStateBulk(project, assetIds, includeProperties,
                    includeExternalProperties, coreOptionsMonitor.CurrentValue.SceneQueryBatchSize, cancellationToken);
            }, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<DomainComment>> GetAssetComments(DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            logger.LogDebug("Fetching comments from instance metadata: {InstanceName}, for asset UUID: {AssetId}.",
                project.InstanceName, assetId);

            // The two boolean arguments are fixed to false for this lookup.
            var getCommentsCaller = new GetCommentsCaller(httpClientFactory, userCredentialsProvider, logger);
            var commentsWithRels = await getCommentsCaller.GetCommentsByAssetId(project.InstanceBaseAddress,
                assetId, false, false, cancellationToken);

            if (commentsWithRels == null)
            {
                logger.LogError("Failed to fetch comments from instance metadata: {InstanceName}, for asset UUID: {AssetId}.",
                    project.InstanceName, assetId);
                return Enumerable.Empty<DomainComment>();
            }

            var comments = new List<DomainComment>();
            foreach (var commentWithRels in commentsWithRels)
            {
                // Each record holds one comment, converted the same two-step way as in the
                // relation-based methods. The organization is taken from the record, not from the
                // comment.
                var modelObject = commentWithRels.Comment.ConvertFromSerializationModel();
                var comment = (DomainComment)modelObject.ConvertToDomain();
                comment.Organization = commentWithRels.Organization;
                comments.Add(comment);
            }

            logger.LogDebug("Comments retrieved from instance metadata: {InstanceName}, for asset UUID: {AssetId}.", project.InstanceName, assetId);

            return comments.OrderBy(c => c.Created);
        }

        /// <inheritdoc />
        public async Task<Dictionary<Guid, DomainThreeDModelDynamicAsset>> GetLatestSceneState(DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            logger.LogDebug("Fetching scene state from instance metadata: {InstanceName}, for asset UUID: {AssetId}.",
                project.InstanceName, assetId);

            // The latest changeset ID is fetched first, because the content request reads the
            // state at that specific changeset. A null ID stops the method before any content
            // request is made.
            var changesetId = await TransportUtilities.GetLatestChangesetId(httpClientFactory, userCredentialsProvider, logger, project.InstanceBaseAddress, cancellationToken);

            if (changesetId == null)
            {
                logger.LogError("Failed to retrieve latest changeset ID from instance metadata: {InstanceName}, for asset UUID: {AssetId}.",
                    project.InstanceName, assetId);
                return null;
            }

            var getContentCaller = new GetContentCaller(httpClientFactory, userCredentialsProvider, logger);
            // The state is requested in meters, with deleted-GUID capture taken from the current
            // core options and external properties excluded.
            var modelAsset = await getContentCaller.GetModelAssetFromStateAsJson(project, assetId,
                changesetId.Value, UnitType.Meter, coreOptionsMonitor.CurrentValue.CaptureDeletedGuids, null, includeExternalProperties: false, cancellationToken);

            if (modelAsset == null)
            {
                logger.LogError("Failed to fetch scene state from instance metadata: {InstanceName}, for asset UUID: {AssetId}.",
                    project.InstanceName, assetId);
            }

            logger.LogDebug("Scene state retrieved from instance metadata: {InstanceName}, for asset UUID: {AssetId}.", project.InstanceName, assetId);

            return modelAsset;
        }

        /// <inheritdoc />
        public async Task CreateAndSendChangeset(ICollection<DomainChange> changes, DomainProject project, Guid assetId, Guid? boardId, CancellationToken cancellationToken)
        {
            try
            {
                // A null changes collection selects a different path: the changeset is built from
                // the asset's latest state, not from supplied changes. An empty but non-null
                // collection still goes through conversion.
                if (changes is null)
                {
                    logger.LogInformation("Sending changeset from due to changes being optional.");
                    await SendChangesetFromLatestState(project, assetId, cancellationToken);
                }
                else
                {
                    logger.LogInformation("Sending changeset from provided changes.");
                    await SendChangeset(changes.ConvertToDomainChangeset(), project, assetId, boardId, cancellationToken);
                }
            }
            catch (HttpRequestException ex)
            {
                logger.LogError(ex, "{MethodName}: Connection failed.", nameof(CreateAndSendChangeset));
                throw;
            }
            catch (AuthException ex)
            {
                logger.LogError(ex, "{MethodName}: Token authentication failed.", nameof(CreateAndSendChangeset));
                throw;
            }
        }

        /// <inheritdoc />
        public async Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes, DomainProject project, CancellationToken cancellationToken)
        {
            // Each call gets a new random change ID and no board, then goes to the overload that
            // takes them explicitly.
            var changeId = Guid.NewGuid();
            await CreateAndSendChangesetBulk(changes, changeId, project, null, cancellationToken);
        }

        /// <inheritdoc />
        public async Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes, Guid changeId, DomainProject project, Guid? boardId, CancellationToken cancellationToken)
        {
            // Unlike CreateAndSendChangeset, connection and authentication failures are logged and
            // swallowed here, so the returned task completes normally and the caller gets no
            // failure signal. Other exception types still propagate.
            try
            {
                await SendChangesetBulk(changes.ConvertToDomainChangeset(changeId, boardId), project, cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                logger.LogError(ex, "{MethodName}: Connection failed.", nameof(CreateAndSendChangesetBulk));
            }
            catch (AuthException ex)
            {
                logger.LogError(ex, "{MethodName}: Token authentication failed.", nameof(CreateAndSendChangesetBulk));
            }
        }

        /// <inheritdoc />
        public async Task SendChangeset(DomainChangeset request, DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            var postChangesetCaller = new PostChangesetCaller(logger, httpClientFactory, userCredentialsProvider);
            await postChangesetCaller.SendChangeset(request, project, assetId, cancellationToken);
        }

        /// <inheritdoc />
        public async Task SendChangesetBulk(DomainChangeset request, DomainProject project, CancellationToken cancellationToken)
        {
            logger.LogInformation("Processing bulk changeset requests.");
            var postChangesetCaller = new PostChangesetCaller(logger, httpClientFactory, userCredentialsProvider);
            // Same caller type as the single-asset send, using its bulk method with a true flag.
            await postChangesetCaller.SendChangesetBulk(request, project, true, cancellationToken);
        }

        /// <inheritdoc />
        public async Task SendChangesetBulk(Guid changesetId, string jsonString, DomainProject project, CancellationToken cancellationToken)
        {
            logger.LogInformation("Processing bulk changeset requests.");
            var postChangesetCaller = new PostChangesetCaller(logger, httpClientFactory, userCredentialsProvider);
            // This overload sends an already-serialized JSON string under the given changeset ID,
            // skipping domain-to-changeset conversion.
            await postChangesetCaller.SendChangesetBulk(changesetId, jsonString, project, cancellationToken);
        }

        public Task SendChangesetBulk(Guid changesetId, IReadOnlyList<Entity> entities, DomainProject project,
            Guid modelAssetId, int maxKnownVersion, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("SendChangesetBulk(entities) is for Backend 2.0 only.");
        }

        public Task<int> SendChangesetStream(IEnumerable<(DomainObject Object, bool IsDeleted)> objects,
            DomainProject project, Guid modelAssetId, IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
            Action<int> onBatchSent, int maxKnownVersion, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("SendChangesetStream is for Backend 2.0 only.");
        }

        public Task<IReadOnlyList<DomainObject>> GetModelChanges(DomainProject project, Guid modelAssetId,
            int fromVersion, int? toVersion, CancellationToken cancellationToken)
        {
            return Task.FromResult<IReadOnlyList<DomainObject>>(Array.Empty<DomainObject>());
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<ChangesetMetadata>> GetChangesetsAsync(long projectId, Guid? lastChangesetId, CancellationToken cancellationToken)
        {
            var getChangesetsCaller = new GetAllChangesetsCaller(logger, httpClientFactory, userCredentialsProvider);
            // The result of the caller is returned unchanged, null included.
            var changesets = await getChangesetsCaller.GetAllChangesetsAsync(projectId, lastChangesetId, cancellationToken);

            return changesets;
        }
        
        public async Task<DomainProject> GetProject(string projectName, CancellationToken cancellationToken)
        {
            var getProjectCaller = new GetProjectsCaller(logger, httpClientFactory, userCredentialsProvider);
            // All projects are fetched and filtered on the client by exact, case-sensitive name
            // match. SingleOrDefault returns null when none match, and the ?. then skips
            // conversion. It throws InvalidOperationException when two projects share the name.
            return (await getProjectCaller.GetProjects(cancellationToken)).SingleOrDefault(p => p.Name == projectName)?.ConvertToDomain();
        }
        
        public async Task<DomainProject> GetProject(long projectId, CancellationToken cancellationToken)
        {
            var getProjectCaller = new GetProjectsCaller(logger, httpClientFactory, userCredentialsProvider);
            // Same fetch-all-then-filter approach, keyed by project ID; duplicates would throw in
            // the same way.
            return (await getProjectCaller.GetProjects(cancellationToken)).SingleOrDefault(p => p.ProjectId == projectId)?.ConvertToDomain();
        }
        
        /// <inheritdoc />
        public Task<DomainProject> GetProject(DomainProject project, CancellationToken cancellationToken)
        {
            // Uses only the project's ID, so the result is a fresh copy from the server and not
            // the passed instance.
            return GetProject(project.ProjectId, cancellationToken);
        }
        
        /// <inheritdoc/>
        public Task<IEnumerable<DomainProject>> ListProjects(CancellationToken cancellationToken)
        {
            return GetProjects(cancellationToken, null);
        }

        /// <inheritdoc/>
        public Task<IEnumerable<DomainBoard>> ListBoards(DomainProject project, CancellationToken cancellationToken)
        {
            // Boards are listed by the project's numeric ID alone.
            return GetBoards(project.ProjectId, cancellationToken);
        }

        /// <inheritdoc/>
        public async Task<bool> DeleteProject(DomainProject project, CancellationToken cancellationToken)
        {
            logger.LogDebug("Deleting project {ProjectId}", project.ProjectId);
            var deleteProjectCaller = new DeleteProjectCaller(logger, httpClientFactory, userCredentialsProvider);
            // The boolean result of the delete caller is returned as is.
            return await deleteProjectCaller.DeleteProject(project, cancellationToken);
        }
        
        /// <inheritdoc />
        public async Task<DomainProject> CreateProject(string projectName, Guid? organizationId, Guid? defaultBoardId, CancellationToken cancellationToken)
        {
            try
            {
                // A null project, a connection failure or an authentication failure all lead to a
                // logged error and a null return. Other exceptions propagate.
                var project = await CreateProjectRequest(projectName, organizationId, defaultBoardId, cancellationToken);
                
                if (project is not null)
                {
                    return ProjectConverter.ToDomain(project);
                }

                logger.LogError("Failed to create project with the name: {ProjectName}.", projectName);
            }
            catch (HttpRequestException ex)
            {
                logger.LogError(ex, "{MethodName}: Connection failed.", nameof(CreateProject));
            }
            catch (AuthException ex)
            {
                logger.LogError(ex, "{MethodName}: Token authentication failed.", nameof(CreateProject));
            }

            return null;
        }
        
        /// <inheritdoc/>
        public async Task<DomainProject> CopyProject(DomainProject project, string projectName, Guid? targetOrganizationId, Guid? changesetId, CancellationToken cancellationToken)
        {
            try
            {
                // Copying uses only the source project's ID plus the new name, the optional target
                // organization and the optional changeset. Failures map to null in the same way as
                // CreateProject.
                var copiedProject = await CopyProjectRequest(project.ProjectId, projectName, targetOrganizationId, changesetId, cancellationToken);
                
                if (copiedProject is not null)
                {
                    return ProjectConverter.ToDomain(copiedProject);
                }

                logger.LogError("Failed to copy project with ID: {ProjectId}.", project.ProjectId);
            }
            catch (HttpRequestException ex)
            {
                logger.LogError(ex, "{MethodName}: Connection failed.", nameof(CopyProject));
            }
            catch (AuthException ex)
            {
                logger.LogError(ex, "{MethodName}: Token authentication failed.", nameof(CopyProject));
            }

            return null;
        }

        /// <inheritdoc />
        public async Task<DomainBoard> CreateBoard(string boardName, DomainProject project, CancellationToken cancellationToken)
        {
            try
            {
                // Only HttpRequestException is caught here, so an AuthException from board
                // creation reaches the caller, unlike the project methods.
                var board = await CreateBoardRequest(boardName, project.ProjectId, cancellationToken);
                return board != null ? BoardConverter.ToDomain(board) : null;
            }
            catch (HttpRequestException ex)
            {
                var errorMessage = "Failed to create new board.";
                logger.LogError(ex, "{ErrorMessage}", errorMessage);
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<DomainBoard> CopyBoard(long projectId, Guid boardId, string copyName, Guid? changesetId, CancellationToken cancellationToken)
        {
            try
            {
                // The copy request's result is returned directly, without a converter step, and
                // null is logged as a failed copy.
                var copiedBoard = await CopyBoardRequest(projectId, boardId, copyName, changesetId, cancellationToken);
                if (copiedBoard is not null)
                {
                    return copiedBoard;
                }

                logger.LogError("Failed to copy board {BoardId} in project {ProjectId}.", boardId, projectId);
            }
            catch (HttpRequestException ex)
            {
                logger.LogError(ex, "{MethodName}: Connection failed.", nameof(CopyBoard));
            }
            catch (AuthException ex)
            {
                logger.LogError(ex, "{MethodName}: Token authentication failed.", nameof(CopyBoard));
            }

            return null;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<DomainStaticAsset>> GetStaticAssets(DomainProject project, CancellationToken cancellationToken)
        {
            // Only the static asset type is requested. OfType then keeps just the results that are
            // DomainStaticAsset instances.
            return (await GetAssets(project, new[] { DomainAssetType.StaticAsset }, cancellationToken)).OfType<DomainStaticAsset>();
        }

        public async Task<IEnumerable<DomainThreeDModelDynamicAsset>> GetDynamicAssets(DomainProject project, CancellationToken cancellationToken,
            IEnumerable<string> excludedFields = null)
        {
            // The excluded-fields argument is forwarded as given, so null here leads to the
            // default exclusion inside GetAssets.
            return (await GetAssets(project, DynamicAssetTypes, cancellationToken, excludedFields)).OfType<DomainThreeDModelDynamicAsset>();
        }

        /// <inheritdoc/>
        public async Task<DomainThreeDModelDynamicAsset> GetDynamicAsset(DomainProject project, Guid modelId, CancellationToken cancellationToken)
        {
            // The as cast returns null both when the asset lookup fails and when the asset exists
            // but is not a dynamic model asset.
            return await GetAsset(project, modelId, cancellationToken) as DomainThreeDModelDynamicAsset;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<DomainObject>> GetAssets(DomainProject project, IEnumerable<DomainAssetType> types, CancellationToken cancellationToken, IEnumerable<string> excludedFields = null)
        {
            // The query address is built by plain concatenation, ending with the project ID. For
            // project ID 42 the URI ends with Paths.ProjectArg followed by 42.
            var queryUri = $"{project.InstanceBaseAddress}{Paths.Graphql}{Paths.ProjectArg}{project.ProjectId}";

            // Each requested asset type maps to one GraphQL field name. The set keeps a repeated
            // type from adding its field twice, and types with no mapping here add nothing.
            var graphqlNodes = new HashSet<string>();
            if (types.Contains(DomainAssetType.StaticAsset))
                graphqlNodes.Add(StaticAssetsElementCaller.StaticAssetsField);

            if (types.Contains(DomainAssetType.ThreeDModelDynamic))
                graphqlNodes.Add(ModelAssetsElementCaller.ModelAssetsField);

            if (types.Contains(DomainAssetType.Ifc))
                graphqlNodes.Add(IfcAssetsElementCaller.IfcAssetsField);

            if (types.Contains(DomainAssetType.Ndf))
                graphqlNodes.Add(NdfAssetsElementCaller.NdfAssetsField);

            if (types.Contains(DomainAssetType.NwdModel))
                graphqlNodes.Add(NwdAssetsElementCaller.NwdAssetsField);

            if (types.Contains(DomainAssetType.TwoDModelDynamic))
                graphqlNodes.Add(TwoDModelAssetsElementCaller.ModelAssetsField);

            var getContentCaller = new GetContentCaller(httpClientFactory, userCredentialsProvider, logger);
            // A null list becomes the one-element default exclusion list. A non-null empty list is
            // passed through as given and does not get the default.
            var assets = await getContentCaller.GetAssetsAsync(queryUri, graphqlNodes, excludedFields ?? new[]{ExcludedPropertiesField}, cancellationToken);

            if (assets is null)
            {
                logger.LogError("Failed to fetch assets from instance metadata: {InstanceName}.", project.InstanceName);
                return Enumerable.Empty<DomainObject>();
            }

            logger.LogDebug("Assets retrieved from instance metadata: {InstanceName}.", project.InstanceName);

            var representations = new ConcurrentBag<DomainObject>();
            // Conversion runs in parallel, and ConcurrentBag is used because Add is called from
            // several threads at once. The returned items do not keep the order the server
            // returned them in.
            assets.AsParallel().ForAll(asset => representations.Add(asset.ConvertToDomain()));

            return representations;
        }

        /// <inheritdoc />
        public async Task<DomainObject> GetAsset(DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            logger.LogDebug("Fetching asset from instance metadata: {InstanceName}, for asset UUID: {AssetId}.",
                project.InstanceName, assetId);

            var getContentCaller = new GetContentCaller(httpClientFactory, userCredentialsProvider, logger);
            // A null asset is logged and returned as null, not as an empty object.
            var asset = await getContentCaller.GetAssetAsJson(project, assetId, cancellationToken);

            if (asset == null)
            {
                logger.LogError("Failed to fetch asset from instance metadata: {InstanceName}, for asset UUID: {AssetId}.",
                    project.InstanceName, assetId);
                return null;
            }

            logger.LogDebug("Asset retrieved from instance metadata: {InstanceName}, for asset UUID: {AssetId}, " +
                            "asset type: {ObjectType}.", project.InstanceName, assetId, asset.GetType());

            return asset.ConvertToDomain();
        }


        public async Task<string> GetSignedResourceUrl(string resourceKey, CancellationToken cancellationToken)
        {
            var getArtifactCaller = new GetArtifactCaller(httpClientFactory, userCredentialsProvider, logger);
            // The artifact caller's string result is returned unchanged for the given resource
            // key.
            return await getArtifactCaller.GetArtifactAsync(resourceKey, cancellationToken);
        }

        public async Task<RepresentationBulkResponse> CreateRepresentations(DomainProject project,
            IEnumerable<DomainMimeType> mimeTypes, CancellationToken cancellationToken)
        {
            var generateRepresentationsCallerV02 = new GenerateRepresentationsCallerV02(httpClientFactory, userCredentialsProvider, logger);
            // The V02 caller does the whole request; this method only builds it and forwards the
            // project, MIME types and cancellation token.
            return await generateRepresentationsCallerV02.CreateRepresentationsV02(project, mimeTypes, cancellationToken);
        }
    }
}
