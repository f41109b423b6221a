/*
 * Fetches organization, project, user and comment data from the server's REST endpoints and turns
 * the JSON replies into domain models. Every GET goes through GetHttp, which adds optional query
 * parameters, builds the request with an optional organization id, sends it on the client from
 * GetHttpClient and passes the reply through EnsureSuccessStatusCode before the caller parses it.
 * The readers deserialize wire models, run them through converters to domain types and drop
 * entries that convert to null. Failures are handled differently: comment relations fall back to
 * an empty result, the community token logs and rethrows HTTP errors, and the other readers let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.REST;
using Zalsavex.AccountManagement.Common.Model;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Transport.Converters;

namespace Zalsavex.Plugin.Core.Transport
{
    public sealed partial class ServerTransport : ITransport
    {
        public async Task<CommentsWithRelations> GetCommentsWithRelations(DomainProject project, Guid assetGuid, IEnumerable<Guid> commentUuids, CancellationToken cancellationToken)
        {
            // Any exception in this block, cancellation included, is logged and turned into
            // CommentsWithRelations.Empty, so callers cannot tell a failure from an asset with no
            // comments.
            try
            {
                // A null or empty id list sends no query, so the endpoint is called without a
                // filter. Two ids give one commentIds value made of both GUIDs joined by a comma.
                var query = commentUuids?.Any() == true
                    ? new[] { new KeyValuePair<string, string>("commentIds", string.Join(",", commentUuids)) }
                    : null;
                var response = await GetHttp($"/v1/projects/{project.ProjectId}/assets/{assetGuid}/commentsWithRelations", cancellationToken, query);
                var json = await response.ParseResponse();
                var content = AlmetiaJsonSerializer.Deserialize<CommentsResponse>(json);
                // A missing Comments array is treated as empty. Objects that are not
                // AlmetiaComment become null through the as-cast, and OfType then keeps only real
                // DomainComment results, dropping nulls.
                var comments = (content.Comments ?? Enumerable.Empty<Almetia.Core.Serialization.Json.Model.IAlmetiaObject>())
                    .Select(c => CommentConverter.ToDomain(Zalsavex.Plugin.Core.Serialization.Json.Converter.PluginAlmetiaObjectConverter.ConvertFromJson(c) as Almetia.Core.Model.AlmetiaComment))
                    .OfType<DomainComment>()
                    .ToList();
                var commentsWithRelations = new CommentsWithRelations(assetGuid, comments, content.CommentAssetInstanceIds, content.CommentBoardIds);
                return commentsWithRelations;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to get comments with relations for asset {AssetGuid}.", assetGuid);
                return CommentsWithRelations.Empty;
            }
        }

        public async Task<CommunityAuthResponse> GetCommunityAuthToken(CancellationToken cancellationToken)
        {
            var endpoint = "/v1/community/auth";

            try
            {
                // The POST carries an empty body.
                var response = await PostJsonHttp(endpoint, String.Empty, cancellationToken);
                var json = await response.ParseResponse();
                return AlmetiaJsonSerializer.Deserialize<CommunityAuthResponse>(json);
            }
            catch (HttpRequestException ex)
            {
                var logMessage = $"Failed to get community auth token. Endpoint: {endpoint}";
                logger.LogError(ex, "{ErrorMessage}", logMessage);
                throw;
            }
        }

        private async Task<HttpResponseMessage> GetHttp(string url, CancellationToken cancellationToken, IEnumerable<KeyValuePair<string, string>> queryParameters = null, Guid? organizationId = null)
        {
            // The URL is rebuilt with the query before the request is created, so the request
            // targets the full URL.
            url = await url.BuildUrlWithQuery(queryParameters);
            var request = CreateRequest(url, null, HttpMethod.Get, organizationId);
            var response = await GetHttpClient().SendAsync(request, cancellationToken);
            response = await EnsureSuccessStatusCode(response);
            return response;
        }

        public async Task<IEnumerable<DomainProject>> GetProjects(Guid organizationId, bool edit, CancellationToken cancellationToken)
        {
            // The edit flag picks the permission sent to the server: true asks for "PROJECT:EDIT",
            // false for "PROJECT:VIEW".
            var query = new Dictionary<string, string> { { OrganizationIdField, organizationId.ToString() }, { PermissionField, edit ? "PROJECT:EDIT" : "PROJECT:VIEW" } };
            // The organization id goes both into the query and to GetHttp, which forwards it to
            // CreateRequest.
            var response = await GetHttp("/v1/projects", cancellationToken, query, organizationId);
            var json = await response.ParseResponse();
            var projects = AlmetiaJsonSerializer.Deserialize<List<Almetia.Core.Serialization.Json.Model.Project>>(json)
                .Select(p => Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(p))
                .Select(p => ProjectConverter.ToDomain(p))
                .Where(p => p != null)
                .ToList();
            return projects;
        }

        public async Task<IEnumerable<DomainOrganization>> GetUserOrganizations(Guid userId, CancellationToken cancellationToken)
        {
            var response = await GetHttp($"/v1/organizations/{userId}/organizations", cancellationToken);
            var json = await response.ParseResponse();
            var organizations = AlmetiaJsonSerializer.Deserialize<List<Organization>>(json)
                .Select(o => OrganizationConverter.ToDomain(o))
                .Where(o => o != null)
                .ToList();
            return organizations;
        }

        public async Task<IEnumerable<DomainUser>> GetUsersForOrganization(Guid organizationId, CancellationToken cancellationToken)
        {
            var response = await GetHttp($"/v1/organizations/{organizationId}/user", cancellationToken);
            var json = await response.ParseResponse();
            // Each user goes through two converters, from the JSON model to the core model and
            // then to the domain model; any that end as null are dropped.
            var users = AlmetiaJsonSerializer.Deserialize<List<Almetia.UserManagement.Common.Serialization.Json.Model.User>>(json)
                .Select(u => Almetia.UserManagement.Common.Serialization.Json.Converter.UserConverter.Convert(u))
                .Select(u => UserConverter.ToDomain(u))
                .Where(u => u != null)
                .ToList();
            return users;
        }

        public async Task<Dictionary<Guid, DomainThreeDModelDynamicAsset>> GetThreeDModelDynamicAssetsForProject(DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            var assets = new Dictionary<Guid, DomainThreeDModelDynamicAsset>();
            // The comments are fetched as domain objects and converted back to core comments so
            // they can sit inside the core asset; any that fail to convert are dropped.
            var comments = (await GetAssetComments(project, assetId, cancellationToken)).Select(c => CommentConverter.ToAlmetia(c)).Where(c => c != null).Cast<Almetia.Core.Model.IAlmetiaObject>().ToList();
            // No asset is fetched from the server: a ThreeDModelDynamicAsset is built locally with
            // only its id and comments set, and then converted.
            var asset = AssetConverter.ToDomain(new Almetia.Core.Model.Assets.ThreeDModelDynamicAsset
            {
                ObjectId = assetId,
                ContainedAlmetiaObjects = comments
            });
            // The result holds at most one entry, keyed by assetId, and is empty when the
            // converter returns null.
            if (asset != null)
            {
                assets[assetId] = asset;
            }
            return assets;
        }
    }
}
