/*
 * Provides the transport's user and project HTTP calls, its PUT and POST helpers, and changeset
 * creation. The GET methods send a request through GetHttp, read the body with ParseResponse,
 * deserialize it with V2Json and convert the DTOs to domain objects. PutHttp and PostHttp check
 * the body size before building a request, and pass the response through EnsureSuccessStatusCode
 * with the logger. CreateChangeset collects model assets, loads the standard library model only
 * when a change needs it, converts the changes to entities and sends them in bulk with the highest
 * known version.
 */
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Exceptions.Auth;
using Zalsavex.Plugin.Core.Exceptions.TransportService;
using Zalsavex.Plugin.Core.Exceptions.TransportService.ServerTransport;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.Request;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Core.Serialization.Json;
using Zalsavex.Plugin.Core.Serialization.Json.Model;
using Zalsavex.Plugin.Core.Services.Application;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Transport.Authentication;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Transport.V2.Mappers;
using Zalsavex.Plugin.Core.Transport.V2.Model;
using Zalsavex.Plugin.Core.Util;
using Zalsavex.Plugin.Core.Util.Constants;
using ConverterProject = Zalsavex.Plugin.Core.Transport.Converters.ProjectConverter;


namespace Zalsavex.Plugin.Core.Transport;

/// <summary>
/// Service transport class for communicating with Zalsavex GRPC Service server.
/// </summary>
public sealed partial class ServerTransport2 : ITransport
{
    /// <summary>  Get list of projects for the user.
    /// </summary>
    public async Task<IEnumerable<DomainProject>> GetProjectsAsync(string? projectName, CancellationToken cancellationToken)
    {
        // The edit-permission filter is always sent, so the server is asked only for projects the
        // user may edit. The name filter is added only when a name is given.
        Dictionary<string, string> queryParameters = new()
        {
            {
                PermissionField, "PROJECT:EDIT"
            }
        };
        if (projectName is not null)
        {
            queryParameters.Add("name", projectName);
        }

        HttpResponseMessage response = await GetHttp("/v1/projects", cancellationToken, queryParameters);
        string jsonResponse = await response.ParseResponse();

        // A null deserialization result becomes an empty list, so a null JSON body yields no
        // projects instead of an exception.
        List<ProjectJsonDto> projectDtos = V2Json.Deserialize<List<ProjectJsonDto>>(jsonResponse) ?? [];

        List<DomainProject> domainProjects = new List<DomainProject>();
        foreach (var dto in projectDtos)
        {
            var domainProject = ConverterProject.ToDomain(dto);
            // DTOs that the converter maps to null are left out of the result.
            if (domainProject is not null)
            {
                domainProjects.Add(domainProject);
            }
        }

        // Takes the organization id of the first project that has a non-empty one. For ids null,
        // Guid.Empty and G, the result is G. If no project has one, null is passed on.
        var organizationId = domainProjects.Select(p => p.OrganizationId).FirstOrDefault(id => id.HasValue && id.Value != Guid.Empty);
        await EnrichProjectAuthorDisplayNamesAsync(domainProjects, organizationId, cancellationToken).ConfigureAwait(false);

        return domainProjects;
    }

    /// <summary>
    /// Gets user information from the server.
    /// </summary>
    public async Task<DomainUser> GetUserAsync(CancellationToken cancellationToken)
    {
        HttpResponseMessage response = await GetHttp("/v1/user", cancellationToken);
        string jsonResponse = await response.ParseResponse();

        var userDto = V2Json.Deserialize<UserDto>(jsonResponse);
        var convertedUser = UserDtoConverter.ToDomain(userDto);
        return convertedUser;
    }

    /// <summary>
    /// Gets user settings. Returns null if settings do not exist (HTTP 204).
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<UserSettings?> GetUserSettingsAsync(CancellationToken cancellationToken)
    {
        string url = "/v1/user/settings";

        try
        {
            HttpResponseMessage response = await GetHttp(url, cancellationToken);
            logger.LogInformation("Get user settings: {StatusCode} Url: {Url}", response.StatusCode, url);

            // The 204 check comes before ParseResponse, so an empty body is never deserialized.
            // Callers get null for "no settings".
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return null;
            }

            string jsonResponse = await response.ParseResponse();

            var userSettings = V2Json.Deserialize<UserSettingsRequest>(jsonResponse);
            // A null DTO or a null PropertyBlob gives a new default UserSettings, so only a 204
            // response returns null.
            return userSettings?.PropertyBlob ?? new UserSettings();
        }
        catch (HttpRequestException error)
        {
            // Only HttpRequestException is logged with the URL and wrapped in
            // GetUserSettingsHttpException. Any other exception propagates unchanged.
            string err = $"Failed to get user settings. Url: {url}";
            logger.LogError(error, "{ErrorMessage}", err);
            throw new GetUserSettingsHttpException(error.Message, error);
        }
    }

    private async Task<HttpResponseMessage> PutHttp(string url, string jsonBody, CancellationToken cancellationToken)
    {
        // The size check runs before the request is built, so an oversized body is never sent.
        ThrowIfLargeThanRequestLimit(jsonBody);

        var request = CreateRequest(url, jsonBody, HttpMethod.Put);

        // The response is awaited first, and a non-success status then goes through the logging
        // EnsureSuccessStatusCode extension.
        var response = await (await GetHttpClient().SendAsync(request, cancellationToken)).EnsureSuccessStatusCode(logger);
        return response;
    }

    private async Task<HttpResponseMessage> PostHttp(string url, string? jsonBody, CancellationToken cancellationToken, IEnumerable<KeyValuePair<string, string>>? queryParameters = null)
    {
        ThrowIfLargeThanRequestLimit(jsonBody);

        // Unlike PutHttp, POST requests can carry query parameters, which are appended to the URL
        // before the request is created.
        url = await url.BuildUrlWithQuery(queryParameters);

        var request = CreateRequest(url, jsonBody, HttpMethod.Post);

        var response = await (await GetHttpClient().SendAsync(request, cancellationToken)).EnsureSuccessStatusCode(logger);
        return response;
    }

    public async Task CreateChangeset(DomainChangeset request, Guid assetId, DomainProject project, CancellationToken cancellationToken)
    {
        // Collects only changed objects that are DomainThreeDModelDynamicAsset with IsModel set.
        // If Changes is null, assets is null as well.
        var assets = request.Changes?
            .Select(c => c.Object)
            .OfType<DomainThreeDModelDynamicAsset>()
            .Where(a => a.IsModel)
            .ToList();

        // The options are read once here, so the whole conversion uses one snapshot.
        var coreOptions = coreOptionsMonitor.CurrentValue;

        // The comparison with true turns a null Changes into false, so the standard library model
        // is fetched only when at least one change needs it. Otherwise null is passed to the
        // converter.
        var hasBuiltInThreeDObjects = request.Changes?.Any(change => NeedsStandardLibrary(change?.Object)) == true;
        var libraryModel = hasBuiltInThreeDObjects
            ? await standardLibraryService.GetLibraryModelAsync(cancellationToken).ConfigureAwait(false)
            : (StandardLibraryModel?)null;

        var entities = DomainToGrpcChangesetConverter.ToEntities(request, assetId, coreOptions.InstanceProperties, assets, libraryModel);

        // The version is worked out from the asset id and the collected model assets, then handed
        // to the bulk send together with the entities.
        int maxKnownVersion = ResolveMaxKnownVersion(assetId, assets);

        await SendChangesetBulk(request.ChangesetId, entities, project, assetId, maxKnownVersion, cancellationToken).ConfigureAwait(false);
    }
}
