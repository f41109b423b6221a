/*
 * Wraps several REST calls on the server: giving a user a role in a project, sending a batch of
 * changes as one new changeset, duplicating a board or a whole project, and fetching the flat
 * scene state of one or many assets. Each method builds a path under /v1/projects and calls the
 * shared PostJsonHttp or GetHttp helpers. Except for the role call, each one reads the body with
 * ParseResponse and converts the Almetia JSON model into domain or Almetia model objects. Both
 * flat scene fetches log any failure and rethrow it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.Requests;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Known;
using Zalsavex.Plugin.Core.Models.Domain.Objects;
using Zalsavex.Plugin.Core.Models.Transport;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.Transport.Converters;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.Model;
using Almetia.Core.Serialization.Json.REST;
using Almetia.Core.Serialization.Json.Store;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Models.Domain.Stores;
using Zalsavex.Plugin.Core.Models.Transport.Responses;
using AlmetiaLayer = Almetia.Core.Model.Layer;
using AlmetiaLayerMaterial = Almetia.Core.Model.LayerMaterialProperties;
using AlmetiaMaterial = Almetia.Core.Model.Material;
using AlmetiaProject = Almetia.Core.Model.Project;
using Zalsavex.Plugin.Core.Models.InviteAccessRequests;
using Zalsavex.Plugin.Core.Models.ViewDomain;

namespace Zalsavex.Plugin.Core.Transport;
   
/// <summary>
/// Manages Transport and Request Processing with Server.
/// </summary>
public sealed partial class ServerTransport : ITransport
{
    public async Task AddUserToProject(DomainProject project, Guid userId, ProjectRole role, CancellationToken cancellationToken = default)
    {
        // The role goes into the route as its underlying integer, so a role whose value is 2
        // produces .../role/2.
        var address = $"/v1/projects/{project.ProjectId}/user/{userId}/role/{(int) role}";

        // All the data is in the route, so the body is an empty string and the response is not
        // inspected.
        await PostJsonHttp(address, string.Empty, cancellationToken);
    }

    public async Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes,
        DomainProject project,
        Guid? boardId = null,
        CancellationToken cancellationToken = default)
    {
        // This overload makes a fresh random asset id on each call, so two calls without an
        // explicit asset never share one.
        await CreateAndSendChangesetBulk(changes, Guid.NewGuid(), project, boardId, cancellationToken);
    }

    public async Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes,
        Guid assetId,
        DomainProject project,
        Guid? boardId = null,
        CancellationToken cancellationToken = default)
    {
        // Without a logged-in user the call returns quietly, sending nothing and raising no error,
        // so callers cannot tell a skip from a send.
        if (userCredentialsProvider.IsUserLoggedIn is false)
        {
            return;
        }

        // Each bulk send gets a new changeset id and no parent changeset. The project id and guid
        // are copied from the given project, and boardId is passed through as given, possibly
        // null.
        await SendChangeset(new DomainChangeset
        {
            ChangesetId = Guid.NewGuid(),
            Changes = changes,
            ParentChangesetId = null,
            ProjectId = project.ProjectId,
            ProjectGuid = project.ProjectGuid,
            BoardId = boardId
        }, project, assetId, cancellationToken);
    }

    /// <summary>
    /// When copyName is null or empty, the body is the JSON literal null. Otherwise it is a
    /// serialized board that carries only the new name and a random ObjectId.
    /// </summary>
    public async Task<DomainBoard?> CopyBoard(long projectId, Guid boardId, string? copyName = null, Guid? changesetId = null, CancellationToken cancellationToken = default)
    {
        // Build JSON content with new board name
        var json = string.IsNullOrEmpty(copyName) ? "null" : 
            AlmetiaJsonSerializer.Serialize(
                AlmetiaObjectConverter.Convert(new Almetia.Core.Model.Board 
                { 
                    ObjectId = Guid.NewGuid(), 
                    Name = copyName! 
                })
            )!;

        // Use the changeset endpoint if changesetId is provided
        var endpoint = $"/v1/projects/{projectId}/boards/{boardId}/duplicate";
        // changesetId only chooses the /changeset route variant and is not put in the body.
        // Guid.Empty counts as absent, the same as null.
        if (changesetId.HasValue && changesetId.Value != Guid.Empty)
        {
            endpoint += "/changeset";
        }

        var response = await PostJsonHttp(endpoint, json, cancellationToken);
        // ParseResponse reads the body text of the reply before it is deserialized.
        var responseContent = await response.ParseResponse();

        // The reply is read as a JSON board and converted. The 'as' cast gives null if the
        // converter returns something other than a board, and the method then returns null instead
        // of throwing.
        var amrBoard = PluginAlmetiaObjectConverter.ConvertFromJson(AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Board>(responseContent)) as Almetia.Core.Model.Board;
        return amrBoard is null ? null : BoardConverter.ToDomain(amrBoard);
    }

    /// <summary>
    /// A null projectName is sent as an empty string. targetOrganizationId travels in the request
    /// body, in a query parameter, and as an extra argument to PostJsonHttp.
    /// </summary>
    public async Task<AlmetiaProject?> CopyProject(long projectId, string? projectName = null, Guid? targetOrganizationId = null, Guid? changesetId = null, CancellationToken cancellationToken = default)
    {
        // Build JSON content with required fields
        var almetiaProject = new Almetia.Core.Serialization.Json.REST.ProjectCopyRequest
        {
            ProjectName = projectName ?? string.Empty,
            OrganizationId = targetOrganizationId,
            ChangesetId = changesetId
        };

        // Build query parameters
        var queryParams = targetOrganizationId.HasValue 
            ? new Dictionary<string, string> 
            { 
                { "targetOrganizationId", targetOrganizationId.Value.ToString() } 
            }
            : null;
        
        // Serialize the request body
        var json = AlmetiaJsonSerializer.Serialize(almetiaProject)!;
        
        // queryParams is null when no target organization is given, so in that case no query
        // string entries are supplied.
        var response = await PostJsonHttp($"/v1/projects/{projectId}/copy", json, cancellationToken, queryParams, targetOrganizationId);
        
        var responseContent = await response.ParseResponse();

        var amrProject = AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Project>(responseContent);
        // The JSON project model is turned into an Almetia model project, not a domain project.
        return Almetia.Core.Serialization.Json.Converter.ProjectConverter.Convert(amrProject!);
    }

    /// <summary>
    /// Get Flat Scene State.
    /// </summary>
    public async Task<IEnumerable<DomainObject>> GetFlatSceneState(DomainProject project,
        Guid assetId, CancellationToken cancellationToken = default, bool includeProperties = false, bool includeExternalProperties = false)
    {
        try
        {
            // Build query parameters
            var queryParams = new Dictionary<string, string>
            {
                { "includeProperties", includeProperties.ToString().ToLowerInvariant() },
                { "includeExternalProperties", includeExternalProperties.ToString().ToLowerInvariant() }
            };
            
            // The flags are lowercased because bool.ToString gives "True" or "False"; for example,
            // includeProperties = true is sent as includeProperties=true.
            var response = await GetHttp($"/v1/projects/{project.ProjectId}/assets/{assetId}/flatSceneState", cancellationToken, queryParams);
            var content = await response.ParseResponse();
            
            var json = content;
            var list = AlmetiaJsonSerializer.Deserialize<List<Almetia.Core.Serialization.Json.Model.IAlmetiaObject>>(json);
            
            // Each JSON object goes through the plugin converter first, and then the whole list is
            // mapped to domain objects in a single call.
            return ObjectConverter.ToDomain(list!.Select(o =>
                PluginAlmetiaObjectConverter.ConvertFromJson(o)!).ToList());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get flat scene state.");
            // A bare throw rethrows the same exception with its original stack after it has been
            // logged.
            throw;
        }
    }

    /// <summary>
    /// Bulk fetch flat scene state for multiple assets.
    /// Returns a combined collection of domain objects from all requested assets.
    /// </summary>
    public async Task<IEnumerable<DomainObject>> GetFlatSceneState(DomainProject project,
        IEnumerable<Guid> assetIds, CancellationToken cancellationToken = default, bool includeProperties = false, bool includeExternalProperties = false)
    {
        try
        {
            // The asset ids go in a JSON body of the form { "assetIds": [...] }, which is why this
            // read is sent as a POST.
            var body = AlmetiaJsonSerializer.Serialize(new { assetIds = assetIds });
            
            // Build query parameters
            var queryParams = new Dictionary<string, string>
            {
                { "includeProperties", includeProperties.ToString().ToLowerInvariant() },
                { "includeExternalProperties", includeExternalProperties.ToString().ToLowerInvariant() }
            };
            
            var path = $"/v1/projects/{project.ProjectId}/assets/bulk/flatSceneState";
            var response = await PostJsonHttp(path, body, cancellationToken, queryParams);
            
            var content = await response.ParseResponse();
            var list = AlmetiaJsonSerializer.Deserialize<List<Almetia.Core.Serialization.Json.Model.IAlmetiaObject>>(content);
            // The objects of all requested assets come back as one flat list, converted the same
            // way as in the single-asset overload.
            return ObjectConverter.ToDomain(list!.Select(o =>
                PluginAlmetiaObjectConverter.ConvertFromJson(o)!).ToList());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to get flat scene state.");
            throw;
        }
    }
}
