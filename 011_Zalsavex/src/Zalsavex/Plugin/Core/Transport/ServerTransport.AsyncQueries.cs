/*
 * Read-side queries of the server transport: each method builds a project- or user-scoped path,
 * sends a GET through GetHttp, reads the body with ParseResponse and deserializes the JSON with
 * AlmetiaJsonSerializer. Converters then map the result to domain models. Asset relations and
 * comment replies catch any exception, log it and return an empty result, while the other methods
 * have no try block, so their failures reach the caller. Query parameters are built as key-value
 * pairs, so the same key can be repeated once per requested item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Serialization.Json;        // AlmetiaJsonSerializer
using Almetia.Core.Serialization.Json.Model;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Admin;

// Alias to avoid ambiguity with Transport.AssetRelations
using AlmetiaAssetRelations = Almetia.Core.Model.AssetRelations;
using Zalsavex.Plugin.Core.Models.Assets;
using Zalsavex.Plugin.Core.Models.Comments;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Organizations;
using Zalsavex.Plugin.Core.Models.Projects;
using Zalsavex.Plugin.Core.Models.Sync;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Transport.Models;

namespace Zalsavex.Plugin.Core.Transport
{
    /// <summary>
    /// Zalsavex server-backed transport.
    /// </summary>
    public sealed partial class ServerTransport : ITransport
    {
        /// <summary>
        /// The server answers with an array of relation entries, and only the one whose AssetId
        /// equals the requested id is kept. A null body, or an array with no match, yields
        /// DomainAssetRelations.Empty rather than an error.
        /// </summary>
        public async Task<DomainAssetRelations> GetAssetRelationsAsync(Guid assetId, DomainProject project, CancellationToken cancellationToken)
        {
            try
            {
                var response = await GetHttp($"/v1/projects/{project.ProjectId}/assets/{assetId}/relations", cancellationToken);
                var content = await response.ParseResponse();
                var relations = AlmetiaJsonSerializer.Deserialize<List<AssetRelationsResponse>>(content)?.FirstOrDefault(a => a.AssetId == assetId);
                // InstanceIds and BoardIds are passed with the null-forgiving operator, so a
                // matched entry whose lists are null hands those nulls to the constructor
                // unchanged.
                return relations == null ? DomainAssetRelations.Empty : new DomainAssetRelations(relations.AssetId, relations.InstanceIds!, relations.BoardIds!);
            }
            catch (Exception ex)
            {
                logger!.LogError(ex, "Failed to get asset relations for asset {AssetId}.", assetId);
                return DomainAssetRelations.Empty;
            }
        }

        public async Task<IEnumerable<DomainObject>> GetAssetsAsync(
            IEnumerable<DomainAssetType> types,
            IEnumerable<string>? excludedFields,
            DomainProject project,
            CancellationToken cancellationToken)
        {
            var almetiaTypes = AssetTypeConverter.ToAlmetia(types);

            var parameters = new List<KeyValuePair<string, string>>();
            // Each requested type becomes its own ObjectTypesField pair carrying the converted
            // Almetia type as an unsigned integer. For example, two types produce two pairs with
            // the same key.
            parameters.AddRange(almetiaTypes.Select(t => new KeyValuePair<string, string>(ObjectTypesField, ((UInt32)t).ToString())));

            if (excludedFields != null)
            {
                // Each excluded field name is passed through ToLowerCamelCase before it is sent
                // under ExcludedPropertiesField. A null collection adds no pairs.
                parameters.AddRange(excludedFields.Select(pn => new KeyValuePair<string, string>(ExcludedPropertiesField, pn.ToLowerCamelCase())));
            }

            var response = await GetHttp($"/v1/projects/{project.ProjectId}/assets", cancellationToken, parameters);

            var content = await response.ParseResponse();
            return ObjectConverter.ToDomain(AlmetiaJsonSerializer.Deserialize<IAlmetiaObject[]>(content).Select(d => PluginAlmetiaObjectConverter.ConvertFromJson(d)!));
        }

        public async Task<IDictionary<string, Boolean>> GetCurrentUserPermissionsAsync(IEnumerable<string> permissions, Guid organizationId, Guid userId, CancellationToken cancellationToken)
        {
            var parameters = permissions.Select(x => new KeyValuePair<string, string>(PermissionField, x));
            // This organization-scoped overload also passes organizationId as an extra GetHttp
            // argument, which the project-scoped overload below omits. The returned dictionary is
            // whatever the server sends, keyed by string.
            var response = await GetHttp($"/v1/authorize/user/{userId}/organization/{organizationId}/check", cancellationToken, parameters, organizationId);
            var content = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<IDictionary<string, Boolean>>(content)!;
        }

        public async Task<IDictionary<string, Boolean>> GetCurrentUserPermissionsAsync(IEnumerable<string> permissions, Guid userId, DomainProject project, CancellationToken cancellationToken)
        {
            var parameters = permissions.Select(x => new KeyValuePair<string, string>(PermissionField, x));
            var response = await GetHttp($"/v1/authorize/user/{userId}/projects/{project.ProjectId}/check", cancellationToken, parameters);
            var content = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<IDictionary<string, Boolean>>(content)!;
        }

        public async Task<IReadOnlyList<ChangesetMetadata>> GetChangesetIdsAfterAsync(
            long projectId,
            Guid? lastChangesetId,
            CancellationToken cancellationToken)
        {
            var url = $"/v1/projects/{projectId}/changesets";
            // A missing id and Guid.Empty are treated alike, and both request the bare changesets
            // path. Any other id is appended as the lastChangesetId query value.
            if (lastChangesetId.HasValue && lastChangesetId.Value != Guid.Empty)
            {
                url += $"?lastChangesetId={lastChangesetId.Value}";
            }
            logger.LogDebug("Fetching changesets from {Url}.", url);

            var response = await GetHttp(url, cancellationToken);
            var content = await response.ParseResponse();

            // The response is a JSON array of ChangesetMetadata objects.
            return AlmetiaJsonSerializer.Deserialize<List<ChangesetMetadata>>(content)
                   ?? new List<ChangesetMetadata>();
        }

        public async Task<IEnumerable<DomainComment>> GetCommentRepliesAsync(DomainProject project, Guid commentId, CancellationToken cancellationToken)
        {
            try
            {
                var response = await GetHttp($"/v1/projects/{project.ProjectId}/comments/{commentId}/replies", cancellationToken);
                var content = await response.ParseResponse();
                // Replies whose converted object is not an AlmetiaComment, or whose domain
                // conversion returns null, are dropped. This query is not materialized, so the
                // conversions run when the caller enumerates, after the method has returned and
                // outside this try block.
                return AlmetiaJsonSerializer.Deserialize<List<Comment>>(content)!
                    .Select(c => PluginAlmetiaObjectConverter.ConvertFromJson(c) as Almetia.Core.Model.AlmetiaComment)
                    .Where(c => c != null)
                    .Select(c => CommentConverter.ToDomain(c!))
                    .Where(c => c != null)!;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to get comment replies.");
            }

            // This line is reached only after a logged exception, because the try block returns on
            // success.
            return Enumerable.Empty<DomainComment>();
        }

        public async Task<IEnumerable<DomainBoard>> GetProjectBoardsAsync(long projectId, CancellationToken cancellationToken)
        {
            // There is no try block here, so HTTP, parsing or deserialization failures propagate
            // to the caller.
            var response = await GetHttp($"/v1/projects/{projectId}/boards", cancellationToken);

            var content = await response.ParseResponse();
            // Items that do not convert to an Almetia Board, or whose domain conversion returns null,
            // are dropped; the list is materialized so conversion happens before returning.
            var boards = AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Board[]>(content)!
                .Select(b => PluginAlmetiaObjectConverter.ConvertFromJson(b) as Almetia.Core.Model.Board)
                .Where(b => b != null)
                .Select(b => BoardConverter.ToDomain(b!))
                .Where(b => b != null)
                .ToList();

            // Nulls were filtered above, so the null-forgiving operator only adjusts the element
            // type of the returned list.
            return boards!;
        }
    }
}
