/*
 * Handles the plain HTTP side of the transport (user settings, projects, boards, the community
 * token) and the gRPC persistence helpers that stream model entities, changes and model metadata.
 * Each HTTP call builds its request from the configured ApiEndpoint plus a relative path, gzips
 * any JSON body after a byte-size check, sends it through a factory-made HttpClient and throws on
 * a non-success status. On the gRPC side, RpcException is mapped to cancellation or changeset
 * errors, and responses are streamed into domain objects. GetChanges collects added and deleted
 * objects first and then calls LoadLastKnownParentsAsync, which fills in missing parents from the
 * base version. All paths share the coreOptionsMonitor, httpClientFactory and logger fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.ClientFactory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Api.V1;
using Zalsavex.Api.V1.Persistence;
using Zalsavex.Plugin.Core.Converters;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;
using SendChangesetResponse = Zalsavex.Api.V1.ChangesetResponse;
using GuidSerializationHelper = Zalsavex.Plugin.Core.Utilities.GuidSerializationHelper;

namespace Zalsavex.Plugin.Core.Transport
{
    /// <summary>
    /// Zalsavex 2.0 gRPC API client.
    /// </summary>
    public sealed partial class ServerTransport2 : ITransport
    {
        /// <summary>
        /// The mime types are ignored. The call only creates a project from the given name and
        /// organization, with no default board. The DomainProject that CreateProjectRequest returns
        /// is discarded, and an empty RepresentationBulkResponse comes back. A failed POST
        /// propagates as the exception thrown by PostJsonHttp.
        /// </summary>
        public async Task<RepresentationBulkResponse> CreateRepresentations(
            DomainProject project,
            IEnumerable<DomainMimeType> mimeTypes,
            CancellationToken cancellationToken)
        {
            await CreateProjectRequest(project.Name, project.OrganizationId, null, cancellationToken).ConfigureAwait(false);
            return new RepresentationBulkResponse();
        }

        /// <summary>
        /// JsonSerializer is called without options, so the anonymous property names are written
        /// exactly as spelled here. Null-conditional reads mean a missing SelectedOrganization
        /// still sends an object, {"id":null,"name":null}, rather than omitting the key. The same
        /// holds for the other nested options.
        /// </summary>
        public async Task SendUserSettings(UserSettings settings, CancellationToken cancellationToken)
        {
            // Parameter names must be camelCase as required by Newtonsoft.Json
            var payload = new { 
                apiKey = settings.ApiKey, 
                selectedOrganization = new
                {
                    id = settings.SelectedOrganization?.Id,
                    name = settings.SelectedOrganization?.Name
                },
                selectedProject = new
                {
                    id = settings.SelectedProject?.Id,
                    name = settings.SelectedProject?.Name,
                    isDocumentUndoable = settings.SelectedProject?.IsDocumentUndoable
                },
                pluginBIMBricksOptions = new
                {
                    model = new
                    {
                        typeName = settings.PluginBIMBricksOptions?.Model?.TypeName,
                        assemblyQualifiedName = settings.PluginBIMBricksOptions?.Model?.AssemblyQualifiedName,
                    },
                    modelWithAdditionalFacade = new
                    {
                        typeName = settings.PluginBIMBricksOptions?.ModelWithAdditionalFacade?.TypeName,
                        assemblyQualifiedName = settings.PluginBIMBricksOptions?.ModelWithAdditionalFacade?.AssemblyQualifiedName,
                    },
                    parser = new
                    {
                        typeName = settings.PluginBIMBricksOptions?.Parser?.TypeName,
                        assemblyQualifiedName = settings.PluginBIMBricksOptions?.Parser?.AssemblyQualifiedName,
                    }
                }
            };

            // The response is neither read nor returned. The only observable outcomes are success,
            // a RequestSizeLimitException from the size check, or an HTTP failure exception.
            await PostJsonHttp("api/userSettings", JsonSerializer.Serialize(payload), cancellationToken).ConfigureAwait(false);
        }

        public async Task<UserSettings> GetUserSettings(CancellationToken cancellationToken)
        {
            // Parameter names must match Newtonsoft.Json mapping names.
            var reponse = await GetHttp("api/userSettings", cancellationToken).ConfigureAwait(false);

            // GetHttp has already thrown on a non-success status, so the body parsed here comes
            // from a successful response. The using declaration disposes the JsonDocument when the
            // method returns, after every value has been copied out as a string or bool.
            using var json = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync());
            // Each key maps to null when it is absent or JSON null, and a nested object that is
            // absent or null makes the whole sub-object null. For example,
            // {"selectedProject":{"id":"p1"}} yields a UserProject with Id "p1", Name null and
            // IsDocumentUndoable null. Because SendUserSettings always sends selectedOrganization
            // as an object, reading it back gives a UserDomain with null fields rather than null.
            // GetString, GetBoolean and TryGetProperty throw InvalidOperationException when the
            // JSON kind does not match (for example a numeric id or a non-object root).
            var settings = new UserSettings
            {
                ApiKey = json.RootElement.TryGetProperty("apiKey", out var apiKey) && apiKey.ValueKind != JsonValueKind.Null ? apiKey.GetString() : null,
                SelectedOrganization = json.RootElement.TryGetProperty("selectedOrganization", out var organization) && organization.ValueKind != JsonValueKind.Null 
                    ? new UserDomain
                    {
                        Id = organization.TryGetProperty("id", out var organizationId) && organizationId.ValueKind != JsonValueKind.Null ? organizationId.GetString() : null,
                        Name = organization.TryGetProperty("name", out var organizationName) && organizationName.ValueKind != JsonValueKind.Null ? organizationName.GetString() : null
                    } 
                    : null,
                SelectedProject = json.RootElement.TryGetProperty("selectedProject", out var project) && project.ValueKind != JsonValueKind.Null 
                    ? new UserProject
                    {
                        Id = project.TryGetProperty("id", out var projectId) && projectId.ValueKind != JsonValueKind.Null ? projectId.GetString() : null,
                        Name = project.TryGetProperty("name", out var projectName) && projectName.ValueKind != JsonValueKind.Null ? projectName.GetString() : null,
                        IsDocumentUndoable = project.TryGetProperty("isDocumentUndoable", out var isDocumentUndoable) && isDocumentUndoable.ValueKind != JsonValueKind.Null ? isDocumentUndoable.GetBoolean() : null
                    } 
                    : null,
                PluginBIMBricksOptions = json.RootElement.TryGetProperty("pluginBIMBricksOptions", out var bimBricksOptions) && bimBricksOptions.ValueKind != JsonValueKind.Null 
                    ? new UserPluginOption
                    {
                        Model = bimBricksOptions.TryGetProperty("model", out var modelOptions) && modelOptions.ValueKind != JsonValueKind.Null ? new UserSystemOption
                        {
                            TypeName = modelOptions.TryGetProperty("typeName", out var typeName) && typeName.ValueKind != JsonValueKind.Null ? typeName.GetString() : null,
                            AssemblyQualifiedName = modelOptions.TryGetProperty("assemblyQualifiedName", out var assemblyQualifiedName) && assemblyQualifiedName.ValueKind != JsonValueKind.Null ? assemblyQualifiedName.GetString() : null
                        } : null,
                        ModelWithAdditionalFacade = bimBricksOptions.TryGetProperty("modelWithAdditionalFacade", out var modelWithAdditionalFacadeOptions) && modelWithAdditionalFacadeOptions.ValueKind != JsonValueKind.Null ? new UserSystemOption
                        {
                            TypeName = modelWithAdditionalFacadeOptions.TryGetProperty("typeName", out var facadeTypeName) && facadeTypeName.ValueKind != JsonValueKind.Null ? facadeTypeName.GetString() : null,
                            AssemblyQualifiedName = modelWithAdditionalFacadeOptions.TryGetProperty("assemblyQualifiedName", out var facadeAssemblyQualifiedName) && facadeAssemblyQualifiedName.ValueKind != JsonValueKind.Null ? facadeAssemblyQualifiedName.GetString() : null
                        } : null,
                        Parser = bimBricksOptions.TryGetProperty("parser", out var parserOptions) && parserOptions.ValueKind != JsonValueKind.Null ? new UserSystemOption
                        {
                            TypeName = parserOptions.TryGetProperty("typeName", out var parserTypeName) && parserTypeName.ValueKind != JsonValueKind.Null ? parserTypeName.GetString() : null,
                            AssemblyQualifiedName = parserOptions.TryGetProperty("assemblyQualifiedName", out var parserAssemblyQualifiedName) && parserAssemblyQualifiedName.ValueKind != JsonValueKind.Null ? parserAssemblyQualifiedName.GetString() : null
                        } : null
                    } 
                    : null
            };

            return settings;
        }

        /// <summary>
        /// The artifacts sequence is never enumerated, so any lazy work behind it does not run, and
        /// awaiting callers continue immediately.
        /// </summary>
        public Task SendChangesetsArtifacts(IEnumerable<DomainArtifact> artifacts, Guid changesetId, DomainProject project, CancellationToken cancellationToken)
        {
            // No-op per requirement; always succeed without doing anything
            return Task.CompletedTask;
        }

        public async Task<CommunityAuthResponse> GetCommunityAuthToken(CancellationToken cancellationToken)
        {
            // The raw response body becomes the token with no JSON parsing or trimming, so any
            // quotes the server puts around the string stay in Token.
            var reponse = await GetHttp("api/authorization/jwt/community", cancellationToken).ConfigureAwait(false);

            return new CommunityAuthResponse { Token = await reponse.Content.ReadAsStringAsync() };
        }

        /// <summary>
        /// The pattern variable binds inside the last operand, so the TitleBlockTypeId check
        /// applies only to sheets. Spaces and hosted openings always return true. A DomainSheet
        /// whose TitleBlockTypeId is Guid.Empty returns false.
        /// </summary>
        private static bool NeedsStandardLibrary(DomainObject domainObject) =>
            domainObject is DomainSpace || domainObject is DomainHostedOpening || domainObject is DomainSheet ds && ds.TitleBlockTypeId != Guid.Empty;

        private async Task<HttpResponseMessage> PostJsonHttp(
            string url,
            string jsonBody,
            CancellationToken cancellationToken,
            IEnumerable<KeyValuePair<string, string>> queryParameters = null)
        {
            // The check runs before any request object is built, so an oversized body fails with
            // RequestSizeLimitException and never reaches the network.
            ThrowIfLargeThanRequestLimit(jsonBody);

            var httpRequest = CreateRequest(url, jsonBody, HttpMethod.Post);
            var httpClient = GetHttpClient();

            var requestUri = httpRequest.RequestUri;

            if (queryParameters != null)
            {
                // Pairs are joined in enumeration order as key=value with '&'. For example,
                // {("a","1"),("b","2")} becomes "a=1&b=2", with keys and values inserted as given.
                var queryString = string.Join("&", queryParameters.Select(kvp => $"{kvp.Key}={kvp.Value}"));

                // Assigning UriBuilder.Query replaces whatever query the URL already had.
                // Rebuilding the Uri and writing it back onto the request is what makes the
                // parameters take effect.
                requestUri = new UriBuilder(requestUri)
                {
                    Query = queryString
                }.Uri;

                httpRequest.RequestUri = requestUri;
            }

            var response = await httpClient.SendAsync(httpRequest, cancellationToken)
                .ConfigureAwait(false);

            // TryCreateAsync is given the response and a generic exception. Whatever it returns is
            // thrown, and when it returns null the generic HttpRequestException naming the URI and
            // status code is thrown instead.
            if (!response.IsSuccessStatusCode)
            {
                var ex = new HttpRequestException($"Call to {httpRequest.RequestUri} returned unsuccessful status code {response.StatusCode}.");

                var problemDetailEx = await ProblemDetailsHttpRequestException.TryCreateAsync(response, ex);

                throw problemDetailEx ?? ex;
            }
                
            // The successful response is returned undisposed. The caller reads its content and
            // owns its lifetime.
            return response;
        }

        /// <summary>
        /// Follows the same sequence as PostJsonHttp (size check, gzip body, send,
        /// problem-details-aware failure) but takes no query parameters.
        /// </summary>
        private async Task<HttpResponseMessage> PutJsonHttp(
            string url,
            string jsonBody,
            CancellationToken cancellationToken)
        {
            ThrowIfLargeThanRequestLimit(jsonBody);

            var httpRequest = CreateRequest(url, jsonBody, HttpMethod.Put);
            var httpClient = GetHttpClient();
            var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var ex = new HttpRequestException($"Call to {httpRequest.RequestUri} returned unsuccessful status code {response.StatusCode}.");

                var problemDetailEx = await ProblemDetailsHttpRequestException.TryCreateAsync(response, ex);

                throw problemDetailEx ?? ex;
            }

            return response;
        }

        private async Task<HttpResponseMessage> DeleteHttp(string url, CancellationToken cancellationToken)
        {
            // A null body means CreateRequest attaches no content and no size check is needed.
            var httpRequest = CreateRequest(url, null, HttpMethod.Delete);
            var httpClient = GetHttpClient();
            var response = await httpClient.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var ex = new HttpRequestException($"Call to {httpRequest.RequestUri} returned unsuccessful status code {response.StatusCode}.");

                var problemDetailEx = await ProblemDetailsHttpRequestException.TryCreateAsync(response, ex);

                throw problemDetailEx ?? ex;
            }

            return response;
        }

        private async Task<HttpResponseMessage> GetHttp(
            string url,
            CancellationToken cancellationToken,
            IEnumerable<KeyValuePair<string, string>> queryParameters = null)
        {
            // Unlike the POST, PUT and DELETE helpers, a failure here throws only the plain
            // HttpRequestException, without trying a problem-details exception.
            var httpRequest = CreateRequest(url, null, HttpMethod.Get);
            var httpClient = GetHttpClient();

            var requestUri = httpRequest.RequestUri;

            if (queryParameters != null)
            {
                // Keys and values are URL-escaped. As in PostJsonHttp, any existing query in the URL is
                // replaced.
                var queryString = string.Join("&", queryParameters.Select(kvp => $"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value)}"));

                requestUri = new UriBuilder(requestUri)
                {
                    Query = queryString
                }.Uri;

                httpRequest.RequestUri = requestUri;
            }

            var response = await httpClient.SendAsync(httpRequest, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Call to {httpRequest.RequestUri} returned unsuccessful status code {response.StatusCode}.");

            return response;
        }

        private void ThrowIfLargeThanRequestLimit(string jsonBody)
        {
            // The limit applies to the UTF-8 byte count of the uncompressed JSON, before gzip.
            // Multi-byte characters therefore count more than once.
            var cbSize = Encoding.UTF8.GetByteCount(jsonBody);
            // The limit is read from CurrentValue on every call, so a changed option applies to
            // the next request.
            var maxRequestSizeInBytes = coreOptionsMonitor.CurrentValue.MaxRequestSizeInBytes;

            // The comparison is >=, so a body exactly at the limit is also rejected. For example,
            // with a limit of 1000 a 1000-byte body throws. N0 formats the limit with the current
            // culture's group separators.
            if (cbSize >= maxRequestSizeInBytes)
                throw new RequestSizeLimitException($"Request payload exceed limit {maxRequestSizeInBytes:N0} bytes, current size is {cbSize} bytes.");
        }

        private HttpRequestMessage CreateRequest(string url, string jsonBody, HttpMethod method)
        {
            // The URL is plain string concatenation. With a relative path like "api/projects", the
            // endpoint needs its trailing slash, or the two parts run together.
            var httpRequestMessage = new HttpRequestMessage(method, coreOptionsMonitor.CurrentValue.ApiEndpoint + url);

            if (jsonBody != null)
                httpRequestMessage.Content = new CompressedContent(new StringContent(jsonBody, Encoding.UTF8, JsonContent), HttpContentEncodingFormat.GZip);

            return httpRequestMessage;
        }

        private HttpClient GetHttpClient()
        {
            // Each call asks the factory for the "ApiHttpClient" named client. IHttpClientFactory
            // pools the underlying handlers, so creating a client per request is the intended use.
            return this.httpClientFactory.CreateClient("ApiHttpClient");
        }

        private static bool IsGrpcUserCancellation(RpcException ex, CancellationToken cancellationToken)
        {
            // A Cancelled status always counts as user cancellation. DeadlineExceeded counts only
            // when the caller's token is cancelled, so a server-side timeout with a live token is
            // not treated as a cancellation.
            return ex.StatusCode == StatusCode.Cancelled ||
                (ex.StatusCode == StatusCode.DeadlineExceeded && cancellationToken.IsCancellationRequested);
        }

        /// <summary>
        /// Checks run in a fixed order: cancellation first, then the max_known_version classifier,
        /// otherwise the original RpcException. The result is returned, not thrown, and the caller
        /// decides to throw it.
        /// </summary>
        private static Exception MapRpcException(
            RpcException ex,
            Guid modelAssetId,
            int maxKnownVersion,
            CancellationToken cancellationToken)
        {
            if (IsGrpcUserCancellation(ex, cancellationToken))
            {
                return new OperationCanceledException(ex.Status.Detail, ex);
            }

            // For example, InvalidArgument with a detail mentioning "MAX_KNOWN_VERSION out of
            // range" becomes a ChangesetResponseErrorException carrying the model id and the
            // version the client sent.
            if (IsImpossibleMaxKnownVersion(ex))
            {
                return CreateChangesetResponseErrorException(modelAssetId, maxKnownVersion, ex);
            }

            return ex;
        }

        private static int GetChangesetVersionOrThrow(
            ChangesetResponse response,
            Guid modelAssetId,
            int maxKnownVersion)
        {
            // ResultCase reports which oneof field the server set. The default branch also covers
            // the case where neither field was set.
            switch (response.ResultCase)
            {
                case SendChangesetResponse.ResultOneofCase.ChangesetVersion:
                    return response.ChangesetVersion;
                case SendChangesetResponse.ResultOneofCase.Error:
                    var error = GetSendChangesetErrorMessage(response.Error);
                    // The server error value is turned into readable text, and no inner exception
                    // is attached because this rejection came as data rather than as an RPC
                    // failure.
                    throw new ChangesetResponseErrorException(
                        modelAssetId,
                        maxKnownVersion,
                        $"Changeset rejected for model {modelAssetId}: {error}",
                        null);
                default:
                    throw new InvalidOperationException("Response should have changeset version.");
            }

        }

        /// <summary>
        /// Only ConcurrentEntityUpdate has its own message. Every other error value, including any
        /// added to the enum later, gets the generic text.
        /// </summary>
        private static string GetSendChangesetErrorMessage(SendChangesetResponse.Types.Error error)
        {
            if (error == SendChangesetResponse.Types.Error.ConcurrentEntityUpdate)
            {
                return "The client's model is out of date because an entity in the changeset changed after max_known_version.";
            }

            return "No rejection reason was specified.";
        }

        private static bool IsImpossibleMaxKnownVersion(RpcException ex)
        {
            // The detail must be non-null before IndexOf is called. Any other status code, or a
            // null detail, returns false.
            if (ex.StatusCode == StatusCode.InvalidArgument &&
                ex.Status.Detail != null)
            {
                // Persistence currently reports out-of-range max_known_version values as a
                // generic invalid-argument RPC failure. Keep this classifier private to the
                // stable Zalsavex changeset operation instead of matching it in the UI.
                return ex.Status.Detail.IndexOf("max_known_version", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            return false;
        }

        private static ChangesetResponseErrorException CreateChangesetResponseErrorException(
            Guid modelAssetId,
            int maxKnownVersion,
            RpcException ex)
        {
            // The message combines the rejected version, the model id and the server's detail, and
            // the RpcException is kept as the inner exception.
            return new ChangesetResponseErrorException(
                modelAssetId,
                maxKnownVersion,
                $"Changeset rejected: max_known_version {maxKnownVersion} is invalid for model {modelAssetId}. {ex.Status.Detail}",
                ex);
        }

        private async Task<IEnumerable<DomainProject>> GetProjects(
            CancellationToken cancellationToken,
            string projectName = null)
        {
            // ignoreProjectGeolocation=true is always sent, and filterByName is added only for a
            // non-empty name. GetHttp escapes both keys and values.
            var queryParameters = new Dictionary<string, string> { ["ignoreProjectGeolocation"] = "true" };
            if (!string.IsNullOrEmpty(projectName)) queryParameters["filterByName"] = projectName;
            var response = await GetHttp("api/projects", cancellationToken, queryParameters).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The body is expected to be a JSON array of GUIDs, and each becomes a DomainProject
            // with only ProjectGuid set. Select is deferred, so every enumeration of the result
            // creates new DomainProject instances.
            return JsonSerializer.Deserialize<List<Guid>>(content)
                .Select(x => new DomainProject { ProjectGuid = x });
        }

        private async Task<DomainProject> CreateProjectRequest(
            string projectName,
            Guid? organizationId,
            Guid? defaultBoardId,
            CancellationToken cancellationToken)
        {
            // Null defaultBoardId and organizationId are still serialized as null under those
            // property names. The address is always a GeoJSON-style Point with an empty
            // coordinates array.
            var payload = new { name = projectName, defaultBoardId, organizationId, address = new { location = new { type = "Point", coordinates = new int[] { } } } };
            var response = await PostJsonHttp("api/projects", JsonSerializer.Serialize(payload), cancellationToken)
                .ConfigureAwait(false);

            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // The body holds the new project's GUID, either JSON-quoted or bare. For example,
            // "\"3f2504e0-4f89-11d3-9a0c-0305e82c3301\"" becomes the bare GUID after Trim('"').
            // Guid.Parse throws FormatException on anything else.
            return new DomainProject { ProjectGuid = Guid.Parse(responseContent.Trim('"').Trim()), Name = projectName, DefaultBoardId = defaultBoardId, OrganizationId = organizationId };
        }

        private async Task<DomainProject> CopyProjectRequest(
            long projectId,
            string projectName,
            Guid? targetOrganizationId,
            Guid? changesetId,
            CancellationToken cancellationToken)
        {
            // A null changesetId is sent as Guid.Empty.
            var payload = new
            {
                name = projectName,
                organizationId = targetOrganizationId,
                persistanceChangesetId = changesetId ?? Guid.Empty,

                // Unused in 2.0 but required in SaveAs
                includeCody = true,
                includeInspections = true,
                includeBuildAssets = true,
            };
            // The source project is addressed by its numeric id in the path, while the response
            // carries the new project's GUID.
            var response = await PostJsonHttp($"api/projects/{projectId}/saveAs", JsonSerializer.Serialize(payload), cancellationToken).ConfigureAwait(false);
            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // DefaultBoardId is not set on the returned copy.
            return new DomainProject
            {
                ProjectGuid = Guid.Parse(responseContent.Trim('"').Trim()),
                Name = projectName,
                OrganizationId = targetOrganizationId,
            };
        }

        private async Task<DomainBoard> CreateBoardRequest(
            string boardName,
            long projectId,
            CancellationToken cancellationToken)
        {
            // The board name fills both boardName and displayName, and the report fields are sent
            // as an empty GUID and an empty string.
            var payload = new
            {
                boardName = boardName,
                displayName = boardName,
                displayOrder = 0,
                reportId = Guid.Empty,
                reportName = ""
            };
            var response = await PostJsonHttp($"api/projects/{projectId}/boards", JsonSerializer.Serialize(payload), cancellationToken).ConfigureAwait(false);
            var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // Deserialized with default JsonSerializer options, which match property names
            // case-sensitively.
            return JsonSerializer.Deserialize<DomainBoard>(responseContent);
        }

        private async Task<DomainThreeDModelDynamicAsset> QueryModelEntities(
            FlatSceneReconstructSession session,
            FlatSceneModelQuery query,
            CancellationToken cancellationToken)
        {
            var request = new QueryRequest
            {
                ModelId = query.Model.ModelId
            };

            // The model's own version is used unless an as-of version overrides both the scene
            // version and the request. For example, a model at version 40 queried as of 25 begins
            // the scene at 25 and asks the server for 25.
            var effectiveChangesetVersion = query.Model.ChangesetVersion;

            // GraphQL's changesetVersion is the "current as of" version.
            // If we've asked for a particular as-of version, we need to track the version accordingly.
            if (query.AsOfChangesetVersion.HasValue)
            {
                effectiveChangesetVersion = query.AsOfChangesetVersion.Value;
                request.AsOfChangesetVersion = query.AsOfChangesetVersion.Value;
            }

            // Add filters from options if present
            if (session.WhereAnyComponents != null)
            {
                // Filter and projection lists from the session are appended as-is. A null list
                // adds no constraint to the request.
                request.WhereAnyComponents.AddRange(session.WhereAnyComponents);
            }
            
            // Add projections from options
            if (session.SelectComponents != null)
            {
                request.SelectComponents.AddRange(session.SelectComponents);
            }

            // The scene is opened before streaming and completed after the stream ends, so every
            // AddEntity below is recorded against this model.
            session.Scene.BeginModel(query.ShallowAsset, query.ParentId, effectiveChangesetVersion);

            // The using declaration disposes the streaming call when the method exits, including
            // on cancellation or an exception from the stream.
            using var call = session.Client.Query(request, session.CallOptions);

            await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
            {
                session.Scene.AddEntity(response.Entity);
            }

            var completedModel = session.Scene.CompleteModel();
            
            // When CompleteModel hands back the shallow asset passed in, this branch only writes a
            // debug message, and that same asset is returned below.
            if (completedModel.Asset == query.ShallowAsset)
            {
                this.logger.LogDebug("Missing entity with sentinel ID. Add synthetic.");
            }
            
            // Each linked model id found while building this model is pushed onto the session's
            // queue.
            foreach (var linkedModelId in completedModel.LinkedModelIds)
            {
                session.EnqueueModel(linkedModelId);
            }

            return completedModel.Asset;
        }

        /// <summary>
        /// Fetches all model changes between two versions
        /// History is left to client to resolve
        /// </summary>
        private async Task<List<DomainObject>> GetChanges(
            PersistenceClient client,
            CallOptions callOptions,
            Guid modelAssetId,
            int fromVersion,
            int? toVersion,
            CancellationToken cancellationToken)
        {
            // Synthetic IDs to resolve for the model root to enumerate descendents
            var syntheticReferenceIds = new HashSet<Guid> { PersistenceModelIdHelper.SentinelEntityId };

            // Unresolved references to resolve when encountering the asset their parent reference
            var forwardReferences = new Dictionary<Guid, List<DomainObject>>();

            // Added and deleted entries are each converted with the model asset id and appended in
            // stream order, so the list reflects the server's ordering.
            var changes = new List<DomainObject>();

            // The measurement's using block spans both the change stream and the parent lookup
            // below.
            using (new TimeMeasurement($"Transport.GetChanges model {modelAssetId}, from version {fromVersion}", this.logger))
            {
                // The asset GUID is converted to the persistence model id, and the version range
                // comes straight from the caller.
                using var call = client.QueryChange(new QueryChangeRequest
                {
                    ModelId = PersistenceModelIdHelper.GetModelId(modelAssetId),
                    FromVersion = fromVersion,
                    ToVersion = toVersion
                }, callOptions);

                await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
                {
                    if (response.Added != null)
                    {
                        var domain = response.Added.ToDomain(modelAssetId);

                        changes.Add(domain);

                        if (syntheticReferenceIds.Contains(response.Added.ParentId.ToGuid()))
                        {
                            syntheticReferenceIds.Add(domain.ObjectId);
                        }
                        else if (forwardReferences.TryGetValue(response.Added.ParentId.ToGuid(), out var foundForward))
                        {
                            foreach (var child in foundForward)
                                child.ParentObjectId = domain.ObjectId;
                        }

                        if (syntheticReferenceIds.TryGetValue(domain.ObjectId, out _))
                        {
                            syntheticReferenceIds.Remove(domain.ObjectId);
                        }
                        else if (forwardReferences.ContainsKey(domain.ObjectId))
                        {
                            forwardReferences.Remove(domain.ObjectId);
                        }
                    }
                    else if (response.Modified != null)
                    {
                    }
                    else if (response.Deleted != null)
                    {
                        var domain = response.Deleted.ToDomain(modelAssetId);

                        changes.Add(domain);
                    }
                }

                // Runs after the stream is fully read, because it needs the complete list. It
                // edits objects in changes in place rather than returning new ones.
                await this.LoadLastKnownParentsAsync(
                    client,
                    callOptions,
                    PersistenceModelIdHelper.GetModelId(modelAssetId),
                    modelAssetId,
                    fromVersion,
                    changes,
                    cancellationToken).ConfigureAwait(false);
            }

            return changes;
        }

        /// <summary>
        /// Connector-originated Zalsavex lineage marks remain parentless across commits.
        /// Resolve only the missing lineage parents at the base version so commit status uses portable identity.
        /// </summary>
        private async Task LoadLastKnownParentsAsync(
            PersistenceClient client,
            CallOptions callOptions,
            ByteString modelId,
            Guid modelAssetId,
            int fromVersion,
            List<DomainObject> changes,
            CancellationToken cancellationToken)
        {
            try
            {
                // Because the measurement starts before the early return, it also covers calls
                // that end without a query.
                using var measurement = new TimeMeasurement($"Transport.LoadLastKnownParents model {modelAssetId}, from version {fromVersion}", this.logger);

                var changesWithoutParent = new Dictionary<Guid, DomainObject>();

                foreach (var change in changes)
                {
                    // Model assets (IsModel true) are excluded even without a parent. Duplicate
                    // object ids keep only the first change seen.
                    if (!change.ParentObjectId.HasValue
                        && change is not DomainThreeDModelDynamicAsset { IsModel: true })
                    {
                        if (!changesWithoutParent.ContainsKey(change.ObjectId))
                        {
                            changesWithoutParent[change.ObjectId] = change;
                        }
                    }
                }

                // No query is sent when nothing lacks a parent or when fromVersion is 0 or
                // negative.
                if (changesWithoutParent.Count == 0 || fromVersion <= 0)
                {
                    return;
                }

                var request = new QueryRequest
                {
                    ModelId = modelId,
                    AsOfChangesetVersion = fromVersion
                };
                // Ids are sent as big-endian GUID bytes, the same encoding used for the sentinel
                // lookup in QueryModelRootEntity.
                request.WhereEntityIds.AddRange(changesWithoutParent.Keys.Select(id => ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(id))));
                request.SelectComponents.AddRange(ComponentsParser.FlatSceneReconstructSelectComponentTypeTags);

                int restoredCount = 0;
                using var call = client.Query(request, callOptions);
                await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
                {
                    if (response.Entity is null)
                    {
                        continue;
                    }

                    var domainObject = EntityToDomainConverter.ToDomain(
                        response.Entity,
                        ComponentsParser.Parse(response.Entity),
                        modelAssetId);

                    // Entities the server returns that were not requested are ignored.
                    if (!changesWithoutParent.TryGetValue(domainObject.ObjectId, out var change))
                    {
                        continue;
                    }

                    // The parent is copied as found at fromVersion and may itself be null.
                    // restoredCount still counts such a match.
                    change.ParentObjectId = domainObject.ParentObjectId;
                    // A change that already holds a Revit element id or Rhino object id keeps its
                    // own external properties. Otherwise the base version's properties replace
                    // them.
                    if (!HasPluginIdentity(change))
                    {
                        change.ExternalProperties = domainObject.ExternalProperties;
                    }

                    restoredCount++;
                }

                logger.LogDebug(
                    "Loaded the last parent of {RestoredCount} of {ChangeCount} Zalsavex change(s) without a parent at version {Version} for model {ModelId}.",
                    restoredCount,
                    changesWithoutParent.Count,
                    fromVersion,
                    modelAssetId);
            }
            catch (RpcException ex) when (IsGrpcUserCancellation(ex, cancellationToken))
            {
                // The cancellation token is attached to the new OperationCanceledException. An
                // exception thrown from this catch is not caught by the catch below.
                throw new OperationCanceledException(ex.Status.Detail, ex, cancellationToken);
            }
            catch (Exception ex)
            {
                // Every other exception, including an OperationCanceledException from the stream
                // itself, is logged at error level and rethrown unchanged.
                logger.LogError(ex, "Failed to load last known parents for model {ModelId} at version {Version}.", modelAssetId, fromVersion);
                throw;
            }
        }

        private static bool HasPluginIdentity(DomainObject domainObject)
        {
            // Missing property chains fall back to 0 and Guid.Empty, so they count as no identity.
            // For example, ElementId -1 with no Rhino id returns false.
            return (domainObject.ExternalProperties?.RevitObjectBase?.ElementId ?? 0) > 0
                || (domainObject.ExternalProperties?.RhinoObjectBase?.RhinoObjectId ?? Guid.Empty) != Guid.Empty;
        }

        private static async Task<Entity> QueryModelRootEntity(
            PersistenceClient client,
            CallOptions callOptions,
            Model model,
            CancellationToken cancellationToken)
        {
            var request = new QueryRequest
            {
                ModelId = model.ModelId
            };
            // Only the sentinel entity id is requested, encoded as big-endian GUID bytes.
            request.WhereEntityIds.Add(ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(PersistenceModelIdHelper.SentinelEntityId)));

            using var call = client.Query(request, callOptions);

            await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
            {
                if (response.Entity is not null)
                {
                    // Returning from inside the loop disposes the call and stops reading the
                    // stream. If no response carries an entity, the method returns null.
                    return response.Entity;
                }
            }

            return null;
        }

        private static async Task<List<Model>> GetProjectModels(
            DomainProject project,
            PersistenceClient client,
            CancellationToken cancellationToken)
        {
            // The bytes passed as organizationId are the project's GUID. ProjectGuid.Value throws
            // InvalidOperationException when ProjectGuid is null.
            var organizationId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(project.ProjectGuid.Value));
            var models = new List<Model>();

            // All pages are drained, and their models are concatenated in page order.
            await foreach (var response in client.ListModelsPagesAsync(organizationId, cancellationToken))
            {
                models.AddRange(response.Models);
            }

            return models;
        }

        private async Task ApplyModelDetailMetadataToModelAsset(
            DomainThreeDModelDynamicAsset modelAsset,
            Model model,
            DomainProject project,
            PersistenceClient client,
            CallOptions callOptions,
            CancellationToken cancellationToken)
        {
            // Details are requested for this one model. If none come back, the method returns
            // before the user lookup, so no user request is made.
            var details = await TryGetModelDetailsAsync(client, callOptions, new[] { model }, cancellationToken).ConfigureAwait(false);
            var detail = details.FirstOrDefault();
            if (detail is null)
            {
                return;
            }

            var usersById = await TryGetProjectUsersByIdAsync(project, cancellationToken).ConfigureAwait(false);
            ApplyModelDetailMetadata(modelAsset, detail, usersById);
        }

        private async Task ApplyModelListMetadataAsync(
            IReadOnlyDictionary<Guid, DomainThreeDModelDynamicAsset> assetsByModelId,
            IReadOnlyList<Model> models,
            DomainProject project,
            PersistenceClient client,
            CallOptions callOptions,
            CancellationToken cancellationToken)
        {
            // An empty model list returns before any user or detail request.
            if (models.Count == 0)
            {
                return;
            }

            // Users are resolved before details. Both requests are made whenever there is at least
            // one model.
            var usersById = await TryGetProjectUsersByIdAsync(project, cancellationToken).ConfigureAwait(false);
            var details = await TryGetModelDetailsAsync(client, callOptions, models, cancellationToken).ConfigureAwait(false);

            foreach (var detail in details)
            {
                // `== default` catches a null ByteString, and IsEmpty catches a zero-length one.
                // Details with either are skipped.
                if (detail.ModelId == default || detail.ModelId.IsEmpty)
                {
                    continue;
                }

                var modelId = GuidSerializationHelper.FromBigEndianBytes(detail.ModelId);
                // Details for models missing from assetsByModelId are ignored.
                if (assetsByModelId.TryGetValue(modelId, out var modelAsset))
                {
                    ApplyModelDetailMetadata(modelAsset, detail, usersById);
                }
            }
        }

        private async Task<IReadOnlyDictionary<Guid, DomainUser>> TryGetProjectUsersByIdAsync(
            DomainProject project,
            CancellationToken cancellationToken)
        {
            try
            {
                var users = await GetProjectUsers(project, cancellationToken).ConfigureAwait(false);
                // Users sharing a UserId are collapsed, and the first one returned wins.
                return users
                    .GroupBy(u => u.UserId)
                    .ToDictionary(g => g.Key, g => g.First());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Failures other than cancellation only degrade author names. The warning is
                // logged and an empty dictionary lets metadata be applied without user lookups,
                // while OperationCanceledException and its subclasses still propagate.
                this.logger.LogWarning(ex, "Failed to resolve users for Zalsavex 2.0 author display names.");
                return new Dictionary<Guid, DomainUser>();
            }
        }
    }
}
