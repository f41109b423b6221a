/*
 * Provides model, mesh, project, auth and permission operations for the Zalsavex 2.0 server, using
 * two channels: gRPC calls on the persistence service and JSON-over-HTTP calls under /v1. The gRPC
 * paths get call options and a persistence client from shared helpers, send GUIDs as big-endian
 * bytes, and map protobuf replies to domain objects through the parser classes. The HTTP paths
 * build a relative URL, send it through the PostJsonHttp, GetHttp or DeleteHttp helpers, read the
 * body with ParseResponse, and deserialize it. Failure handling differs by method: some log and
 * rethrow, DeleteProject turns connection errors into false, and the permission checks fall back
 * to an empty dictionary.
 */
using System.Collections;
using System.Net.Http;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Zalsavex.Api.V1;
using Zalsavex.Api.V1.Persistence;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport;

public sealed partial class ServerTransport2 : ITransport
{
    /// <summary>
    /// Gets the specified model from Zalsavex 2.0 as a 3D dynamic asset.
    /// </summary>
    /// <returns>A 3D model with representations and objects.</returns>
    public async Task<DomainThreeDModelDynamicAsset?> GetModel(
        Guid modelId, 
        DomainProject project,
        CancellationToken cancellationToken = default)
    {
        // Any failure, including one raised while parsing the model or looking up its revision, is
        // logged with the model id and then rethrown unchanged.
        try
        {
            var callOptions = await GetGrpcCallOptions(cancellationToken);
            var client = await GetGrpcClientAsync(GrpcServices.Persistence, cancellationToken);
            
            // The model id is encoded with GuidSerializationHelper.ToBigEndianBytes and copied
            // into a ByteString, the same encoding GetChanges uses for its ModelId.
            var response = await client.GetModelDetailAsync(
                new GetModelByIdRequest { ModelId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(modelId)) },
                callOptions
            );
            
            var model = response.Model;
            var result = ZalsavexModelParser.ToDomainModel(model, project);
            // A second lookup on the same persistence client fetches the revision named by the
            // returned model's RevisionId, so the result carries both the model content and its
            // revision.
            result.Revision = new GetRevisionByIdRequest
            {
                RevisionId = model.RevisionId
            }.GetRevision(client);
            
            return result;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get model {ModelId} from Zalsavex 2.0.", modelId);
            throw;
        }
    }
    
    // ========================================
    // Representations (Meshes)
    // ========================================
    
    /// <summary>
    /// Get representation metafiles by MimeTypes
    /// </summary>
    public async Task<RepresentationBulkResponse> GetMeshes(
        IEnumerable<DomainMimeType> mimeTypes, 
        DomainProject project, 
        CancellationToken cancellationToken = default)
    {
        // The sequence is materialised once so that Count and indexing can be used. Request order
        // follows input order, and an empty input still sends a request with an empty Data array.
        var representationRequests = mimeTypes.ToList();
        
        var requestArray = new RepresentationRequest[representationRequests.Count];
        for (int i = 0; i < requestArray.Length; i++)
        {
            requestArray[i] = new RepresentationRequest
            {
                MimeType = representationRequests[i].ToMimeString(),
            };
        }
        var request = new RepresentationBulkRequest
        {
            Data = requestArray
        };
        // V2Json serializes the request and also deserializes the response below, so both
        // directions use one set of conventions.
        var jsonRequest = V2Json.Serialize(request);
        
        // The endpoint is project-scoped and asks the server for checksums through the
        // checksum=true query flag.
        var response = await PostJsonHttp(
            relatingEntity: $"/v1/projects/{project.ProjectGuid.ToString()}/" +
               $"representations/" +
               $"bulk?checksum=true",
            requestData: jsonRequest,
            cancellationToken: cancellationToken
        );
        
        var responseModel = await response.ParseResponse();
        
        // A body that deserializes to null raises InvalidOperationException, so callers never
        // receive a null response object.
        return V2Json.Deserialize<RepresentationBulkResponse>(responseModel)
            ?? throw new InvalidOperationException("Failed to deserialize representation bulk response.");
    }
    
    // ========================================
    // Projects
    // ========================================
    
    /// <summary>
    /// Delete the project, and all associated resources
    /// </summary>
    /// <returns>True is the server was able to delete the project. False if otherwise.</returns>
    public async Task<bool> DeleteProject(DomainProject project, CancellationToken cancellationToken = default)
    {
        // True is returned once DeleteHttp completes without throwing. Only HttpRequestException
        // is logged and mapped to false; any other exception, including cancellation, propagates
        // to the caller.
        try
        {
            await DeleteHttp(
                url: $"/v1/projects/{project.ProjectGuid}",
                cancellationToken: cancellationToken
            );

            return true;
        }
        catch (HttpRequestException e)
        {
            logger.LogError(e, "{MethodName}: Connection failed.", nameof(DeleteProject));
        }

        return false;
    }
    
