/*
 * Handles the user, organization, project, board and permission calls to the server over HTTP,
 * along with the request helpers they share. Each public method builds a path, query pairs or a
 * JSON body. It sends them through GetHttp, PostJsonHttp or PutJsonHttp, which use CreateRequest
 * to prepend the configured ApiEndpoint, gzip any body and attach an optional organization id,
 * then send on a named HttpClient. Responses are checked for success, deserialized from JSON and
 * mapped in two stages: first by a library converter into its model, then by a Converters mapper
 * into Domain types, with null results dropped. Options are read from coreOptionsMonitor on every
 * call, so the endpoint and the size limit follow the current configuration. Write helpers check
 * the body size before any request object is built.
 */
using Almetia.Core.Serialization.Json.Feed;
using Almetia.Core.Serialization.Json.Model;
using Almetia.Core.Serialization.Json.Request;
using Almetia.Core.Serialization.Json.Response;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.Transport.Converters;
using Almetia.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Request.SingleOperations;
using BoardCopyModel = Almetia.Core.Serialization.Json.Request.SingleOperations.BoardCopyModel;
using Zalsavex.Plugin.Core.Net;
using Publisher = Almetia.Core.Serialization.Json.Model.Publisher;
using Zalsavex.Plugin.Core.Helpers;
using Almetia.Core.Serialization.Json.Request.ApplicationAccessControl;
using Almetia.UserManagement.Common.Model;
using Almetia.UserManagement.Common.Serialization.Json.Converter;
using Almetia.UserManagement.Common.Serialization.Json.Model;
using Zalsavex.AccountManagement.Common.Serialization.Json.Converter;
using Zalsavex.AccountManagement.Common.Serialization.Json.Response;
using Almetia.Core.Serialization.Json.Response.Organization;
using Almetia.ResourceManagement.Common.Models;
using Almetia.ResourceManagement.Common.Serialization.Json;
using Zalsavex.AccountManagement.Common.Model;
using Zalsavex.Plugin.Core.Models.UserManagements;
using System.IO;
using System.Net;

namespace Zalsavex.Plugin.Core.Transport;

/// <summary>Client for Morpheus.</summary>
public sealed partial class ServerTransport : ITransport
{
    /// <summary>
    /// The two DomainAssetType values grouped here as dynamic: ThreeDModelDynamicAsset and
    /// SheetSet; the array is shared by all instances.
    /// </summary>
    private static readonly DomainAssetType[] DynamicAssetTypes = new[] { DomainAssetType.ThreeDModelDynamicAsset, DomainAssetType.SheetSet };

    /// <summary>
    /// Serializes the settings and PUTs them. The private EnsureSuccessStatusCode turns a failure
    /// status into an HttpRequestException that carries the response body. A body at or above the
    /// configured size limit throws RequestSizeLimitException before anything is sent.
    /// </summary>
    public async Task SendUserSettings(UserSettings settings, CancellationToken cancellationToken)
    {
        var response = await PutJsonHttp($"/mrphsapi/users/{ZalsavexPluginServerUrl.UserSettings}", settings.ToJson(), cancellationToken);
        await EnsureSuccessStatusCode(response);
    }

    /// <summary>
    /// Reads the settings back from the same path SendUserSettings writes to. Failure uses
    /// HttpResponseMessage's own EnsureSuccessStatusCode, so the exception carries no response
    /// body.
    /// </summary>
    public async Task<UserSettings> GetUserSettings(CancellationToken cancellationToken)
    {
        var response = await GetHttp($"/mrphsapi/users/{ZalsavexPluginServerUrl.UserSettings}", cancellationToken);
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        return jsonString.ToObject<UserSettings>();
    }

    /// <summary>
    /// Returns null when the response has no users list or the list is empty. One user is mapped to
    /// a DomainUser. More than one makes SingleOrDefault throw InvalidOperationException.
    /// </summary>
    public async Task<DomainUser?> GetUser(CancellationToken cancellationToken)
    {
        var response = await GetHttp($"/ac/{ZalsavexPluginServerUrl.User}", cancellationToken);
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        var userResponse = jsonString.ToObject<UserResponse>();
        if (userResponse?.Users == null || !userResponse.Users.Any())
        {
            return null;
        }
        var user = userResponse.Users.Select(u => (Converter.ToAlmetia(u) as Almetia.UserManagement.Common.Model.User))
            .Select(Converters.UserConverter.ToDomain)
            .SingleOrDefault();
        return user;
    }

