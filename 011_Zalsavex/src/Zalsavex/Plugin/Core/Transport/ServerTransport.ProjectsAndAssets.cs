/*
 * Project, board, changeset, comment, asset and representation calls against a REST API under
 * /v1/projects. Each method builds a path and, where needed, a JSON body with
 * AlmetiaJsonSerializer, sends it through GetHttp, PostJsonHttp or DeleteHttp, reads the response
 * text with ParseResponse, and maps the resulting DTOs to domain or core objects through converter
 * classes. EnsureSuccessStatusCode sits between a raw response and its caller. It reports success,
 * or a 402 status, for the organization taken from the request to subscriptionService. It then
 * passes any other failure to the response extension that takes the logger. DeleteHttp is one of
 * the callers that routes its responses through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.DTO;
using Almetia.Core.Serialization.Json.Model;
using Almetia.Core.Serialization.Json.REST;
using Almetia.UserManagement.Common.Model;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Cache;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Core.Serialization.Json;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.Services;
using Zalsavex.Plugin.Core.Transport.Authentication;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Transport.Interfaces;
using Zalsavex.Plugin.Core.Transport.Settings;
using Rhino.UI.Controls;
using Almetia.Core.Serialization;
using Zalsavex.Plugin.Core.Models.Data;
using Zalsavex.Plugin.Core.Serialization.CBOR.DTO;
using Board = Almetia.Core.Model.Board;
namespace Zalsavex.Plugin.Core.Transport
{
    public sealed partial class ServerTransport : ITransport
    {
        //! ------------------------------------------------------------------------------------------------

        private async Task<HttpResponseMessage> EnsureSuccessStatusCode(HttpResponseMessage response)
        {
            // Check if the response has organization ID in request headers and determine access status.
            var organizationId = ExtractOrganizationId(response.RequestMessage);

            // On success the organization is notified only when an ID could be read from the
            // request, and the response is returned unchanged.
            if (response.IsSuccessStatusCode)
            {
                // If successful: Notify subscription service
                if (organizationId.HasValue)
                {
                    subscriptionService.NotifyRequestSucceeded(organizationId.Value);
                }

                return response;
            }

            // If failed: Notify subscription service about 402 Payment Required
            if (response.StatusCode == HttpStatusCode.PaymentRequired && organizationId.HasValue)
            {
                // Only a 402 status with a known organization is reported as payment required.
                // Every other failure, or a 402 without an organization ID, goes straight to the
                // extension below.
                subscriptionService.NotifyPaymentRequired(organizationId.Value);
            }

            // Further handling of the failed response is left to the response extension that
            // receives the logger.
            return await response.EnsureSuccessStatusCode(logger);
        }

        //! ------------------------------------------------------------------------------------------------

        #region Projects
        public async Task<Almetia.Core.Model.Project> CreateProject(string projectName, Guid? organizationId, Guid? defaultBoardId, CancellationToken cancellationToken)
        {
            var projectCreateRequest = new Almetia.Core.Serialization.Json.REST.ProjectCreateRequest()
            {
                ProjectName = projectName,
                OrganizationId = organizationId,
                DefaultBoardId = defaultBoardId
            };

            // The organization header is always added. When organizationId is null,
            // Nullable<Guid>.ToString() yields an empty string, so the header is sent with an
            // empty value.
            var headers = new Dictionary<string, string>()
            {
                { OrganizationIdField, organizationId.ToString() }
            };

            // The REST request is first converted to its DTO form, and that DTO is what gets
            // serialized as the body.
            var bodyDTO = ProjectRequestConverter.Convert(projectCreateRequest);
            string body = AlmetiaJsonSerializer.Serialize(bodyDTO);

            // The organization ID travels twice here: once in the explicit header dictionary and
            // once as a separate argument to PostJsonHttp.
            var response = await PostJsonHttp("/v1/projects", body, cancellationToken, headers, organizationId);
            var responseString = await response.ParseResponse();
            // The response is read as the JSON model Project and then converted to the core model
            // Project that the method returns.
            var responseDTO = AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Project>(responseString);
            return ProjectConverter.Convert(responseDTO);
        }

        public async Task<bool> DeleteProject(DomainProject project, CancellationToken cancellationToken)
        {
            // Only an HttpRequestException turns into a false result. Any other exception, such as
            // a cancellation, reaches the caller.
            var success = false;
            try
            {
                await DeleteHttp($"/v1/projects/{project.ProjectId}", cancellationToken);
                success = true;
            }
            catch (HttpRequestException e)
            {
                logger.LogError(e, "{MethodName}: Connection failed.", nameof(DeleteProject));
            }

            return success;
        }
        #endregion Projects

        #region Changesets

        public async Task SendChangeset(Guid changeId, ICollection<DomainChange> changes, DomainProject project, CancellationToken cancellationToken, Guid? boardId)
        {
            // The changes are wrapped in one changeset with no parent and sent in a single bulk
            // call. The project supplies both its numeric ID and its GUID.
            var domainChangeset = new DomainChangeset()
            {
                ChangesetId = changeId,
                Changes = changes,
                ParentChangesetId = null,
                ProjectId = project.ProjectId,
                ProjectGuid = project.ProjectGuid,
                BoardId = boardId
            };

            await SendChangesetBulk(domainChangeset, project, cancellationToken);
        }


        public async Task<Board?> CreateBoard(
            string boardName,
            long projectId,
            CancellationToken cancellationToken)
        {
            var boardApiPath = $"/v1/projects/{projectId}/boards";

            // The object ID is generated on the client. This lets the returned Board reuse it
            // without reading anything from the response body.
            var request = new
            {
                name = boardName,
                almetiaObjectId = Guid.NewGuid()
            };

            var body = AlmetiaJsonSerializer.Serialize(request);

            // Credentials are read before the request is sent, but they are used only to fill in
            // the board's author.
            var user = userCredentialsProvider.GetUserCredentials();

            var response = await PostJsonHttp(
                boardApiPath,
                body,
                cancellationToken);

            // A non-success status returns null here instead of passing the response through a
            // status check.
            if (!response.IsSuccessStatusCode)
                return null;

            // The board is built from the request values alone. Its creator has Guid.Empty as ID,
            // the user's email or an empty string, and a fixed display name when the credentials
            // give none.
            var board = new Board
            {
                Name = request.name,
                ObjectId = request.almetiaObjectId,
                CreatedByUser = new User(
                    Guid.Empty,
                    user?.Email ?? string.Empty)
                {
                    CustomDisplayName =
                        user?.UserDisplayName ??
                        "(Zalsavex) Unknown Author"
                }
            };

            return board;
        }
        #endregion Changesets

        #region Comments
        public async Task<IEnumerable<DomainComment>> GetAssetComments(DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            // The asset is addressed by the project's numeric ID and the asset's GUID.
            var apiPath = $"/v1/projects/{project.ProjectId}/assets/{assetId}/comments";
            var response = await GetHttp(apiPath, cancellationToken);
            var responseString = await response.ParseResponse();
            // Items that do not convert to a AlmetiaComment, or that fail to map to a domain
            // comment, are dropped silently. The sequence is lazy, so the conversions run each
            // time the caller enumerates it.
            var comments = AlmetiaJsonSerializer.Deserialize<List<Almetia.Core.Serialization.Json.Model.Comment>>(responseString)
                .Select(c => PluginAlmetiaObjectConverter.ConvertFromJson(c) as AlmetiaComment)
                .Where(c => c != null)
                .Select(c => CommentConverter.ToDomain(c!))
                .Where(c => c != null)!;

            return comments!;
        }
        #endregion Comments

        #region Asset Relations
        public async Task<DomainAssetRelations> GetAssetRelations(DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            var apiPath = $"/v1/projects/{project.ProjectId}/assets/{assetId}/relations";
            var response = await GetHttp(apiPath, cancellationToken);
            var responseString = await response.ParseResponse();
            var relations = AlmetiaJsonSerializer.Deserialize<AlmetiaObjectRelationsResponseObject>(responseString);
            // The relations DTO is converted to the core relations type before it is mapped per
            // direction.
            AlmetiaObjectRelations? almetiaRelations = AlmetiaObjectRelationsObjectConverter.ConvertFromDTO(relations);

            // Each outgoing key is kept, and every relation under it is mapped to the domain form
            // with the project's numeric ID. For example, a key holding three relations becomes a
            // list of three domain relations.
            var outgoing = almetiaRelations!.Outgoing.ToDictionary(item => item.Key, item => item.Value.Select(r => RelationConverter.ConvertFromAlmetia(project.ProjectId, r)).ToList());
            // Incoming relations are mapped the same way, so both dictionaries share one key and
            // list shape.
            var incoming = almetiaRelations!.Incoming.ToDictionary(item => item.Key, item => item.Value.Select(r => RelationConverter.ConvertFromAlmetia(project.ProjectId, r)).ToList());

            return new DomainAssetRelations(outgoing, incoming);
        }
        #endregion Asset Relations
        #region Asset object
        public async Task<DomainObject?> GetAsset(DomainProject project, Guid assetId, CancellationToken cancellationToken)
        {
            var apiPath = $"/v1/projects/{project.ProjectId}/assets/{assetId}";
            var httpMessage = await GetHttp(apiPath, cancellationToken);

            // A 204 No Content status means the asset does not exist, so null is returned before
            // any body is parsed.
            if (httpMessage.StatusCode == HttpStatusCode.NoContent) //no asset, return empty
            {
                return null;
            }

            var responseString = await httpMessage.ParseResponse();
            // The body is deserialized as the IAlmetiaObject interface. It is then converted to
            // the plugin's object form, and from there to the domain object.
            var newAlmeTiaObj = AlmetiaJsonSerializer.Deserialize<IAlmetiaObject>(responseString);

            var jsonobj = PluginAlmetiaObjectConverter.ConvertFromJson(newAlmeTiaObj!);
            var obj = ObjectConverter.ToDomain(jsonobj);
            return obj!;
        }
        #endregion Asset objecta

        #region Representation

        public async Task<RepresentationBulkResponse> GetRepresentations(IEnumerable<DomainMimeType> mimeTypes, DomainProject project, CancellationToken cancellationToken = default)
        {
            // The sequence is materialized once so that the array length and the indexed reads
            // below agree.
            var mimeTypesList = mimeTypes.ToList();
            var bulkRequest = new RepresentationRequest[mimeTypesList.Count];
            for (var i = 0; i < bulkRequest.Length; i++)
            {
                // Each MIME type becomes one request, in input order. Two types produce a Data
                // array of two entries, and an empty input still posts an empty array.
                bulkRequest[i] = new RepresentationRequest
                {
                    MimeType = mimeTypesList[i].ToMimeString()
                };
            }

            var bodyString = AlmetiaJsonSerializer.Serialize(new RepresentationBulkRequest() { Data = bulkRequest });

            var httpMessage = await PostJsonHttp($"/v1/projects/{project.ProjectId}/representations/bulk", bodyString, cancellationToken);
            var responseString = await httpMessage.ParseResponse();
            var representations = AlmetiaJsonSerializer.Deserialize<RepresentationBulkResponse>(responseString);

            return representations!;
        }

        #endregion Representation

        //-------------------------------------------------------------------------------------

        public async Task<HttpResponseMessage> DeleteHttp(string url, CancellationToken cancellationToken, Guid? organizationId = null)
        {
            // The request is created with no body and the optional organization ID. The response
            // then goes through EnsureSuccessStatusCode, so subscription notifications apply to
            // deletes too.
            var response = await GetHttpClient().SendAsync(CreateRequest(url, null, HttpMethod.Delete, organizationId), cancellationToken);
            return await EnsureSuccessStatusCode(response);
        }
    }
}
