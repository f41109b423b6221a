/*
 * Implements the transport contract over a REST API: each public member builds a path relative to
 * the configured API endpoint, sends it through one of four HTTP helpers, and turns the JSON reply
 * into domain objects through a chain of serializer and converter calls. Every request passes
 * through CreateRequest, which gzips any JSON body, and then through EnsureSuccessStatusCode,
 * which reports success or payment-required results to the subscription service when the request
 * carries an organization id. Writes go out as changesets; comment edits are wrapped into
 * single-change changesets, and a failed bulk send leaves its body as a file in the log directory.
 * Both flat-scene-state reads share one rate limiter, and some reads log and return an empty
 * result on failure while others let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Model;
using Almetia.Core.Serialization.Json.REST;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.AccountManagement.Common.Model;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Services;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;

namespace Zalsavex.Plugin.Core.Transport
{
    /// <summary>
    /// Holds no per-call state except the shared rate limiter, so one instance can serve several
    /// calls; options are re-read through the monitor on every request.
    /// </summary>
    public sealed class ServerTransport : ITransport
    {
        /// <summary>
        /// Query key for GetAssets, repeated once per requested type: two asset types give two
        /// object_types pairs with the same key.
        /// </summary>
        private const string ObjectTypesField = "object_types";
        /// <summary>
        /// Query key for GetAssets, repeated once per excluded field name after ToLowerCamelCase is
        /// applied to it.
        /// </summary>
        private const string ExcludedPropertiesField = "exclude_fields";
        /// <summary>
        /// Query key carrying an organization id, used by GetOrganizationProjects and
        /// CreateProjectRequest.
        /// </summary>
        private const string OrganizationIdField = "organizationId";
        /// <summary>
        /// Query key for the permission filter; project listing sends one value, and the
        /// authorization checks repeat it once per permission asked about.
        /// </summary>
        private const string PermissionField = "permission";

        /// <summary>
        /// Type list that GetDynamicAssets passes to GetAssets, so its query holds one object_types
        /// entry per element, here exactly one.
        /// </summary>
        private static readonly DomainAssetType[] DynamicAssetTypes =
        [
            DomainAssetType.ThreeDModelDynamicAsset,
        ];

        /// <summary>
        /// Shape of one entry in the relations reply; the endpoint returns a list and
        /// GetAssetRelations keeps only the entry whose AssetId matches the id it asked for.
        /// </summary>
        private sealed class AssetRelationsResponse
        {
            public Guid AssetId { get; set; }
            /// <summary>
            /// Starts as an empty list, so an entry built without instance ids still hands
            /// DomainAssetRelations a list, not null.
            /// </summary>
            public List<Guid> InstanceIds { get; set; } = new List<Guid>();
            public List<Guid> BoardIds { get; set; } = new List<Guid>();
        }

        private readonly IUserCredentialsProvider userCredentialsProvider;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger logger;
        /// <summary>
        /// Folder that StoreFailedRequest writes failed bulk bodies to; an empty value disables
        /// that storing.
        /// </summary>
        private readonly string logsDirectory;
        /// <summary>
        /// Read through CurrentValue at each request, so a changed ApiEndpoint or
        /// MaxRequestSizeInBytes applies to the next call without recreating this transport.
        /// </summary>
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        /// <summary>
        /// Receives success and payment-required notifications from EnsureSuccessStatusCode for
        /// requests that carry an organization id.
        /// </summary>
        private readonly ISubscriptionService subscriptionService;
        /// <summary>
        /// One limiter shared by both GetFlatSceneState overloads and GetFlatSceneStateBulk, so
        /// single and bulk scene reads of this instance go through the same limiter.
        /// </summary>
        private readonly SimpleRateLimiter flatSceneStateRateLimiter = new SimpleRateLimiter();

        public ServerTransport(
            ISubscriptionService subscriptionService,
            IUserCredentialsProvider userCredentialsProvider,
            IHttpClientFactory httpClientFactory,
            PluginHostSettings pluginHostSettings,
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            ILogger<ServerTransport> logger)
        {
            this.subscriptionService = subscriptionService.ThrowIfNull(nameof(subscriptionService));
            this.userCredentialsProvider = userCredentialsProvider.ThrowIfNull(nameof(userCredentialsProvider));
            this.httpClientFactory = httpClientFactory.ThrowIfNull(nameof(httpClientFactory));
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            this.logger = logger.ThrowIfNull(nameof(logger));
            // Host settings are optional here; a null settings object, null logging settings or
            // null directory all fall back to the system temp folder.
            this.logsDirectory = pluginHostSettings?.LoggingSettings?.LogFileDirectory ?? Path.GetTempPath();
        }

        /// <summary>
        /// Wraps the comment in one Create change and sends it through CreateAndSendChangeset,
        /// which returns without sending when nobody is logged in.
        /// </summary>
        public Task CreateComment(
            DomainComment comment,
            DomainProject project,
            Guid assetId,
            Guid? boardId,
            CancellationToken cancellationToken)
        {
            // Writes the full comment text into the debug log.
            logger.LogDebug("Create comment: {CommentId}, with content: {Content}.", comment.ObjectId, comment.Content);

            var change = new DomainChange { Object = comment, ChangeType = DomainChangeType.Create };
            return CreateAndSendChangeset([change], project, assetId, boardId, cancellationToken);
        }

        /// <summary>
        /// Same path as CreateComment, but the single change is marked Modify.
        /// </summary>
        public Task UpdateComment(
            DomainComment comment,
            DomainProject project,
            Guid assetId,
            Guid? boardId,
            CancellationToken cancellationToken)
        {
            logger.LogDebug("Update comment: {CommentId}, with content: {Content}.", comment.ObjectId, comment.Content);

            var change = new DomainChange { Object = comment, ChangeType = DomainChangeType.Modify };
            return CreateAndSendChangeset([change], project, assetId, boardId, cancellationToken);
        }

        /// <summary>
        /// Same path as CreateComment with a Delete change; no board id is passed, so the changeset
        /// goes out with BoardId null.
        /// </summary>
        public Task DeleteComment(DomainComment comment, DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            logger.LogDebug("Delete comment: {CommentId}, with content: {Content}.", comment.ObjectId, comment.Content);

            var change = new DomainChange { Object = comment, ChangeType = DomainChangeType.Delete };
            return CreateAndSendChangeset([change], project, assetId, null, cancellationToken);
        }

        /// <summary>
        /// Any exception from the request or the parsing is logged and the method returns an empty
        /// sequence, so callers cannot tell a failure from a comment that has no replies.
        /// </summary>
        public async Task<IEnumerable<DomainComment>> GetCommentReplies(Guid commentId, DomainProject project, CancellationToken cancellationToken)
        {
            try
            {
                // The inner await sends the request and checks the status; the outer await reads
                // the body and deserializes it into comment models.
                var almetiaComments = await (await GetHttp($"/v1/projects/{project.ProjectId}/comments/{commentId}/replies", cancellationToken))
                    .ParseResponse().TransformAsync(s => AlmetiaJsonSerializer.Deserialize<List<Almetia.Core.Serialization.Json.Model.Comment>>(s!))!;

                // This query is deferred: the conversions run when the caller enumerates the
                // result, outside the try block, and items that convert to neither an
                // AlmetiaComment nor a domain comment are dropped.
                return almetiaComments
                    .Select(c => PluginAlmetiaObjectConverter.ConvertFromJson(c) as AlmetiaComment)
                    .Where(c => c is not null)
                    .Select(c => CommentConverter.ToDomain(c!)!)
                    .Where(c => c is not null);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to get comment replies.");
            }

            return [];
        }

        /// <summary>
        /// Loads an asset's comments with their instance and board links; on any failure it logs
        /// and returns CommentsWithRelations.Empty, which does not carry the requested asset id.
        /// </summary>
        public async Task<CommentsWithRelations> GetCommentsWithRelations(
            DomainProject project,
            Guid assetGuid,
            IEnumerable<Guid>? commentUuids,
            CancellationToken cancellationToken)
        {
            try
            {
                // A filter is sent only when ids are given: two ids a and b become one commentIds
                // value "a,b", while null or an empty list sends no query, so all comments of the
                // asset are asked for.
                var query = commentUuids?.Any() == true
                    ? new[] { new KeyValuePair<string, string>("commentIds", string.Join(",", commentUuids)) }
                    : null;

                var response = await (await GetHttp(
                        $"/v1/projects/{project.ProjectId}/assets/{assetGuid}/commentsWithRelations",
                        cancellationToken,
                        query))
                    .ParseResponse().TransformAsync(s => AlmetiaJsonSerializer.Deserialize<CommentsResponse>(s!))!;

                // A missing Comments array counts as empty; entries that fail conversion come back
                // null and OfType drops them, and ToList makes the conversion run inside the try.
                var comments = (response.Comments ?? Enumerable.Empty<Almetia.Core.Serialization.Json.Model.IAlmetiaObject>()).Select(c =>
                        CommentConverter.ToDomain(PluginAlmetiaObjectConverter.ConvertFromJson(c) as AlmetiaComment))
                    .OfType<DomainComment>()
                    .ToList();

                // The relation id collections are handed on as they came from the reply.
                return new CommentsWithRelations(
                    assetGuid,
                    comments,
                    response.CommentAssetInstanceIds,
                    response.CommentBoardIds);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to get comments with relations for asset {AssetGuid}.", assetGuid);
            }

            return CommentsWithRelations.Empty;
        }

        /// <summary>
        /// Returns DomainAssetRelations.Empty both when the request fails and when the reply holds
        /// no entry for this asset.
        /// </summary>
        public async Task<DomainAssetRelations> GetAssetRelations(
            DomainProject project,
            Guid assetId,
            CancellationToken cancellationToken)
        {
            try
            {
                var response = await (await GetHttp($"/v1/projects/{project.ProjectId}/assets/{assetId}/relations", cancellationToken))
                    .ParseResponse().TransformAsync(s => AlmetiaJsonSerializer.Deserialize<List<AssetRelationsResponse>>(s!));
                // A null reply or a list without a matching AssetId gives null here, and both lead
                // to the empty result.
                var relations = response?.FirstOrDefault(x => x.AssetId == assetId);

                return relations is null
                    ? DomainAssetRelations.Empty
                    : new DomainAssetRelations(relations.AssetId, relations.InstanceIds, relations.BoardIds);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to get asset relations for asset {AssetId}.", assetId);
            }

            return DomainAssetRelations.Empty;
        }

        /// <summary>
        /// Reads every object of the asset as a flat list; unlike the comment reads, failures are
        /// logged and rethrown rather than turned into an empty result.
        /// </summary>
        public async Task<IEnumerable<DomainObject>> GetFlatSceneState(
            DomainProject project,
            Guid assetId,
            bool includeProperties,
            bool includeExternalProperties,
            CancellationToken cancellationToken)
        {
            // The whole request and conversion run inside the shared limiter's Invoke, which also
            // receives the cancellation token.
            return await flatSceneStateRateLimiter.Invoke(async () =>
                {
                    try
                    {
                        // bool.ToString gives "True" or "False", so the values are lowercased to
                        // "true" or "false" before going into the query.
                        var queryParameters = new Dictionary<string, string>
                        {
                            { "includeProperties", includeProperties.ToString().ToLowerInvariant() },
                            { "includeExternalProperties", includeExternalProperties.ToString().ToLowerInvariant() }
                        };

                        var sceneState = (await (await GetHttp($"/v1/projects/{project.ProjectId}/assets/{assetId}/flatSceneState", cancellationToken, queryParameters)).ParseResponse().TransformAsync(s => AlmetiaJsonSerializer.Deserialize<List<Almetia.Core.Serialization.Json.Model.IAlmetiaObject>>(s!))!);

                        // ToList forces the plugin conversion to run here, inside the try, before
                        // the list goes to ObjectConverter.
                        var almetiaSceneState = sceneState.Select(q => PluginAlmetiaObjectConverter.ConvertFromJson(q)).ToList();
                        return ObjectConverter.ToDomain(almetiaSceneState);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Failed to get flat scene state.");
                        throw;
                    }
                },
                cancellationToken);
        }

        /// <summary>
        /// linkedModelIds is not used; the call is passed on to the overload without it.
        /// </summary>
        public Task<IEnumerable<DomainObject>> GetFlatSceneState(
            DomainProject project,
            Guid assetId,
            IReadOnlyCollection<Guid> linkedModelIds,
            bool includeProperties,
            bool includeExternalProperties,
            CancellationToken cancellationToken)
        {
            return GetFlatSceneState(project, assetId, includeProperties, includeExternalProperties, cancellationToken);
        }

        /// <summary>
        /// Same flow as GetFlatSceneState, but many asset ids go in one POST body and the reply is
        /// one combined object list.
        /// </summary>
        public async Task<IEnumerable<DomainObject>> GetFlatSceneStateBulk(
            DomainProject project,
            IEnumerable<Guid> assetIds,
            bool includeProperties,
            bool includeExternalProperties,
            CancellationToken cancellationToken)
        {
            return await flatSceneStateRateLimiter.Invoke(async () =>
                {
                    try
                    {
                        var queryParameters = new Dictionary<string, string>
                        {
                            { "includeProperties", includeProperties.ToString().ToLowerInvariant() },
                            { "includeExternalProperties", includeExternalProperties.ToString().ToLowerInvariant() }
                        };

                        // The body is an object with a single assetIds member holding the ids in
                        // the order given.
                        var bodyJson = AlmetiaJsonSerializer.Serialize(new { assetIds });

                        // Uses the same includeProperties and includeExternalProperties query
                        // flags as the single-asset read, now on a POST to the bulk path.
                        var sceneState = (await (await PostJsonHttp(
                                $"/v1/projects/{project.ProjectId}/assets/bulk/flatSceneState",
                                bodyJson,
                                cancellationToken,
                                queryParameters)).ParseResponse()
                            .TransformAsync(s => AlmetiaJsonSerializer.Deserialize<List<Almetia.Core.Serialization.Json.Model.IAlmetiaObject>>(s!)))!;

                        var almetiaSceneState = sceneState.Select(q => PluginAlmetiaObjectConverter.ConvertFromJson(q)).ToList();
                        return ObjectConverter.ToDomain(almetiaSceneState);
                    }
                    catch (Exception e)
                    {
                        logger.LogError(e, "Failed to get flat scene state.");
                        throw;
                    }
                },
                cancellationToken);
        }

        /// <summary>
        /// Has no try block, so request and parse errors reach the caller; the conversion is
        /// deferred and drops comments that fail either conversion step, as in GetCommentReplies.
        /// </summary>
        public async Task<IEnumerable<DomainComment>> GetAssetComments(DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            var almetiaComments = await (await GetHttp($"/v1/projects/{project.ProjectId}/assets/{assetId}/comments", cancellationToken))
                .ParseResponse().TransformAsync(s => AlmetiaJsonSerializer.Deserialize<List<Almetia.Core.Serialization.Json.Model.Comment>>(s!))!;

            return almetiaComments
                .Select(c => PluginAlmetiaObjectConverter.ConvertFromJson(c) as AlmetiaComment)
                .Where(c => c is not null)
                .Select(c => CommentConverter.ToDomain(c!)!)
                .Where(c => c is not null);
        }

        /// <summary>
        /// Builds a dictionary with at most one entry, keyed by assetId, holding a dynamic asset
        /// made from the asset's comments only; it is empty when AssetConverter returns null.
        /// </summary>
        public async Task<Dictionary<Guid, DomainThreeDModelDynamicAsset>> GetLatestSceneState(DomainProject project, Guid assetId,
            CancellationToken cancellationToken)
        {
            var assetDict = new Dictionary<Guid, DomainThreeDModelDynamicAsset>();
            // Comments are converted back from domain to Almetia objects, and comments that fail
            // that conversion are left out of the asset.
            var assetComments = (await GetAssetComments(project, assetId, cancellationToken))?
                .Select(x => CommentConverter.ToAlmetia(x))
                .Where(c => c is not null)
                .Cast<Almetia.Core.Model.IAlmetiaObject>()
                .ToList();
            // The asset object is made here and not read from the server: only its id and
            // contained comments are set.
            var asset = new ThreeDModelDynamicAsset
            {
                ObjectId = assetId,
                ContainedAlmetiaObjects = assetComments!
            };

            var domainAsset = AssetConverter.ToDomain(asset);

            if (domainAsset is not null)
                assetDict[assetId] = domainAsset;
            return assetDict;
        }

        /// <summary>
        /// Builds a changeset with a fresh id, no parent and the given board, then sends it to the
        /// asset's changeset path.
        /// </summary>
        public async Task CreateAndSendChangeset(ICollection<DomainChange> changes, DomainProject project, Guid assetId, Guid? boardId,
            CancellationToken cancellationToken)
        {
            // When nobody is logged in the task completes without a request and without an error,
            // so callers see the same result as a successful send.
            if (!userCredentialsProvider.IsUserLoggedIn)
            {
                return;
            }

            Guid changeId = Guid.NewGuid();
            var changeset = new DomainChangeset
            {
                ChangesetId = changeId,
                Changes = changes,
                ParentChangesetId = null,
                ProjectId = project.ProjectId,
                ProjectGuid = project.ProjectGuid,
                BoardId = boardId
            };
            await SendChangeset(changeset, project, assetId, cancellationToken);
        }

        /// <summary>
        /// Uses a fresh changeset id and no board, then goes through the overload that takes both.
        /// </summary>
        public async Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes, DomainProject project,
            CancellationToken cancellationToken)
        {
            await CreateAndSendChangesetBulk(changes, Guid.NewGuid(), project, null, cancellationToken);
        }

        /// <summary>
        /// Sends whatever the login state is; it builds the changeset the same way as
        /// CreateAndSendChangeset but posts to the project-wide changeset path.
        /// </summary>
        public async Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes, Guid changeId, DomainProject project,
            Guid? boardId, CancellationToken cancellationToken)
        {
            var changeset = new DomainChangeset
            {
                ChangesetId = changeId,
                Changes = changes,
                ParentChangesetId = null,
                ProjectId = project.ProjectId,
                ProjectGuid = project.ProjectGuid,
                BoardId = boardId
            };
            await SendChangesetBulk(changeset, project, cancellationToken);
        }

        /// <summary>
        /// Works in two phases that log differently: conversion and serialization errors of any
        /// type are logged with the URL and rethrown, then HTTP errors are logged with the URL and
        /// full body and rethrown.
        /// </summary>
        public async Task SendChangeset(DomainChangeset request, DomainProject project, Guid assetId,
            CancellationToken cancellationToken)
        {
            string sendChangesetUrl = $"/v1/projects/{project.ProjectId}/assets/{assetId}/changesets";
            string? jsonString;

            try
            {
                // A null conversion result becomes an InvalidOperationException, which the catch
                // below logs and rethrows like any other conversion error.
                var almetiaChangeset = ChangesetConverter.ToAlmetia(request) ?? throw new InvalidOperationException("Failed to convert domain changeset to Almetia changeset");
                var almetiaChangesetRequest = Almetia.Core.Serialization.Json.Converter.ChangesetRequestConverter.Convert(almetiaChangeset);

                jsonString = AlmetiaJsonSerializer.Serialize(almetiaChangesetRequest);
            }
            catch (Exception e)
            {
                var errorMessage = "Failed to convert changeset to Json. Url: " + sendChangesetUrl + ".";
                logger.LogError(e, "{ErrorMessage}", errorMessage);

                throw;
            }

            try
            {
                // Only HttpRequestException is caught below; any other exception thrown during the
                // send, such as the size-limit exception, passes through without this log entry.
                var httpResponseMessage = await PostJsonHttp(sendChangesetUrl, jsonString, cancellationToken);
                logger.LogInformation("Send changeset: {StatusCode} Url: {Url}", httpResponseMessage.StatusCode, sendChangesetUrl);
            }
            catch (HttpRequestException e)
            {
                // The message includes the whole serialized changeset, so large changesets make
                // large log entries; this path does not store the body to disk.
                var errorMessage = "Failed to send changeset. Url: " + sendChangesetUrl + " Request Body: " + jsonString;

                logger.LogError(e, "{ErrorMessage}", errorMessage);
                throw;
            }
        }

        /// <summary>
        /// Serializes the changeset the same way as SendChangeset and hands the JSON to the string
        /// overload, which does the sending and the failure storing.
        /// </summary>
        public async Task SendChangesetBulk(DomainChangeset request, DomainProject project, CancellationToken cancellationToken)
        {
            string sendChangesetUrl = $"/v1/projects/{project.ProjectId}/assets/changesets";
            string jsonString;

            try
            {
                var almetiaChangeset = ChangesetConverter.ToAlmetia(request) ?? throw new InvalidOperationException("Failed to convert domain changeset to Almetia changeset");
                var almetiaChangesetRequest = Almetia.Core.Serialization.Json.Converter.ChangesetRequestConverter.Convert(almetiaChangeset);
                jsonString = AlmetiaJsonSerializer.Serialize(almetiaChangesetRequest);
            }
            catch (Exception e)
            {
                var errorMessage = "Failed to convert changeset to Json. Url: " + sendChangesetUrl + ".";
                logger.LogError(e, "{ErrorMessage}", errorMessage);

                throw;
            }

            await SendChangesetBulk(request.ChangesetId, jsonString, project, cancellationToken);
        }

        /// <summary>
        /// Posts already serialized changeset JSON to the project-wide path; on an
        /// HttpRequestException it logs, saves the body as a file named after the changeset id and
        /// rethrows.
        /// </summary>
        public async Task SendChangesetBulk(Guid changesetId, string jsonString, DomainProject project, CancellationToken cancellationToken)
        {
            string sendChangesetUrl = $"/v1/projects/{project.ProjectId}/assets/changesets";

            try
            {
                var httpResponseMessage = await PostJsonHttp(sendChangesetUrl, jsonString, cancellationToken);
                logger.LogInformation("DomainChangeset {Id} is sent. Status: {StatusCode} Url: {Url}", changesetId, httpResponseMessage.StatusCode, sendChangesetUrl);
            }
            catch (HttpRequestException e)
            {
                var errorMessage = $"Failed to send changeset {changesetId}. Url: {sendChangesetUrl}";

                logger.LogError(e, "{ErrorMessage}", errorMessage);

                // Runs before the rethrow; StoreFailedRequest catches its own write errors, so the
                // caller still gets the original HTTP exception.
                StoreFailedRequest(jsonString, changesetId);
                throw;
            }
        }

        public Task SendChangesetBulk(
            Guid changesetId,
            IReadOnlyList<Zalsavex.Api.V1.Entity> entities,
            DomainProject project,
            Guid modelAssetId,
            int maxKnownVersion,
            CancellationToken cancellationToken)
        {
            throw new NotImplementedException("SendChangesetBulk(entities) is for Backend 2.0 only.");
        }

        public Task<int> SendChangesetStream(
            IEnumerable<(DomainObject Object, bool CountsAsDesignAppObject)> objects,
            DomainProject project,
            Guid modelAssetId,
            IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
            Action<int>? onBatchSent,
            int maxKnownVersion,
            CancellationToken cancellationToken)
        {
            throw new NotImplementedException("SendChangesetStream is for Backend 2.0 only.");
        }

        public Task<IReadOnlyList<DomainObject>> GetModelChanges(
            DomainProject project,
            Guid modelAssetId,
            int fromVersion,
            int? toVersion,
            CancellationToken cancellationToken)
        {
            return Task.FromResult<IReadOnlyList<DomainObject>>(Array.Empty<DomainObject>());
        }

        /// <summary>
        /// Fetches changeset metadata for the project, optionally only those after a given
        /// changeset; errors are not caught here.
        /// </summary>
        public async Task<IReadOnlyList<ChangesetMetadata>> GetChangesetsAsync(long projectId, Guid? lastChangesetId, CancellationToken cancellationToken)
        {
            var url = $"/v1/projects/{projectId}/changesets";
            // The filter is appended by hand and only for a non-empty id, so null and Guid.Empty
            // both fetch the unfiltered list.
            if (lastChangesetId.HasValue && lastChangesetId.Value != Guid.Empty)
            {
                url += $"?lastChangesetId={lastChangesetId.Value}";
            }

            logger.LogDebug("Fetching changesets from {Url}.", url);
            var response = await GetHttp(url, cancellationToken);
            var content = await response.ParseResponse();

            // A null deserialization result turns into an empty list, so the caller never gets
            // null.
            var changesets = AlmetiaJsonSerializer.Deserialize<List<ChangesetMetadata>>(content);
            return changesets ?? new List<ChangesetMetadata>();
        }

        /// <summary>
        /// Uses the listing with a name filter and the PROJECT:EDIT permission and returns the
        /// first project listed, or null when none is.
        /// </summary>
        public async Task<DomainProject?> GetProject(string projectName, CancellationToken cancellationToken)
        {
            return (await GetProjects(cancellationToken, projectName)).FirstOrDefault();
        }

        /// <summary>
        /// The reply passes through three steps: JSON model, then Almetia project, then domain
        /// project; errors are not caught.
        /// </summary>
        public async Task<DomainProject?> GetProject(long projectId, CancellationToken cancellationToken)
        {
            var response = await GetHttp($"/v1/projects/{projectId}", cancellationToken);
            var projectResponse = await response.ParseResponse();
            var project = AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Project>(projectResponse);
            var almetiaProject = Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(project);

            return ProjectConverter.ToDomain(almetiaProject);
        }

        /// <summary>
        /// Fetches the project again by its id instead of returning the object passed in.
        /// </summary>
        public Task<DomainProject?> GetProject(DomainProject project, CancellationToken cancellationToken)
        {
            return GetProject(project.ProjectId, cancellationToken);
        }

        public Task<IEnumerable<DomainProject>> ListProjects(CancellationToken cancellationToken)
        {
            return GetProjects(cancellationToken);
        }

        public Task<IEnumerable<DomainBoard>> ListBoards(DomainProject project, CancellationToken cancellationToken)
        {
            return GetBoards(project.ProjectId, cancellationToken);
        }

        /// <summary>
        /// Returns true once the delete request completes; an HttpRequestException is logged and
        /// gives false, and other exception types reach the caller.
        /// </summary>
        public async Task<bool> DeleteProject(DomainProject project, CancellationToken cancellationToken)
        {
            bool deleted = false;
            try
            {
                // The response is discarded; the status check inside DeleteHttp is what decides
                // whether this line completes.
                _ = await DeleteHttp($"/v1/projects/{project.ProjectId}", cancellationToken);
                deleted = true;
            }
            catch (HttpRequestException exception)
            {
                logger.LogError(exception, "{MethodName}: Connection failed.", nameof(DeleteProject));
            }

            return deleted;
        }

        /// <summary>
        /// Returns null in three cases, each logged: the request produced no project, the
        /// connection failed, or token authentication failed; other exception types propagate.
        /// </summary>
        public async Task<DomainProject?> CreateProject(string projectName, Guid? organizationId, Guid? defaultBoardId, CancellationToken cancellationToken)
        {
            try
            {
                var project = await CreateProjectRequest(projectName, organizationId, defaultBoardId, cancellationToken);

                if (project is not null)
                    return ProjectConverter.ToDomain(project);

                logger.LogError("Failed to create project with the name: {ProjectName}.", projectName);
            }
            catch (HttpRequestException exception)
            {
                logger.LogError(exception, "{MethodName}: Connection failed.", nameof(CreateProject));
            }
            catch (AuthException exception)
            {
                logger.LogError(exception, "{MethodName}: Token authentication failed.", nameof(CreateProject));
            }

            return null;
        }

        /// <summary>
        /// Same error handling as CreateProject; the copy is made from the given project's id, and
        /// the target organization and changeset id are passed on to the request.
        /// </summary>
        public async Task<DomainProject?> CopyProject(
            DomainProject project,
            string projectName,
            Guid? targetOrganizationId,
            Guid? changesetId,
            CancellationToken cancellationToken)
        {
            try
            {
                var copiedProject = await CopyProjectRequest(project.ProjectId, projectName, targetOrganizationId, changesetId, cancellationToken);

                if (copiedProject is not null)
                    return ProjectConverter.ToDomain(copiedProject);

                logger.LogError("Failed to copy project with ID: {ProjectId}.", project.ProjectId);
            }
            catch (HttpRequestException exception)
            {
                logger.LogError(exception, "{MethodName}: Connection failed.", nameof(CopyProject));
            }
            catch (AuthException exception)
            {
                logger.LogError(exception, "{MethodName}: Token authentication failed.", nameof(CopyProject));
            }

            return null;
        }

        /// <summary>
        /// Only HttpRequestException is caught; a null board from the request gives null without a
        /// log entry.
        /// </summary>
        public async Task<DomainBoard?> CreateBoard(string boardName, DomainProject project, CancellationToken cancellationToken)
        {
            try
            {
                var board = await CreateBoardRequest(boardName, project.ProjectId, cancellationToken);

                return board is not null
                    ? BoardConverter.ToDomain(board)
                    : null;
            }
            catch (HttpRequestException e)
            {
                string errorMessage = "Failed to create new board.";
                logger.LogError(e, "{ErrorMessage}", errorMessage);
            }

            return null;
        }

        /// <summary>
        /// Like CopyProject, a null result is logged and connection or authentication failures give
        /// null, while other exceptions propagate.
        /// </summary>
        public async Task<DomainBoard?> CopyBoard(
            long projectId,
            Guid boardId,
            string? copyName,
            Guid? changesetId,
            CancellationToken cancellationToken)
        {
            try
            {
                var board = await CopyBoardRequest(projectId, boardId, copyName, changesetId, cancellationToken);
                if (board is not null)
                    return board;

                logger.LogError("Failed to copy board {BoardId} in project {ProjectId}.", boardId, projectId);
            }
            catch (HttpRequestException exception)
            {
                logger.LogError(exception, "{MethodName}: Connection failed.", nameof(CopyBoard));
            }
            catch (AuthException exception)
            {
                logger.LogError(exception, "{MethodName}: Token authentication failed.", nameof(CopyBoard));
            }

            return null;
        }

        /// <summary>
        /// Requests only the static asset type and then keeps just the objects that really are
        /// DomainStaticAsset.
        /// </summary>
        public async Task<IEnumerable<DomainStaticAsset>> GetStaticAssets(DomainProject project, CancellationToken cancellationToken)
        {
            var assets = await GetAssets(project, [DomainAssetType.StaticAsset], cancellationToken);
            return assets.OfType<DomainStaticAsset>();
        }

        /// <summary>
        /// Requests the types in DynamicAssetTypes and keeps only DomainThreeDModelDynamicAsset
        /// results; excludedFields is passed through to the query.
        /// </summary>
        public async Task<IEnumerable<DomainThreeDModelDynamicAsset>> GetDynamicAssets(DomainProject project, CancellationToken cancellationToken,
            IEnumerable<string>? excludedFields = null)
        {
            var assets = await GetAssets(project, DynamicAssetTypes, cancellationToken, excludedFields);
            return assets.OfType<DomainThreeDModelDynamicAsset>();
        }

        /// <summary>
        /// Returns null when the server answers 204 or when the asset found is not a dynamic asset.
        /// </summary>
        public async Task<DomainThreeDModelDynamicAsset?> GetDynamicAsset(DomainProject project, Guid modelId,
            CancellationToken cancellationToken)
        {
            return await GetAsset(project, modelId, cancellationToken) as DomainThreeDModelDynamicAsset;
        }

        /// <summary>
        /// Lists the project's assets filtered by type, with optional fields left out of the reply;
        /// request and parse errors reach the caller.
        /// </summary>
        public async Task<IEnumerable<DomainObject>> GetAssets(DomainProject project, IEnumerable<DomainAssetType> types,
            CancellationToken cancellationToken, IEnumerable<string>? excludedFields = null)
        {
            var almetiaTypes = AssetTypeConverter.ToAlmetia(types);

            var queryParameters = new List<KeyValuePair<string, string>>();
            // Each Almetia type is cast to uint and written as its decimal number, one
            // object_types pair per type.
            queryParameters.AddRange(almetiaTypes.Select(t =>
                new KeyValuePair<string, string>(ObjectTypesField, ((uint)t).ToString())));

            if (excludedFields is not null)
            {
                // No exclusion pairs are added when excludedFields is null; an empty sequence adds
                // none either.
                queryParameters.AddRange(excludedFields.Select(pn =>
                    new KeyValuePair<string, string>(ExcludedPropertiesField, pn.ToLowerCamelCase())));
            }

            var properties = await (await GetHttp($"/v1/projects/{project.ProjectId}/assets", cancellationToken, queryParameters)).ParseResponse()
                .TransformAsync(s => AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.IAlmetiaObject[]>(s!));

            // The reply is assumed to be non-null here; each JSON object is converted before the
            // list is mapped to domain objects.
            var almetiaObjects = (properties!).Select(d => PluginAlmetiaObjectConverter.ConvertFromJson(d)).ToList();

            return ObjectConverter.ToDomain(almetiaObjects);
        }

        /// <summary>
        /// Returns null for a 204 reply; any other success is parsed as one object and mapped to
        /// the domain.
        /// </summary>
        public async Task<DomainObject?> GetAsset(DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await GetHttp($"/v1/projects/{project.ProjectId}/assets/{assetId}", cancellationToken);

            // 204 counts as success, so EnsureSuccessStatusCode lets it through and this check
            // turns it into null before any parsing.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return null;
            }

            string jsonString = await response.ParseResponse();
            Almetia.Core.Serialization.Json.Model.IAlmetiaObject? properties = AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.IAlmetiaObject>(jsonString);
            var almetiaObject = PluginAlmetiaObjectConverter.ConvertFromJson(properties);

            return ObjectConverter.ToDomain(almetiaObject);
        }

        /// <summary>
        /// Puts resourceKey into the path as given and returns the signed URI from the reply, or an
        /// empty string when the reply or its SignedUri is null.
        /// </summary>
        public async Task<string> GetSignedResourceUrl(string resourceKey, CancellationToken cancellationToken)
        {
            var response = await GetHttp($"/v1/resources/{resourceKey}", cancellationToken);
            var content = await response.ParseResponse();
            var representation = AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Representation>(content);
            return representation?.SignedUri ?? string.Empty;
        }

        /// <summary>
        /// Asks the server to create one representation per mime type in a single bulk call and
        /// returns the parsed reply, which may be null.
        /// </summary>
        public async Task<RepresentationBulkCreateResponse?> CreateRepresentations(
            DomainProject project,
            IEnumerable<DomainMimeType> mimeTypes,
            CancellationToken cancellationToken)
        {
            // The input is read once into a list so that the array length and the indexing below
            // agree; two mime types give a Data array of two requests in input order.
            var mimeTypeList = mimeTypes.ToList();
            var representations = new RepresentationRequest[mimeTypeList.Count];
            for (var i = 0; i < representations.Length; i++)
            {
                representations[i] = new RepresentationRequest { MimeType = mimeTypeList[i].ToMimeString() };
            }

            var request = new RepresentationCreateRequest { Data = representations };
            var jsonString = AlmetiaJsonSerializer.Serialize(request);
            var response = await PostJsonHttp($"/v1/projects/{project.ProjectId}/representations/bulk", jsonString, cancellationToken);
            var content = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<RepresentationBulkCreateResponse>(content);
        }
        
        /// <summary>
        /// Uploads the settings with PUT wrapped in a request object; an HttpRequestException is
        /// logged and rethrown as PublishUserSettingsException with the original as inner
        /// exception.
        /// </summary>
        public async Task SendUserSettings(UserSettings settings, CancellationToken cancellationToken)
        {
            string sendSettingsUrl = $"/v1/user/settings";

            try
            {
                // The settings object goes in as the PropertyBlob of the envelope; serialization
                // errors are not caught by the HTTP catch below.
                string jsonString = AlmetiaJsonSerializer.Serialize(new UserSettingsRequest
                {
                    PropertyBlob = settings
                });

                var httpResponseMessage = await PutJsonHttp(sendSettingsUrl, jsonString, cancellationToken);
                logger.LogInformation("Send user settings: {StatusCode} Url: {Url}", httpResponseMessage.StatusCode, sendSettingsUrl);
            }
            catch (HttpRequestException e)
            {
                string errorMessage = "Failed to user settings. Url: " + sendSettingsUrl;

                logger.LogError(e, "{ErrorMessage}", errorMessage);

                throw new PublishUserSettingsException(e.Message, e);
            }
        }

        /// <summary>
        /// Returns null for a 204 reply, otherwise the PropertyBlob of the parsed envelope; HTTP
        /// failures become GetUserSettingsHttpException.
        /// </summary>
        public async Task<UserSettings?> GetUserSettings(CancellationToken cancellationToken)
        {
            string getSettingsUrl = $"/v1/user/settings";
            try
            {
                var httpResponseMessage = await GetHttp(getSettingsUrl, cancellationToken);
                logger.LogInformation("Get user settings: {StatusCode} Url: {Url}", httpResponseMessage.StatusCode, getSettingsUrl);

                if (httpResponseMessage.StatusCode == HttpStatusCode.NoContent)
                {
                    return null;
                }

                var userSettings = await httpResponseMessage.ParseResponse();

                // Reads the PropertyBlob straight off the deserialized envelope, so the parsed
                // reply is expected to be non-null.
                return AlmetiaJsonSerializer.Deserialize<UserSettingsRequest>(userSettings).PropertyBlob;
            }
            catch (HttpRequestException e)
            {
                string errorMessage = "Failed to get user settings. Url: " + getSettingsUrl;

                logger.LogError(e, "{ErrorMessage}", errorMessage);

                throw new GetUserSettingsHttpException(e.Message, e);
            }
        }

        /// <summary>
        /// Reads the logged-in user; the JSON passes through the user-management converter before
        /// the domain conversion, and errors are not caught.
        /// </summary>
        public async Task<DomainUser?> GetUser(CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await GetHttp($"/v1/user", cancellationToken);
            string jsonString = await response.ParseResponse();
            Almetia.UserManagement.Common.Model.User user = Almetia.UserManagement.Common.Serialization.Json.Converter.UserConverter.Convert(
                AlmetiaJsonSerializer.Deserialize<Almetia.UserManagement.Common.Serialization.Json.Model.User>(jsonString));

            return UserConverter.ToDomain(user);
        }

        /// <summary>
        /// Lists the organizations of the given user and drops any that fail domain conversion.
        /// </summary>
        public async Task<IEnumerable<DomainOrganization>> GetOrganizations(Guid userId, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await GetHttp($"/v1/organizations/{userId}/organizations", cancellationToken);
            string jsonString = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<List<Organization>>(jsonString)
                .Select(o => OrganizationConverter.ToDomain(o))
                .Where(o => o is not null)
                .ToList()!;
        }

        /// <summary>
        /// The edit flag picks the permission: true asks for PROJECT:EDIT and false for
        /// PROJECT:VIEW.
        /// </summary>
        public async Task<IEnumerable<DomainProject>> GetOrganizationProjects(Guid organizationId, bool edit, CancellationToken cancellationToken)
        {
            // Load all projects with the right permission
            Dictionary<string, string> parameters = new()
            {
                { OrganizationIdField, organizationId.ToString() },
                { PermissionField, edit ? "PROJECT:EDIT" : "PROJECT:VIEW" }
            };

            // The organization id also goes to GetHttp, so the reply is reported to the
            // subscription service for that organization.
            var response = await GetHttp($"/v1/projects", cancellationToken, parameters, organizationId);
            string jsonString = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<List<Almetia.Core.Serialization.Json.Model.Project>>(jsonString)
                .Select(p => Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(p))
                .Select(p => ProjectConverter.ToDomain(p))
                .Where(p => p is not null)
                .ToList()!;
        }

        /// <summary>
        /// Lists the organization's users through the same two-step conversion as GetUser, dropping
        /// users that fail it.
        /// </summary>
        public async Task<IEnumerable<DomainUser>> GetOrganizationUsers(Guid organizationId, CancellationToken cancellationToken)
        {
            var response = await GetHttp($"/v1/organizations/{organizationId}/user", cancellationToken);
            string jsonString = await response.ParseResponse();
            var users = AlmetiaJsonSerializer.Deserialize<List<Almetia.UserManagement.Common.Serialization.Json.Model.User>>(jsonString)
                .Select(u => Almetia.UserManagement.Common.Serialization.Json.Converter.UserConverter.Convert(u))
                .Select(u => UserConverter.ToDomain(u))
                .Where(u => u is not null)
                .ToList();

            return users!;
        }

        /// <summary>
        /// Same as GetOrganizationUsers but for the members of one project.
        /// </summary>
        public async Task<IEnumerable<DomainUser>> GetProjectUsers(DomainProject project, CancellationToken cancellationToken)
        {
            var response = await GetHttp($"/v1/projects/{project.ProjectId}/user", cancellationToken);
            string jsonString = await response.ParseResponse();
            var users = AlmetiaJsonSerializer.Deserialize<List<Almetia.UserManagement.Common.Serialization.Json.Model.User>>(jsonString)
                .Select(u => Almetia.UserManagement.Common.Serialization.Json.Converter.UserConverter.Convert(u))
                .Select(u => UserConverter.ToDomain(u))
                .Where(u => u is not null)
                .ToList();

            return users!;
        }

        /// <summary>
        /// Each permission becomes its own permission pair, e.g. two permissions give two pairs,
        /// and the reply maps permission names to results; no organization id is sent, so no
        /// subscription notification happens.
        /// </summary>
        public async Task<IDictionary<string, bool>> GetAuthorizeUserProjectsCheck(Guid userId, DomainProject project, IEnumerable<string> permissions, CancellationToken cancellationToken)
        {
            var parameters = permissions.Select(x => new KeyValuePair<string, string>(PermissionField, x));

            var response = await GetHttp($"/v1/authorize/user/{userId}/projects/{project.ProjectId}/check", cancellationToken, parameters);
            string jsonString = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<IDictionary<string, bool>>(jsonString);
        }

        /// <summary>
        /// Same as the project check, but the organization id is passed along so the reply reaches
        /// the subscription service.
        /// </summary>
        public async Task<IDictionary<string, bool>> GetAuthorizeUserOrganizationCheck(Guid userId, Guid organizationId, IEnumerable<string> permissions, CancellationToken cancellationToken)
        {
            var parameters = permissions.Select(x => new KeyValuePair<string, string>(PermissionField, x));

            var response = await GetHttp($"/v1/authorize/user/{userId}/organization/{organizationId}/check", cancellationToken, parameters, organizationId);
            string jsonString = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<IDictionary<string, bool>>(jsonString);
        }

        /// <summary>
        /// The role goes into the path as its integer value; the empty-string body passes the size
        /// check and is still sent as gzipped JSON content.
        /// </summary>
        public async Task AddUserToProject(Guid userId, DomainProject project, ProjectRole role, CancellationToken cancellationToken)
        {
            var url = $"/v1/projects/{project.ProjectId}/user/{userId}/role/{(int)role}";
            await PostJsonHttp(url, string.Empty, cancellationToken);
        }

        /// <summary>
        /// Converts artifacts, drops those that fail conversion and posts them in one request tied
        /// to the changeset; serialization and HTTP errors are logged and rethrown.
        /// </summary>
        public async Task SendChangesetsArtifacts(IEnumerable<DomainArtifact> artifacts, Guid changesetId, DomainProject project, CancellationToken cancellationToken)
        {
            string apiEndpoint = $"/v1/projects/{project.ProjectId}/changesets/{changesetId}/artifacts";
            string jsonString;

            // ToList runs the conversion here, so conversion errors are not caught by the
            // serialization try below.
            var almetiaArtifacts = artifacts.Select(a => ArtifactConverter.ToAlmetia(a)).Where(a => a != null).ToList();
            // The Data sequence is deferred and runs during Serialize; a missing artifact type
            // becomes the type's default value, and missing data becomes null.
            var body = new ArtifactCreateRequests
            {
                Data = almetiaArtifacts.Select(a => new ArtifactCreateRequest
                {
                    ArtifactType = a!.ArtifactType ?? default,
                    ObjectId = a!.ObjectId,
                    Data = a!.Data?.RootElement
                })
            };

            try
            {
                jsonString = AlmetiaJsonSerializer.Serialize(body);
            }
            catch (Exception e)
            {
                string errorMessage = "Failed to convert artifact to JSON. Endpoint: " + apiEndpoint + ".";

                logger.LogError(e, "{ErrorMessage}", errorMessage);
                throw;
            }

            try
            {
                _ = await PostJsonHttp(apiEndpoint, jsonString, cancellationToken);
            }
            catch (HttpRequestException e)
            {
                string errorMessage = $"Failed to send artifact. Endpoint: " + apiEndpoint;

                logger.LogError(e, "{ErrorMessage}", errorMessage);
                throw;
            }
        }

        /// <summary>
        /// Posts an empty body and parses the reply as the community token; only HTTP errors are
        /// logged before being rethrown.
        /// </summary>
        public async Task<CommunityAuthResponse> GetCommunityAuthToken(CancellationToken cancellationToken)
        {
            string apiEndpoint = "/v1/community/auth";
            try
            {

                var httpMessage = await PostJsonHttp(apiEndpoint, string.Empty, cancellationToken);
                return AlmetiaJsonSerializer.Deserialize<CommunityAuthResponse>(await httpMessage.ParseResponse());
            }
            catch (HttpRequestException e)
            {
                string errorMessage = $"Failed to get community auth token. Endpoint: " + apiEndpoint;

                logger.LogError(e, "{ErrorMessage}", errorMessage);
                throw;
            }
        }

        /// <summary>
        /// Checks the body size first, so an oversize body throws before any request object is
        /// built; unlike POST, this helper takes no query parameters.
        /// </summary>
        private async Task<HttpResponseMessage> PutJsonHttp(string url, string jsonBody, CancellationToken cancellationToken, Guid? organizationId = null)
        {
            ThrowIfLargeThanRequestLimit(jsonBody);

            var request = CreateRequest(url, jsonBody, HttpMethod.Put, organizationId);

            var response = await GetHttpClient().SendAsync(request, cancellationToken);

            return await EnsureSuccessStatusCode(response);
        }

        /// <summary>
        /// The order is size check, then query building, then request creation, so an oversize body
        /// never reaches the network.
        /// </summary>
        private async Task<HttpResponseMessage> PostJsonHttp(
            string url,
            string jsonBody,
            CancellationToken cancellationToken,
            IEnumerable<KeyValuePair<string, string>>? queryParameters = null,
            Guid? organizationId = null)
        {
            ThrowIfLargeThanRequestLimit(jsonBody);

            // Query building happens here, not in CreateRequest, so callers pass the bare path and
            // their pairs separately.
            url = await url.BuildUrlWithQuery(queryParameters);

            var request = CreateRequest(url, jsonBody, HttpMethod.Post, organizationId);

            var response = await GetHttpClient().SendAsync(request, cancellationToken);

            return await EnsureSuccessStatusCode(response);
        }

        /// <summary>
        /// Sends no body, so no size check is needed.
        /// </summary>
        private async Task<HttpResponseMessage> DeleteHttp(string url, CancellationToken cancellationToken, Guid? organizationId = null)
        {
            var request = CreateRequest(url, null, HttpMethod.Delete, organizationId);
            var response = await GetHttpClient().SendAsync(request, cancellationToken);
            return await EnsureSuccessStatusCode(response);
        }

        /// <summary>
        /// Query pairs are added to the path first; the organization id, if any, rides on the
        /// request object for EnsureSuccessStatusCode to read.
        /// </summary>
        private async Task<HttpResponseMessage> GetHttp(string url, CancellationToken cancellationToken,
            IEnumerable<KeyValuePair<string, string>>? queryParameters = null, Guid? organizationId = null)
        {
            url = await url.BuildUrlWithQuery(queryParameters);

            var request = CreateRequest(url, null, HttpMethod.Get, organizationId);

            var response = await GetHttpClient().SendAsync(request, cancellationToken);

            return await EnsureSuccessStatusCode(response);
        }

        /// <summary>
        /// Measures the body as UTF-8 bytes before gzip, so the limit applies to the uncompressed
        /// size.
        /// </summary>
        private void ThrowIfLargeThanRequestLimit(string jsonBody)
        {
            // Counts bytes, not characters: a 10-character body with one two-byte character counts
            // as 11.
            int requestSize = Encoding.UTF8.GetByteCount(jsonBody);
            int limit = coreOptionsMonitor.CurrentValue.MaxRequestSizeInBytes;
            // Uses >=, so a body exactly at the limit is rejected too: with a limit of 1000, a
            // 1000-byte body throws.
            if (requestSize >= limit)
            {
                throw new RequestSizeLimitException(
                    $"Request payload exceed limit {limit:N0} bytes, current size is {requestSize} bytes.");
            }
        }

        /// <summary>
        /// Reports the result to the subscription service, then leaves any non-success reply to the
        /// logger-taking extension method.
        /// </summary>
        private async Task<HttpResponseMessage> EnsureSuccessStatusCode(HttpResponseMessage response)
        {
            // Done before the status check so that both the success path and the 402 path can use
            // the organization id.
            var organizationId = ExtractOrganizationId(response.RequestMessage);

            if (response.IsSuccessStatusCode)
            {
                if (organizationId is { } resolvedOrg)
                {
                    subscriptionService.NotifyRequestSucceeded(resolvedOrg);
                }

                return response;
            }

            // Only a 402 with an organization id notifies the subscription service; other failures
            // go straight to the extension below.
            if (response.StatusCode == HttpStatusCode.PaymentRequired && organizationId is { } failureOrg)
            {
                subscriptionService.NotifyPaymentRequired(failureOrg);
            }

            return await response.EnsureSuccessStatusCode(logger);
        }

        /// <summary>
        /// Every helper builds its request here, so the endpoint prefix, organization tagging and
        /// body encoding are the same for all calls.
        /// </summary>
        private OrganizationHttpRequestMessage CreateRequest(string url, string? jsonBody, HttpMethod method, Guid? organizationId = null)
        {
            // Joins the configured endpoint and the path as plain strings with no separator added,
            // so each path passed here begins with a slash.
            var request = new OrganizationHttpRequestMessage(method, coreOptionsMonitor.CurrentValue.ApiEndpoint + url, organizationId);

            if (jsonBody is not null)
            {
                // The JSON is wrapped in gzip compressed content; a null body leaves the request
                // with no content at all.
                request.Content = new CompressedContent(
                    new StringContent(jsonBody, Encoding.UTF8, MediaTypeNames.Application.Json),
                    HttpContentEncodingFormat.GZip);
            }

            return request;
        }

        /// <summary>
        /// Finds the organization a request belongs to, trying the typed request first and then a
        /// stored request property.
        /// </summary>
        private static Guid? ExtractOrganizationId(HttpRequestMessage? request)
        {
            if (request is null)
            {
                return null;
            }

            if (request is OrganizationHttpRequestMessage orgRequest)
            {
                return orgRequest.OrganizationId;
            }

            // Fallback for requests not built by CreateRequest; a stored Guid.Empty counts as no
            // organization.
            if (request.Properties.TryGetValue(OrganizationHttpRequestMessage.OrganizationRequestContextKey, out var stored) &&
                stored is Guid storedId)
            {
                return storedId == Guid.Empty ? null : storedId;
            }

            return null;
        }

        /// <summary>
        /// Always filters by PROJECT:EDIT and adds a name filter only when a name is given; no
        /// organization id is sent.
        /// </summary>
        private async Task<IEnumerable<DomainProject>> GetProjects(CancellationToken cancellationToken, string? projectName = null)
        {
            var parameters = new Dictionary<string, string>
            {
                { PermissionField, "PROJECT:EDIT" }
            };

            if (projectName is not null)
            {
                parameters.Add("name", projectName);
            }

            var response = await GetHttp("/v1/projects", cancellationToken, parameters);
            string jsonString = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<List<Almetia.Core.Serialization.Json.Model.Project>>(jsonString)
                .Select(p => Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(p))
                .Select(p => ProjectConverter.ToDomain(p))
                .Where(p => p is not null)
                .ToList()!;
        }

        /// <summary>
        /// Boards that do not convert to an Almetia board, or then to a domain board, are dropped.
        /// </summary>
        private async Task<IEnumerable<DomainBoard>> GetBoards(long projectId, CancellationToken cancellationToken)
        {
            var response = await GetHttp($"/v1/projects/{projectId}/boards", cancellationToken);
            string responseString = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Board[]>(responseString)
                .Select(b => PluginAlmetiaObjectConverter.ConvertFromJson(b) as Almetia.Core.Model.Board)
                .Where(b => b is not null)
                .Select(b => BoardConverter.ToDomain(b!))
                .Where(b => b is not null)
                .ToList()!;
        }

        /// <summary>
        /// Creates the project with a POST whose query and request object both carry the
        /// organization id.
        /// </summary>
        private async Task<Almetia.Core.Model.Project?> CreateProjectRequest(string projectName, Guid? organizationId,
            Guid? defaultBoardId, CancellationToken cancellationToken)
        {
            // Nullable ToString gives an empty string when there is no value, so a null
            // organization still sends organizationId with an empty value.
            var parameters = new Dictionary<string, string> { { OrganizationIdField, organizationId.ToString() } };

            var project = new Almetia.Core.Serialization.Json.REST.ProjectCreateRequest
            {
                ProjectName = projectName,
                OrganizationId = organizationId,
                DefaultBoardId = defaultBoardId
            };
            string jsonString = AlmetiaJsonSerializer.Serialize(Almetia.Core.Serialization.Json.Converter.ProjectRequestConverter.Convert(project));

            // Passing the organization id lets the subscription service hear about the result of
            // this call.
            var httpResponseMessage = await PostJsonHttp($"/v1/projects", jsonString, cancellationToken, parameters, organizationId);

            var postResponse = await httpResponseMessage.ParseResponse();
            var createdProject = AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Project>(postResponse);

            return Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(createdProject);
        }

        /// <summary>
        /// Posts a copy request for the project and converts the created copy; the target
        /// organization, when given, also goes into the query and onto the request object.
        /// </summary>
        private async Task<Almetia.Core.Model.Project?> CopyProjectRequest(
            long projectId,
            string projectName,
            Guid? targetOrganizationId,
            Guid? changesetId,
            CancellationToken cancellationToken)
        {
            // A null name is sent as an empty string.
            var project = new ProjectCopyRequest
            {
                ProjectName = projectName ?? string.Empty,
                OrganizationId = targetOrganizationId,
                ChangesetId = changesetId
            };

            // The query is sent only when a target organization is given; otherwise the URL has no
            // parameters.
            var parameters = targetOrganizationId is null
                ? null
                : new Dictionary<string, string> { { "targetOrganizationId", targetOrganizationId.Value.ToString() } };

            string jsonString = AlmetiaJsonSerializer.Serialize(project);
            var httpResponseMessage = await PostJsonHttp($"/v1/projects/{projectId}/copy", jsonString, cancellationToken, parameters, targetOrganizationId);

            var postResponse = await httpResponseMessage.ParseResponse();
            var copiedProject = AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Project>(postResponse);

            return Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(copiedProject);
        }

        /// <summary>
        /// Posts a board with a client-made object id, then returns a board built locally from the
        /// sent values instead of parsing the reply.
        /// </summary>
        private async Task<Almetia.Core.Model.Board?> CreateBoardRequest(string boardName, long projectId, CancellationToken cancellationToken)
        {
            // The object id is made here so that the returned board carries the same id that was
            // sent.
            var body = new
            {
                name = boardName,
                almetiaObjectId = Guid.NewGuid()
            };

            string jsonString = AlmetiaJsonSerializer.Serialize(body);
            // Credentials are read before the request; when they are missing, the author gets an
            // empty email and a fixed placeholder display name.
            var credentials = userCredentialsProvider.GetUserCredentials();

            // PostJsonHttp has already passed the response through EnsureSuccessStatusCode, and
            // the result is checked again here before the board is built.
            if ((await PostJsonHttp($"/v1/projects/{projectId}/boards", jsonString, cancellationToken)).IsSuccessStatusCode)
            {
                return new Almetia.Core.Model.Board
                {
                    Name = body.name,
                    ObjectId = body.almetiaObjectId,
                    CreatedByUser = new Almetia.UserManagement.Common.Model.User(
                        Guid.Empty,
                        credentials?.Email ?? string.Empty)
                    {
                        CustomDisplayName = credentials?.UserDisplayName ?? "(Zalsavex) Unknown Author"
                    }
                };
            }

            return null;
        }

        /// <summary>
        /// Duplicates a board, optionally under a new name, and converts the reply into a domain
        /// board.
        /// </summary>
        private async Task<DomainBoard?> CopyBoardRequest(
            long projectId,
            Guid boardId,
            string? copyName,
            Guid? changesetId,
            CancellationToken cancellationToken)
        {
            // With a name, the body is a serialized board with a fresh id and that name; with a
            // null or empty name, the body is the JSON literal null.
            string bodyJson = !string.IsNullOrEmpty(copyName)
                ? AlmetiaJsonSerializer.Serialize(
                    Almetia.Core.Serialization.Json.Converter.AlmetiaObjectConverter.Convert(
                        new Almetia.Core.Model.Board
                        {
                            ObjectId = Guid.NewGuid(),
                            Name = copyName
                        }))
                : "null";

            string endpoint = $"/v1/projects/{projectId}/boards/{boardId}/duplicate";
            // A non-null, non-empty changeset id picks the path with the /changeset suffix; null
            // or Guid.Empty uses the plain duplicate path.
            if (changesetId is not null && changesetId != Guid.Empty)
            {
                endpoint += "/changeset";
            }

            var response = await PostJsonHttp(endpoint, bodyJson, cancellationToken);
            var content = await response.ParseResponse();
            var duplicatedBoard = Almetia.Core.Serialization.Json.AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Board>(content);

            // A reply that does not convert to an Almetia board gives null.
            return PluginAlmetiaObjectConverter.ConvertFromJson(duplicatedBoard) is Almetia.Core.Model.Board board
                ? BoardConverter.ToDomain(board)
                : null;
        }

        /// <summary>
        /// Saves a failed request body so it can be looked at later; errors here are logged, not
        /// thrown.
        /// </summary>
        private void StoreFailedRequest(string jsonString, Guid guid)
        {
            // An empty or null directory turns storing off without logging.
            if (string.IsNullOrEmpty(logsDirectory))
            {
                return;
            }

            // The file name holds the changeset id, so storing a second failure for the same id
            // overwrites the first file.
            var fileName = $"failedRequest_{guid}.json";
            var path = Path.Combine(logsDirectory, fileName);

            try
            {
                File.WriteAllText(path, jsonString);
                logger.LogInformation("Failed request is stored to {Path}", path);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Failed to store json body in {Path}.", path);
            }
        }

        /// <summary>
        /// Asks the factory for the named client ApiHttpClient on each call; the base endpoint does
        /// not come from the client, since CreateRequest builds the full URL.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            return httpClientFactory.CreateClient("ApiHttpClient");
        }
    }
}