    /// <summary>
    /// The returned sequence is a deferred LINQ query, so the conversions run each time the caller
    /// enumerates it, not inside this method.
    /// </summary>
    public async Task<IEnumerable<DomainOrganization>> GetOrganizations(Guid userId, CancellationToken cancellationToken)
    {
        var organizationRequset = new OrganizationRequest
        {
            UserId = userId
        };
        // The request object is flattened into query pairs, and GetHttp URL-encodes them onto
        // OrganizationRequest.RequestUriString.
        var response = await GetHttp(OrganizationRequest.RequestUriString, cancellationToken, organizationRequset.ToParameterCollection());
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        var organizations = jsonString.ToObject<ICollection<Zalsavex.AccountManagement.Common.Serialization.Json.Model.Organization>>();
        var result = organizations.Select(o => Converter.ToAlmetia(o) as Zalsavex.AccountManagement.Common.Model.Organization)
            .Select(Converters.OrganizationConverter.ToDomain)
            .Where(x => x != null)
            .Select(x => x!);
        return result;
    }

    public async Task<IEnumerable<DomainProject>> GetOrganizationProjects(Guid organizationId, bool edit, CancellationToken cancellationToken)
    {
        // e = 0 is view filter, e = 1 is edit. Default in Morpheus for missing e is view.
        var parameters = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("e", edit ? "1" : "0")
        };
        // For example, edit = true sends "/mrphsapi/organizations/{id}/projects?e=1".
        var response = await GetHttp($"/mrphsapi/organizations/{organizationId}/projects", cancellationToken, parameters);
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        var projects = jsonString.ToObject<ICollection<Almetia.Core.Serialization.Json.Model.Project>>();
        // Deferred like GetOrganizations: the returned sequence converts projects each time it is
        // enumerated.
        var result = projects.Select(p => Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(p))
                             .Select(Converters.ProjectConverter.ToDomain)
                             .Where(x => x != null)
                             .Select(x => x!);
        return result;
    }

    public async Task<IEnumerable<DomainUser>> GetOrganizationUsers(Guid organizationId, CancellationToken cancellationToken)
    {
        // Lists the organization's users from the "developers" path. The response is deserialized
        // as UserManagement JSON users and mapped to DomainUser, with null results skipped.
        var response = await GetHttp($"/mrphsapi/organizations/{organizationId}/developers", cancellationToken);
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        var users = jsonString.ToObject<ICollection<Almetia.UserManagement.Common.Serialization.Json.Model.User>>();
        var result = users.Select(u => Almetia.UserManagement.Common.Serialization.Json.Converter.UserConverter.Convert(u))
                          .Select(Converters.UserConverter.ToDomain)
                          .Where(x => x != null)
                          .Select(x => x!);
        return result;
    }

    public async Task<IEnumerable<DomainUser>> GetProjectUsers(DomainProject? project, CancellationToken cancellationToken)
    {
        // A null project, or one without a ProjectId, sends ResourceId 0 rather than failing.
        var request = new UserRequest
        {
            ResourceId = project?.ProjectId ?? 0
        };
        var response = await GetHttp(UserRequest.RequestUriString, cancellationToken, request.ToParameterCollection());
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        var users = jsonString.ToObject<ICollection<Almetia.UserManagement.Common.Serialization.Json.Model.User>>();
        var result = users.Select(u => Almetia.UserManagement.Common.Serialization.Json.Converter.UserConverter.Convert(u))
            .Select(Converters.UserConverter.ToDomain)
            .Where(x => x != null)
            .Select(x => x!);
        return result;
    }

    /// <summary>
    /// Returns a map from each key in the response to whether access is granted. A project with no
    /// ProjectId is sent as 0. If the response repeats a key, ToDictionary throws
    /// ArgumentException.
    /// </summary>
    public async Task<IDictionary<string, bool>> GetAuthorizeUserProjectsCheck(
        Guid userId, 
        DomainProject project, 
        IEnumerable<string> permissions, 
        CancellationToken cancellationToken)
    {
        var authorizeUserProjectCheckRequest = new AppAuthorizeUserProjectsCheckRequest
        {
            UserId = userId,
            ProjectId = project.ProjectId ?? 0,
            Permissions = permissions
        };
        var response = await GetHttp(AppAuthorizeUserProjectsCheckRequest.RequestUriString, cancellationToken, authorizeUserProjectCheckRequest.ToParameterCollection());
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        // The body is read as a collection of (Key, Hasaccess) pairs and then copied into a
        // dictionary keyed by Key.
        var organizationIds = jsonString.ToObject<ICollection<(string Key, bool Hasaccess)>>();
        var organizationIdGuids = 
            organizationIds.Select(x => new KeyValuePair<string, bool>(x.Key, x.Hasaccess))
            .ToDictionary(k => k.Key, v => v.Value);
        return organizationIdGuids;
    }

    /// <summary>
    /// Same flow as GetAuthorizeUserProjectsCheck, but scoped by organization id; duplicate keys in
    /// the response make ToDictionary throw.
    /// </summary>
    public async Task<IDictionary<string, bool>> GetAuthorizeUserOrganizationCheck(Guid userId, Guid organizationId, IEnumerable<string> permissions, CancellationToken cancellationToken)
    {
        var authorizeUserOrganizationCheckRequest = new AppAuthorizeUserOrganizationsCheckRequest
        {
            UserId = userId,
            OrganizationId = organizationId,
            Permissions = permissions
        };
        // The permissions sequence travels inside the request object and reaches the server only
        // through ToParameterCollection's query pairs.
        var response = await GetHttp(AppAuthorizeUserOrganizationsCheckRequest.RequestUriString, cancellationToken, authorizeUserOrganizationCheckRequest.ToParameterCollection());
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        var organizationIds = jsonString.ToObject<ICollection<(string Key, bool Hasaccess)>>();
        var organizationIdGuids =
            organizationIds.Select(x => new KeyValuePair<string, bool>(x.Key, x.Hasaccess))
            .ToDictionary(k => k.Key, v => v.Value);
        return organizationIdGuids;
    }

    /// <summary>
    /// The project must carry ProjectId, ProjectKey and Organization.OrganizationId. A missing
    /// ProjectId or OrganizationId makes .Value throw InvalidOperationException, and a null
    /// Organization throws NullReferenceException. The null-forgiving operator on ProjectKey does
    /// not check anything.
    /// </summary>
    public async Task AddUserToProject(Guid userId, DomainProject project, Enums.ProjectRole role, CancellationToken cancellationToken)
    {
        var addUserRequest = new AddUserProjectRequest
        {
            UserId = userId,
            ResourceId = project.ProjectId!.Value,
            ResourceKey = project.ProjectKey!,
            RoleKey = role.ToString(),
            Organizationid = project.Organization!.OrganizationId!.Value,
        };
        // Sent as a POST with a JSON body, so it is subject to the size check. It uses the private
        // status check that puts the response body into the exception message.
        var response = await PostJsonHttp(AddUserProjectRequest.RequestUriString, addUserRequest.ToJson(), cancellationToken);
        await EnsureSuccessStatusCode(response);
    }

    public async Task SendChangesetsArtifacts(IEnumerable<DomainArtifact> artifacts, Guid changesetId, DomainProject project, CancellationToken cancellationToken)
    {
        // Artifacts whose ToAlmetia result is null are dropped before the cast, so Cast cannot
        // fail on them. Each remaining artifact is wrapped in an ArtifactCreateRequest and
        // serialized as one JSON body for the Changeset publisher type.
        var jsonBody = artifacts.Select(a => a.ToAlmetia())
            .Where(a => a is not null)
            .Cast<Almetia.Core.Model.Artifact>()
            .Select(q => new ArtifactCreateRequest(q))
            .ToJson(IncludeFields, Publisher.PublisherTypes.Changeset);
        // The changeset id travels as a query parameter under ChangesetIdField. The project's
        // organization id is attached to the request itself, and a null Organization throws
        // NullReferenceException here.
        var response = await PostJsonHttp($"/mrphsapi/changesets/{ZalsavexPluginServerUrl.Artifacts}", jsonBody, cancellationToken, new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(ChangesetIdField, changesetId.ToString()) }, project.Organization!.OrganizationId);
        await EnsureSuccessStatusCode(response);
    }
    
    public async Task<CommunityAuthResponse> GetCommunityAuthToken(CancellationToken cancellationToken)
    {
        // Like the other paths this one starts with a slash, so it is appended to ApiEndpoint
        // as written.
        var response = await GetHttp($"/communityapi/tokenexchange/clientcredentials", cancellationToken);
        // On success the body is deserialized straight into CommunityAuthResponse, with no extra
        // mapping step.
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        return jsonString.ToObject<CommunityAuthResponse>();
    }

    #region Private methods
    
    /// <summary>
    /// Rejects an oversized body before building the request. It returns as soon as the response
    /// headers arrive, so the caller still has to check the status and read the content.
    /// </summary>
    private async Task<HttpResponseMessage> PutJsonHttp(string url, string jsonBody, CancellationToken cancellationToken, Guid? organizationId = default)
    {
        ThrowIfLargeThanRequestLimit(jsonBody);
        var request = CreateRequest(url, jsonBody, HttpMethod.Put, organizationId: organizationId);

        return await GetHttpClient().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    private async Task<HttpResponseMessage> PostJsonHttp(string url, string jsonBody, CancellationToken cancellationToken, IEnumerable<KeyValuePair<string, string>>? queryParameters = default, Guid? organizationId = default)
    {
        ThrowIfLargeThanRequestLimit(jsonBody);
        // FormUrlEncodedContent percent-encodes the pairs. For example, [("to","42")] becomes
        // "to=42". An empty list yields an empty string, so no "?" is appended.
        var query = queryParameters is not null ? await new FormUrlEncodedContent(queryParameters).ReadAsStringAsync() : default;
        var request = CreateRequest(string.IsNullOrEmpty(query) ? url : $"{url}?{query}", jsonBody, HttpMethod.Post, organizationId: organizationId);

        return await GetHttpClient().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    private async Task<HttpResponseMessage> DeleteHttp(string url, CancellationToken cancellationToken, Guid? organizationId = default)
    {
        // No body is attached because jsonBody is null, so the request carries no Content.
        var request = CreateRequest(url, jsonBody: default, HttpMethod.Delete, organizationId: organizationId);
        return await GetHttpClient().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    /// <summary>
    /// Builds the query exactly as PostJsonHttp does. There is no size check because a GET has no
    /// body.
    /// </summary>
    private async Task<HttpResponseMessage> GetHttp(string url, CancellationToken cancellationToken, IEnumerable<KeyValuePair<string, string>>? queryParameters = default, Guid? organizationId = default)
    {
        var query = queryParameters is not null ? await new FormUrlEncodedContent(queryParameters).ReadAsStringAsync() : default;
        var request = CreateRequest(string.IsNullOrEmpty(query) ? url : $"{url}?{query}", default, HttpMethod.Get, organizationId: organizationId);

        return await GetHttpClient().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    /// <summary>
    /// Counts the UTF-8 bytes of the uncompressed JSON, not the gzipped size that is actually sent.
    /// The limit is inclusive: with a limit of 1000, a 1000-byte body already throws. The limit is
    /// read from CurrentValue each time, so a reloaded option applies to the next call.
    /// </summary>
    private void ThrowIfLargeThanRequestLimit(string jsonBody)
    {
        var requestSize = Encoding.UTF8.GetByteCount(jsonBody);
        var limit = coreOptionsMonitor.CurrentValue.MaxRequestSizeInBytes;
        if (requestSize >= limit)
        {
            // N0 formats the limit with group separators, for example 1,000,000. The current size
            // is printed unformatted.
            throw new RequestSizeLimitException(
                $"Request payload exceed limit {limit:N0} bytes, current size is {requestSize} bytes.");
        }
    }

    /// <summary>
    /// Unlike HttpResponseMessage.EnsureSuccessStatusCode, this puts the response body into the
    /// exception message. Calls written as response.EnsureSuccessStatusCode() bind to the instance
    /// method, not to this one.
    /// </summary>
    private async Task<HttpResponseMessage> EnsureSuccessStatusCode(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        // The body is read first even for a 401. It is then replaced by the fixed text
        // "Unauthorized", so a 401 body never reaches the message.
        var content = await response.Content.ReadAsStringAsync();
        var customError = response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Unauthorized",
            _ => null
        };
        if (customError is not null)
        {
            content = customError;
        }
        // For example: "Received HTTP NotFound response from {uri}: {body}". The URI is left blank
        // if the response has no RequestMessage.
        var message = $"Received HTTP {response.StatusCode} response from {response.RequestMessage?.RequestUri}: {content}";

        throw new HttpRequestException(message);
    }

    private OrganizationHttpRequestMessage CreateRequest(string url, string? jsonBody, HttpMethod method, Guid? organizationId = default)
    {
        // ApiEndpoint and url are joined by plain string concatenation, so the separating slash
        // has to come from the paths, which all begin with "/". The organization id rides on the
        // message for later lookup by ExtractOrganizationId.
        var r = new OrganizationHttpRequestMessage(method, coreOptionsMonitor.CurrentValue.ApiEndpoint + url, organizationId);
        if (jsonBody is not null)
        {
            // Bodies are sent as UTF-8 JSON wrapped in CompressedContent with GZip, so every POST
            // and PUT body goes out compressed.
            r.Content =
                new CompressedContent(new StringContent(jsonBody, Encoding.UTF8,
                        MediaTypeNames.Application.Json), HttpContentEncodingFormat.GZip);
        }
        return r;
    }

    /// <summary>
    /// Looks the organization id up in two places. A typed OrganizationHttpRequestMessage returns
    /// its OrganizationId directly. Any other request falls back to the Properties bag under
    /// OrganizationRequestContextKey, where only a Guid value counts.
    /// </summary>
    private static Guid? ExtractOrganizationId(HttpRequestMessage? request)
    {
        if (request is null)
        {
            return null;
        }

        if (request is OrganizationHttpRequestMessage organizationRequest)
        {
            return organizationRequest.OrganizationId;
        }

        var properties = request.Properties;
        if (properties.TryGetValue(OrganizationHttpRequestMessage.OrganizationRequestContextKey, out var rawOrganizationId)
            && rawOrganizationId is Guid organizationId)
        {
            // A Guid.Empty found in the property bag is returned as null, so callers see "no
            // organization" instead of an empty id.
            return organizationId == Guid.Empty ? null : organizationId;
        }

        return null;
    }

    /// <summary>
    /// Fetches all projects, drops null entries both before and after conversion, and, when
    /// projectName is given, keeps only exact case-sensitive name matches. ToList materializes the
    /// result, so later enumeration does not repeat the conversion.
    /// </summary>
    private async Task<IEnumerable<DomainProject>> GetProjects(CancellationToken cancellationToken, string? projectName = default)
    {
        var response = await GetHttp($"/mrphsapi/projects", cancellationToken);
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        var projects = jsonString.ToObject<ICollection<Almetia.Core.Serialization.Json.Model.Project?>>().Where(x => x is not null).Select(x => x!);
        var result = projects.Select(p => Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(p))
            .Select(Converters.ProjectConverter.ToDomain)
            .Where(x => x is not null && (projectName is null || x.ProjectName == projectName))
            .Select(x => x!).ToList();
        return result;
    }

    private async Task<IEnumerable<DomainBoard>> GetBoards(long projectId, CancellationToken cancellationToken)
    {
        var parameters = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("to", projectId.ToString())
        };
        // For example, projectId 42 requests "/mrphsapi/boards?to=42".
        var response = await GetHttp("/mrphsapi/boards", cancellationToken, parameters);
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        var boards = jsonString.ToObject<ICollection<Almetia.Core.Serialization.Json.Model.Board?>>().Where(x => x is not null).Select(x => x!);
        // Null boards are filtered after the library conversion and again after domain mapping,
        // and the list is materialized before returning.
        var result = boards
            .Select(b => Almetia.Core.Serialization.Json.Converter.BoardConverter.Convert(b))
            .Where(b => b != null)
            .Select(Converters.BoardConverter.ToDomain)
            .Where(x => x is not null).Select(x => x!).ToList();
        return result;
    }

    /// <summary>
    /// The default board id travels in the body as DefaultFolderId. The organization id is sent
    /// only as a query parameter, not attached to the request message.
    /// </summary>
    private async Task<Almetia.Core.Model.Project?> CreateProjectRequest(string projectName, Guid? organizationId, Guid? defaultBoardId, CancellationToken cancellationToken)
    {
        var jsonBody = new CreateDocumentRequest
        {
            Name = projectName,
            DefaultFolderId = defaultBoardId
        }.ToJson();
        var queryParameters = new List<KeyValuePair<string, string>>();
        // With no organization id the query list stays empty, and PostJsonHttp then adds no "?" to
        // the URL.
        if (organizationId is not null)
        {
            queryParameters.Add(new(OrganizationId, organizationId.ToString()!));
        }
        var response = await PostJsonHttp($"/mrphsapi/projects", jsonBody, cancellationToken, queryParameters);
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        // The response is parsed into a generic JSON object and then converted into the library's
        // Project model, which may be null.
        var project = Converter.PluginParseJObject(jsonString);
        
        return Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(project);
    }

    /// <summary>
    /// Unlike CreateProjectRequest, the target organization id is both added to the query and
    /// attached to the request message.
    /// </summary>
    private async Task<Almetia.Core.Model.Project?> CopyProjectRequest(long projectId, string projectName, Guid? targetOrganizationId, Guid? changesetId, CancellationToken cancellationToken)
    {
        var jsonBody = new DuplicateDocumentRequest
        {
            Name = projectName,
            ResourceId = projectId,
            ChangesetId = changesetId
        }.ToJson();
        var queryParameters = new List<KeyValuePair<string, string>>();
        if (targetOrganizationId is not null)
        {
            queryParameters.Add(new(OrganizationId, targetOrganizationId.ToString()!));
        }
        // The body carries the source ResourceId, the new name and an optional ChangesetId.
        var response = await PostJsonHttp($"{DuplicateDocumentRequest.RequestUriString}", jsonBody, cancellationToken, queryParameters, targetOrganizationId);
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        var project = Converter.PluginParseJObject(jsonString);
        
        return Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(project);
    }

    private async Task<Almetia.Core.Model.Board?> CreateBoardRequest(string boardName, long projectId, CancellationToken cancellationToken)
    {
        var jsonBody = new CreateDocumentRequest
        {
            Name = boardName
        }.ToJson();
        var parameters = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string> ("to", projectId.ToString())
        };
        var response = await PostJsonHttp($"/mrphsapi/boards", jsonBody, cancellationToken, parameters);
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        // The parsed object goes through the general ToAlmetia conversion. The "as" cast returns
        // null if the result is not a Board.
        var board = Converter.ToAlmetia(Converter.PluginParseJObject(jsonString));
        
        return board as Almetia.Core.Model.Board;
    }

    /// <summary>
    /// The source board id is sent as a query parameter under IdField, and the new name and
    /// optional changeset go in the JSON body.
    /// </summary>
    private async Task<DomainBoard?> CopyBoardRequest(long projectId, Guid boardId, string copyName, Guid? changesetId, CancellationToken cancellationToken)
    {
        var jsonBody = new BoardCopyModel
        {
            CopyName = copyName,
            ChangesetId = changesetId
        }.ToJson();
        var parameters = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string> (IdField, boardId.ToString())
        };
        var response = await PostJsonHttp($"/mrphsapi/{ZalsavexPluginServerUrl.CopyBoard}", jsonBody, cancellationToken, parameters);
        var jsonString = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        var board = Converter.PluginParseJObject(jsonString);
        
        // Converts the response in two stages, library Board and then DomainBoard, and either
        // stage may produce null.
        return Converters.BoardConverter.ToDomain(Almetia.Core.Serialization.Json.Converter.BoardConverter.Convert(board));
    }
    
    /// <summary>
    /// Does nothing when logsDirectory is null or empty. Otherwise it writes the JSON to
    /// failedRequest_{guid}.json, replacing any file with that name.
    /// </summary>
    private void StoreFailedRequest(string jsonString, Guid guid)
    {
        if (string.IsNullOrEmpty(logsDirectory))
        {
            return;
        }
        var file = $"failedRequest_{guid}.json";
        var fullPath = Path.Combine(logsDirectory, file);
        try
        {
            File.WriteAllText(fullPath, jsonString);
            logger.LogInformation("Failed request is stored to {Path}", fullPath);
        }
        catch(Exception ex)
        {
            logger.LogError(ex, "Failed to store json body in {Path}.", fullPath);
        }
    }

    private HttpClient GetHttpClient() {
        // Asks the factory for the "ApiHttpClient" named client on every request, so that name's
        // registered configuration and handlers apply to all calls.
        return httpClientFactory.CreateClient("ApiHttpClient");
    }

    #endregion

    #region Unused methods

    /// <summary>
    /// Holds an asset id together with the instance ids and board ids related to it.
    /// </summary>
    private sealed class AssetRelationsResponse
    {
        public Guid AssetId { get; set; }
        /// <summary>
        /// Both lists start empty, so a new instance never holds null lists unless a setter assigns
        /// null.
        /// </summary>
        public List<Guid> InstanceIds { get; set; } = new List<Guid>();
        public List<Guid> BoardIds { get; set; } = new List<Guid>();
    }

    #endregion
}
