using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.Model;
using Almetia.UserManagement.Common.Model;
using Almetia.UserManagement.Common.Serialization.Json.Converter;
using Almetia.UserManagement.Common.Serialization.Json.Model;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Transport.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Transport
{
    public sealed partial class ServerTransport : ITransport
    {
        /// <summary>
        /// Looks up one project by its numeric id, so unlike the name overload it does not pass
        /// through the list filtering.
        /// </summary>
        public async Task<DomainProject> GetProject(long projectId, CancellationToken cancellationToken)
        {
            var response = await GetHttp($"/v1/projects/{projectId}",
            cancellationToken);
            var jsonString = await response.ParseResponse();
            return Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(
                AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Project>(jsonString)).ToDomain();
        }

        /// <summary>
        /// Reuses the name-filtered list and takes its first entry, giving the default value (null
        /// for a reference type) when nothing matches.
        /// </summary>
        public async Task<DomainProject> GetProject(CancellationToken cancellationToken, string projectName) =>
            (await GetProjects(cancellationToken, projectName)).FirstOrDefault();

        public async Task<IEnumerable<DomainProject>> GetProjects(CancellationToken cancellationToken, string projectName)
        {
            // The filter always asks for projects with PROJECT:EDIT permission; the Where drops
            // the name pair when projectName is null, so only the permission filter is sent.
            var response = await GetHttp($"/v1/projects", cancellationToken,
                new Dictionary<string, string>()
                {
                    { PermissionField, "PROJECT:EDIT" },
                    { "name" , projectName }
                }.Where(kvp => kvp.Value != null));
            var jsonString = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<List<Almetia.Core.Serialization.Json.Model.Project>>(jsonString)
                .Select(p => Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(p))
                .Select(p => p.ToDomain())
                .Where(p => p != null).ToList();
        }

        /// <summary>
        /// Gets the list of users in the project
        /// </summary>
        /// <param name="project">The project to get user.</param>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        /// <returns>A list of user who has access to the project.</returns>
        public async Task<IEnumerable<DomainUser>> GetProjectUsers(DomainProject project, CancellationToken cancellationToken)
        {
            // Only ProjectId is read from the project, and a null project throws here before any
            // request is made.
            var response = await GetHttp($"/v1/projects/{project.ProjectId}/user", cancellationToken);
            var jsonString = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<List<Almetia.UserManagement.Common.Serialization.Json.Model.User>>(jsonString)
                                    .Select(u => Almetia.UserManagement.Common.Serialization.Json.Converter.UserConverter.Convert(u))
                                    .Select(u => u.ToDomain())
                                    .Where(u => u != null).ToList();
        }

        public async Task<DomainUser> GetUserDetail(CancellationToken cancellationToken)
        {
            var response = await GetHttp("/v1/user", cancellationToken);
            var jsonString = await response.ParseResponse();
            return AlmetiaJsonSerializer.Deserialize<Almetia.UserManagement.Common.Serialization.Json.Model.User>(jsonString)
                .Convert().ToDomain();
        }

        public async Task<UserSettings> GetUserSettings(CancellationToken cancellationToken)
        {
            var url = $"/v1/user/settings";
            try
            {
                var response = await GetHttp(url, cancellationToken);
                logger.LogInformation("Get user settings: {StatusCode} Url: {Url}", response.StatusCode, url);
                // A 204 response means there are no stored settings; returning null before
                // ParseResponse keeps the empty body from being deserialized.
                if(response.StatusCode == HttpStatusCode.NoContent) { return null; }
                var jsonString = await response.ParseResponse();
                // Only the PropertyBlob of the wrapper is handed back to the caller.
                return AlmetiaJsonSerializer.Deserialize<UserSettingsRequest>(jsonString).PropertyBlob;
            }
            catch (HttpRequestException httpEx)
            {
                // Only HttpRequestException is logged and wrapped here, with the original kept as
                // inner exception; other exceptions, such as cancellation, propagate unchanged.
                var errorMessage = $"Failed to get user settings. Url: {url}";
                logger.LogError(httpEx,"{ErrorMessage}", errorMessage);
                throw new GetUserSettingsHttpException(httpEx.Message, httpEx);
            }
        }

        public async Task<string> GetViewerRepresentation(string resourceKey,
            CancellationToken cancellationToken)
        {
            var response = await GetHttp($"/v1/resources/{resourceKey}", cancellationToken);
            var jsonString = await response.ParseResponse();
            var representation = AlmetiaJsonSerializer.Deserialize<Representation>(jsonString);
            // A null representation or missing signed URI becomes an empty string, so callers get
            // no null.
            return representation?.SignedUri ?? string.Empty;
        }

        /// <summary>
        /// Sends a JSON POST and returns the response only after the status check has been applied.
        /// </summary>
        internal async Task<HttpResponseMessage> PostHttpInternalAsync(string jsonBody, string url, IEnumerable<KeyValuePair<string, string>> queryParameters,
            Guid? organizationId, CancellationToken cancellationToken)
        {
            // The size check runs first, so an oversized body fails before the URL is built or
            // anything is sent.
            ThrowIfLargeThanRequestLimit(jsonBody);
            url = await url.BuildUrlWithQuery(queryParameters);
            var request = CreateRequest(url, jsonBody, HttpMethod.Post, organizationId);
            var response = await GetHttpClient().SendAsync(request, cancellationToken);
            // The checked response replaces the original, so callers get whatever
            // EnsureSuccessStatusCode returns.
            response = await EnsureSuccessStatusCode(response);
            return response;
        }
    }
}