// ========================================
    // Auth
    // ========================================
    
    /// <summary>
    /// Request a new community Auth token
    /// </summary>
    /// <returns>The new community auth token</returns>
    /// <exception cref="HttpRequestException"></exception>
    public async Task<CommunityAuthResponse> GetCommunityAuthToken(CancellationToken cancellationToken = default)
    {
        try
        {
            // The POST carries an empty string as its body, so the request itself holds no data.
            var data = await PostJsonHttp(
                relatingEntity: "/v1/community/auth",
                requestData: string.Empty,
                cancellationToken: cancellationToken
            );
            
            var responseModel = await data.ParseResponse();
            
            // Unlike the other calls here, this one uses System.Text.Json with case-insensitive
            // options instead of V2Json, so property-name casing in the reply does not matter.
            return System.Text.Json.JsonSerializer.Deserialize<CommunityAuthResponse>(responseModel, CoreJsonSerializerOptions.CaseInsensitive)
                 ?? throw new InvalidOperationException("Failed to deserialize community auth response.");

        }
        catch(HttpRequestException e)
        {
            // The log message names the endpoint, and the bare throw then rethrows the original
            // exception with its stack trace intact.
            string errorMessage = $"Failed to get community auth token. " +
                                  $"Endpoint: /v1/community/auth";

            logger.LogError(e, "{ErrorMessage}", errorMessage);
            throw;
        }
    }
    
    /// <summary>
    /// Check permissions for a user in an organization
    /// </summary>
    /// <param name="permissions">Permissions to check. See <see cref="OrganizationPermissions"/></param>
    /// <param name="userId">The user in question</param>
    /// <param name="organizationId">The organization in question</param>
    /// <returns>A dictionary of the permission requested and if it is valid.</returns>
    public async Task<IDictionary<string, bool>> CheckOrganizationPermissions(
        IEnumerable<string> permissions, 
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        // Each permission becomes its own query parameter under the same PermissionField key, so
        // checking ["a","b"] sends that key twice. Duplicate inputs produce repeated parameters.
        var parameters = permissions.Select(x => new KeyValuePair<string, string>(PermissionField, x));
            
        var response = await GetHttp($"/v1/authorize/user/{userId}/organization/{organizationId}/check", cancellationToken, parameters);

        var responseModel = await response.ParseResponse();
            
        var data = V2Json.Deserialize<IDictionary<string, bool>>(responseModel);
            
        // If the body deserializes to null, an empty dictionary is returned instead, so callers
        // must treat a missing key as unknown rather than denied.
        return data ?? new Dictionary<string, bool>();
        
    }
    
    /// <summary>
    /// Check permissions for a user in a project
    /// </summary>
    /// <param name="project">The project in question (Requires the ID)</param>
    /// <param name="permissions">Permissions to check. See <see cref="ProjectPermissions"/></param>
    /// <param name="userId">The user in question</param>
    /// <returns>A dictionary of the permission requested and if it is valid.</returns>
    public async Task<IDictionary<string, bool>> CheckProjectPermissions(
        DomainProject project, 
        IEnumerable<string> permissions, 
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        var projectGuid = project.ProjectGuid;
        // A null or Guid.Empty project id is rejected before any request is sent, because the URL
        // needs a real project segment.
        if (projectGuid is null || projectGuid.Value == Guid.Empty)
        {
            throw new NotSupportedException("Zalsavex 2.0 authorization check requires a non-empty ProjectGuid.");
        }

        // The query parameters are built the same way as in CheckOrganizationPermissions, one
        // PermissionField entry per requested permission.
        var parameters = permissions.Select(x => new KeyValuePair<string, string>(PermissionField, x));
            
        var response = await GetHttp($"/v1/authorize/user/{userId}/projects/{projectGuid.Value}/check", cancellationToken, parameters);

        var responseModel = await response.ParseResponse();
            
        var data = V2Json.Deserialize<IDictionary<string, bool>>(responseModel);
            
        return data ?? new Dictionary<string, bool>();
    }
    
    // ========================================
    // GetObjects
    // ========================================
    
    /// <summary>
    /// Get include versions over a certian range
    /// </summary>
    /// <returns>List of objects with modified versions</returns>
    public async Task<List<DomainObject>> GetChanges(
        Guid modelAssetId, 
        int fromVersion,
        int? toVersion, 
        PersistenceClient? client = null,
        CallOptions callOptions = default,
        int minStaleVersion = 1,
        int limit = 1000,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The timer is disposed at the end of the method scope, so the measured span covers
            // the whole streaming read, not just the request setup.
            using var _ = new TimeMeasurement($"Transport.GetChanges model {modelAssetId}, from version {fromVersion}", logger);
            
            var request = new GetChangesRequest
            {
                ModelId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(modelAssetId)),
                FromVersion = fromVersion,
            };
            // ToVersion is set only when a value is given; otherwise the field stays unset in the
            // request.
            if (toVersion.HasValue)
            {
                request.ToVersion = toVersion.Value;
            }
            
            var changes = new List<DomainObject>();
            // A persistence client is created when none is supplied.
            client ??= await GetGrpcClientAsync(GrpcServices.Persistence, cancellationToken);
            // The streaming call is disposed when the method exits, whether it returns normally or
            // throws.
            using var call = client.GetChanges(request, callOptions);
        
            // Messages are read until the server ends the stream. Payloads other than Entity are
            // skipped, and entities the parser maps to null are dropped, so the list keeps stream
            // order and holds only parsed objects.
            while (await call.ResponseStream.MoveNext(cancellationToken).ConfigureAwait(false))
            {
                var message = call.ResponseStream.Current;
                if (message.PayloadCase == VersionedEntityResponse.PayloadOneofCase.Entity && message.Entity != null)
                {
                    var domainObject = ZalsavexEntityChangeParser.ToDomainObject(message.Entity, modelAssetId);
                    
                    if (domainObject != null)
                        changes.Add(domainObject);
                }
            }
        
            return changes;
        }
        catch (RpcException ex) when (IsGrpcUserCancellation(ex, cancellationToken))
        {
            // The exception filter means only RpcExceptions that IsGrpcUserCancellation identifies
            // are rethrown as OperationCanceledException with the status detail. Every other
            // RpcException falls through to the general handler and is logged as an error.
            throw new OperationCanceledException(ex.Status.Detail, ex, cancellationToken);
        }
        catch (Exception ex)
        {
            // The log includes the model id and fromVersion, and the original exception is
            // rethrown unchanged.
            logger.LogError(ex, "Failed to get changes for model {ModelId} from version {FromVersion}.", modelAssetId, fromVersion);
            throw;
        }
    }
    
    // =============================
    // Internals
    // =============================

    private async Task<HttpResponseMessage> DeleteHttp(string url, CancellationToken cancellationToken = default)
    {
        // The DELETE request is created with null content, since it carries no body.
        var request = CreateRequest(url, null, HttpMethod.Delete);
        var response = await GetHttpClient().SendAsync(request, cancellationToken);
        // The response passes through the logger-taking EnsureSuccessStatusCode extension before
        // it is returned. DeleteProject reports success as soon as this completes without
        // throwing.
        return await response.EnsureSuccessStatusCode(logger);
    }
}
