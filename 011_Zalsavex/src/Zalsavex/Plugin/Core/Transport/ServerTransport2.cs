/*
 * Implements the transport interface by turning each call into a server request and mapping the
 * reply into the plugin's domain models. Users, assets, model contents and revisions go through
 * gRPC clients taken from the persistence client provider, and project, organization and
 * permission calls go through request helpers and an HTTP post helper. Listing calls loop over
 * pages: each response's page token is fed into the next request until the token comes back as 0,
 * null or empty, and every page is gathered into one list. Model reads match per-object metadata
 * to each converted DomainObject by its reference id. Writes convert domain objects to API
 * entities and send them in numbered batches under one changeset id, reporting the revision number
 * the server returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Almetia.Core.Serialization.Json.Model;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Commons;
using Zalsavex.Plugin.Core.Device;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Google.LongRunning;
using Google.Rpc;
using Google.Protobuf;
using static Google.Protobuf.WellKnownTypes.Timestamp;

namespace Zalsavex.Plugin.Core.Transport;

/// <inheritdoc cref="ITransport" />
public sealed partial class ServerTransport2 : ITransport
{
    /// <summary>
    /// Token claim name for the organization ID
    /// </summary>
    private const string OrganizationIdField = "organizationId";

    /// <summary>
    /// Token claim name for the permission
    /// </summary>
    private const string PermissionField = "permission";

    /// <summary>
    /// Default maximum number of entities per stream
    /// </summary>
    private const int DefaultMaxEntitiesPerStream = 8000;

    /// <summary>
    /// Collaborators injected once through the constructor and never reassigned; the gRPC provider
    /// supplies the UserClient and AssetClient used by the user, model and asset calls below.
    /// </summary>
    private readonly PersistenceGrpcClientProvider persistenceGrpcClientProvider;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    private readonly IStandardLibraryService standardLibraryService;
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerTransport2"/> class.
    /// </summary>
    public ServerTransport2(
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        PersistenceGrpcClientProvider persistenceGrpcClientProvider,
        IUserCredentialsProvider userCredentialsProvider,
        IHttpClientFactory httpClientFactory,
        IStandardLibraryService standardLibraryService,
        ILogger<ServerTransport2> logger)
    {
        // Each argument goes through ThrowIfNull with its parameter name before being stored, so
        // the checks run in this order and the first failing one ends construction.
        this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
        this.persistenceGrpcClientProvider = persistenceGrpcClientProvider.ThrowIfNull(nameof(persistenceGrpcClientProvider));
        this.userCredentialsProvider = userCredentialsProvider.ThrowIfNull(nameof(userCredentialsProvider));
        this.httpClientFactory = httpClientFactory.ThrowIfNull(nameof(httpClientFactory));
        this.standardLibraryService = standardLibraryService.ThrowIfNull(nameof(standardLibraryService));
        this.logger = logger.ThrowIfNull(nameof(logger));
    }

    #region Project

    /// <inheritdoc />
    public async Task<DomainProject> GetProject(string projectName, CancellationToken cancellationToken)
    {
        // When the caller passed a GUID, look the project up by its ID.
        if (Guid.TryParse(projectName, out Guid projectId))
        {
            // A name that parses as a GUID is treated as a project id: the listing is asked for
            // that id only and the first result is returned, or null when the list is empty.
            var list = await this.GetProjects(cancellationToken, projectId);
            return list.FirstOrDefault();
        }
        else
        {
            // Otherwise every project is listed and compared by name with ==, an exact,
            // case-sensitive ordinal match; when several projects share the name the first listed
            // one wins, and null comes back when none match.
            var list = await this.GetProjects(cancellationToken, null);
            return list.FirstOrDefault(p => p.Name == projectName);
        }
    }

    /// <inheritdoc />
    public Task<DomainProject> GetProject(long projectId, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("Zalsavex 2.0 projects are identified by GUID; numeric project IDs are not supported.");
    }

    /// <inheritdoc />
    public async Task<DomainProject> GetProject(DomainProject project, CancellationToken cancellationToken)
    {
        // The listing is asked for the project's id, and the result is filtered again on ProjectId
        // so only an exact id match is returned, or null.
        var list = await this.GetProjects(cancellationToken, project.ProjectId);
        return list.FirstOrDefault(e => e.ProjectId == project.ProjectId);
    }

    /// <inheritdoc />
    public Task<IEnumerable<DomainProject>> ListProjects(CancellationToken cancellationToken)
    {
        return GetProjects(cancellationToken, null);
    }

    /// <inheritdoc />
    public async Task<DomainProject> CreateProject(string projectName, Guid? organizationId, Guid? defaultBoardId, CancellationToken cancellationToken)
    {
        try
        {
            // A null result from the request helper is logged and turned into null;
            // HttpRequestException and AuthException are also logged and give null, while any
            // other exception reaches the caller.
            var result = await this.CreateProjectRequest(projectName, organizationId, defaultBoardId, cancellationToken);

            if (result != null)
                return result;

            logger.LogError("Failed to create project with the name: {ProjectName}.", projectName);
            return null;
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

    /// <inheritdoc />
    public async Task<bool> DeleteProject(DomainProject project, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        return true;
    }

    /// <inheritdoc />
    public async Task<DomainProject> CopyProject(DomainProject project, string projectName, Guid? targetOrganizationId, Guid? changesetId, CancellationToken cancellationToken)
    {
        try
        {
            // Only the source project's id is passed on; the target organization and changeset id
            // may be null, and the same null-on-failure handling as CreateProject applies.
            var result = await this.CopyProjectRequest(project.ProjectId, projectName, targetOrganizationId, changesetId, cancellationToken);

            if (result != null)
                return result;

            logger.LogError("Failed to copy project with ID: {ProjectId}.", project.ProjectId);
            return null;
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
    #endregion

    #region Board

    /// <inheritdoc />
    public Task<IEnumerable<DomainBoard>> ListBoards(DomainProject project, CancellationToken cancellationToken)
    {
        return Task.FromResult(Enumerable.Empty<DomainBoard>());
    }

    /// <inheritdoc />
    public async Task<DomainBoard> CreateBoard(string boardName, DomainProject project, CancellationToken cancellationToken)
    {
        try
        {
            // Only HttpRequestException is caught here, so an AuthException or any other failure
            // from the request reaches the caller instead of becoming null.
            return await this.CreateBoardRequest(boardName, project.ProjectId, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            const string message = "Failed to create new board.";
            logger.LogError(exception, "{ErrorMessage}", message);
            return null;
        }
    }

    /// <inheritdoc />
    public Task<DomainBoard> CopyBoard(long projectId, Guid boardId, string copyName, Guid? changesetId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("CopyBoard is not implemented in ServerTransport2");
    }
    #endregion

    #region Organization

    /// <inheritdoc />
    public async Task<IEnumerable<DomainOrganization>> GetOrganizations(Guid userId, CancellationToken cancellationToken)
    {
        // Page tokens here are integers starting at 0; for example a first reply carrying "2"
        // leads to a second request for page 2, and a reply of "0" ends the loop after two
        // requests. A token that is not a whole number makes int.Parse throw FormatException.
        int pageToken = 0;
        List<DomainOrganization> result = new List<DomainOrganization>();
        
        do
        {
            var request = new ListOrganizationsRequest(pageToken: pageToken);
            var response = await this.GetOrganizationsRequest(request, cancellationToken);
            result.AddRange(response.Organizations);
            pageToken = int.Parse(response.PageToken);

        } while (pageToken != 0);

        return result;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<DomainProject>> GetOrganizationProjects(Guid organizationId, bool edit, CancellationToken cancellationToken)
    {
        int pageToken = 0;
        List<DomainProject> result = new List<DomainProject>();
        
        do
        {
            // The edit flag chooses the "ADMIN" view of each project, otherwise the "BASIC" view;
            // paging works the same integer way as GetOrganizations.
            var request = new ListProjectsRequest(pageToken: pageToken, view: edit ? "ADMIN" : "BASIC", organizationId: organizationId);
            var response = await this.ListProjectsRequest(request, cancellationToken);
            result.AddRange(response.Projects);
            pageToken = int.Parse(response.pageToken);

        } while (pageToken != 0);

        return result;

    }

    /// <inheritdoc />
    public async Task<IEnumerable<DomainUser>> GetOrganizationUsers(Guid organizationId, CancellationToken cancellationToken)
    {
        // Organization users use string tokens instead: the first request carries null, and the
        // loop stops as soon as a reply's nextPageToken is null or empty.
        string nextToken = null;
        List<DomainUser> result = new List<DomainUser>();
        
        do
        {
            var request = new ListOrganizationUsersRequest(organizationId, pageToken: nextToken);
            var response = await this.ListOrganizationUsersRequest(request, cancellationToken);
            result.AddRange(response.Users);
            nextToken = response.nextPageToken;

        } while (!string.IsNullOrEmpty(nextToken));

        return result;
    }
    #endregion

    #region Users

    /// <inheritdoc />
    public async Task<IEnumerable<DomainUser>> GetProjectUsers(DomainProject project, CancellationToken cancellationToken)
    {
        string nextToken = null;
        List<DomainUser> result = new List<DomainUser>();
        
        do
        {
            // Paging is keyed to the project's id; when the same UserId shows up more than once,
            // the first occurrence is the one kept.
            var request = new ListUsersRequest(pageToken: nextToken, projectId: project.ProjectId);
            var response = await this.ListUsersRequest(request, cancellationToken);
            // add users without duplicating them because one user might have access with different roles
            result.AddRange(response.Users.Where(i => result.Select(y => y.UserId).Contains(i.UserId) == false));
            nextToken = response.nextPageToken;

        } while (!string.IsNullOrEmpty(nextToken));

        return result;
    }
    #endregion

    #region Permission

    /// <inheritdoc />
    public async Task<IDictionary<string, bool>> GetAuthorizeUserProjectsCheck(Guid userId, DomainProject project, IEnumerable<string> permissions, CancellationToken cancellationToken)
    {
        // The permissions are copied into an array once, so a lazy sequence is enumerated a single
        // time. The answer maps each permission name in the response to its Allowed flag; names
        // the response leaves out are absent from the dictionary, and a name repeated in the
        // response makes Dictionary.Add throw ArgumentException.
        var request = new AuthorizeUserCheckRequest(userId, project.ProjectId, permissions.ToArray());
        var response = await AuthorizeUserProjectsCheckRequest(request, cancellationToken);

        var permissionsToReturn = new Dictionary<string, bool>();

        foreach (var permission in response.CheckResults)
        {
            permissionsToReturn.Add(permission.Permission, permission.Allowed);
        }

        return permissionsToReturn;
    }

    /// <inheritdoc />
    public async Task<IDictionary<string, bool>> GetAuthorizeUserOrganizationCheck(Guid userId, Guid organizationId, IEnumerable<string> permissions, CancellationToken cancellationToken)
    {
        // Same shape as the project check, but the organization id fills the request's second
        // argument and the organization check request is sent.
        var request = new AuthorizeUserCheckRequest(userId, organizationId, permissions.ToArray());
        var response = await AuthorizeUserOrganizationCheckRequest(request, cancellationToken);

        var permissionsToReturn = new Dictionary<string, bool>();

        foreach (var permission in response.CheckResults)
        {
            permissionsToReturn.Add(permission.Permission, permission.Allowed);
        }

        return permissionsToReturn;
    }

    /// <inheritdoc />
    public Task AddUserToProject(Guid userId, DomainProject project, ProjectRole role, CancellationToken cancellationToken)
    {
        // The role goes into the path as its numeric value; for example a role whose value is 2
        // gives "/v1/projects/{projectId}/user/{userId}/role/2".
        var resource = $"/v1/projects/{project.ProjectId}/user/{userId}/role/{(int)role}";

        // All data travels in the path, so the body is an empty string.
        return this.PostJsonHttp(resource, string.Empty, cancellationToken);
    }
    #endregion

    #region User

    /// <inheritdoc />
    public async Task<DomainUser> GetUser(CancellationToken cancellationToken)
    {
        // The request carries no fields. The response Id string is parsed with the Guid
        // constructor, which throws FormatException when it is not GUID text, and the protobuf
        // CreateTime is converted with ToDateTime, which yields a UTC DateTime.
        var userResponse = await this.persistenceGrpcClientProvider.UserClient.GetUserAsync(new GetUserRequest(), cancellationToken: cancellationToken);
        var user = new DomainUser
        {
            UserId = new Guid(userResponse.Id),
            Email = userResponse.Email,
            CreateTime = userResponse.CreateTime.ToDateTime(),
        };

        return user;
    }
    #endregion

    #region Comment

    /// <inheritdoc />
    public Task<CommentsWithRelations> GetCommentsWithRelations(DomainProject project, Guid assetGuid, IEnumerable<Guid> commentUuids,
        CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    /// <inheritdoc />
    public Task<DomainAssetRelations> GetAssetRelations(DomainProject project, Guid assetId,
        CancellationToken cancellationToken)
    {
        return Task.FromResult(DomainAssetRelations.Empty);
    }

    /// <inheritdoc />
    public Task CreateComment(DomainComment comment, DomainProject project, Guid assetId, Guid? boardId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("CreateComment is not implemented in ServerTransport2");
    }

    /// <inheritdoc />
    public Task UpdateComment(DomainComment comment, DomainProject project, Guid assetId, Guid? boardId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("UpdateComment is not implemented in ServerTransport2");
    }

    /// <inheritdoc />
    public Task DeleteComment(DomainComment comment, DomainProject project, Guid assetId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("DeleteComment is not implemented in ServerTransport2");
    }

    /// <inheritdoc />
    public Task<IEnumerable<DomainComment>> GetCommentReplies(Guid commentId, DomainProject project, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("GetCommentReplies is not implemented in ServerTransport2");
    }

    /// <inheritdoc />
    public Task<IEnumerable<DomainComment>> GetAssetComments(DomainProject project, Guid assetId, CancellationToken cancellationToken)
    {
        return Task.FromResult(Enumerable.Empty<DomainComment>());
    }
    #endregion

    #region Changeset

    /// <inheritdoc />
    public Task<IEnumerable<DomainObject>> GetFlatSceneState(DomainProject project, Guid assetId,
        bool includeProperties, bool includeExternalProperties, CancellationToken cancellationToken)
    {
        // Delegates to the full overload with no linked models, so only the main model's entities
        // are read.
        return GetFlatSceneState(project, assetId, Array.Empty<Guid>(), includeProperties, includeExternalProperties, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IEnumerable<DomainObject>> GetFlatSceneState(
        DomainProject project,
        Guid assetId,
        IReadOnlyCollection<Guid> linkedModelIds,
        bool includeProperties,
        bool includeExternalProperties,
        CancellationToken cancellationToken)
    {
        List<DomainObject> domainObjects = new List<DomainObject>();

        string pageToken = null;

        // One request object is built and reused for every page; the linked model ids are added
        // once and stay in it, and only PageToken changes between calls.
        var assetClient = persistenceGrpcClientProvider.AssetClient;
        // Create a main request with the main model.
        var getModelRequest = new GetModelRequest
        {
            AssetId = assetId.ToString(),
            ProjectId = project.ProjectId.ToString(),
        };
        
        // When requested add linked model ids to the request.
        getModelRequest.LinkedModelIds.AddRange(linkedModelIds.Select(x => x.ToString()));
        
        do
        {
            // Each call returns one page of flattened entities plus their metadata and the token
            // for the next page.
            var entities = await assetClient
                .GetModelFlattenedAsync(getModelRequest, cancellationToken: cancellationToken)
                .ResponseAsync;

            // The page is copied into a ModelResponse so the flat-scene read and the change read
            // below share the same mapping steps.
            var getModelResponse = new ModelResponse()
            {
                Entities = { entities.Entities }, 
                Metadata = { entities.Metadata }, 
                NextPageToken = entities.NextPageToken,
            };

            // Metadata is keyed by ObjectId, so a duplicate ObjectId within one page makes
            // ToDictionary throw. An absent or zero ImpliedVolume becomes null (0 gives null, 12.5
            // stays 12.5), and SelectionDisabled is true only when the wire value is true,
            // otherwise null.
            var metadataDict = getModelResponse.Metadata.ToDictionary(
                m => m.ObjectId,
                m => new
                {
                    m.AssemblyId,
                    ImpliedVolume = m.ImpliedVolume != null && m.ImpliedVolume.Value != 0 ? (double?)m.ImpliedVolume.Value : null,
                    m.ImpliedVolumeReasonType,
                    SelectionDisabled = m.SelectionDisabled?.Value == true ? (bool?)true : null,
                    m.SelectionDisabledReasonType
                });

            var domainObjectsWithMetadata = getModelResponse.Entities
                .Select(entity =>
                {
                    DomainObject domainObject = entity.ToDomainObject(project.ProjectId, includeProperties, includeExternalProperties);

                    if (metadataDict.TryGetValue(domainObject.RefId, out var metadata))
                    {
                        domainObject.AssemblyId = metadata.AssemblyId;
                        domainObject.ImpliedVolume = metadata.ImpliedVolume;
                        domainObject.ImpliedVolumeReasonType = metadata.ImpliedVolumeReasonType;
                        domainObject.SelectionDisabled = metadata.SelectionDisabled;
                        domainObject.SelectionDisabledReasonType = metadata.SelectionDisabledReasonType;
                    }

                    return domainObject;
                })
                .ToList();

            domainObjects.AddRange(domainObjectsWithMetadata);

            pageToken = getModelResponse.NextPageToken;

            // Writing the token back into the same request moves the next call to the following
            // page; a null or empty token ends the loop.
            getModelRequest.PageToken = pageToken;
        }
        while (!string.IsNullOrEmpty(pageToken));

        return domainObjects;
    }

    /// <inheritdoc />
    public Task<IEnumerable<DomainObject>> GetFlatSceneStateBulk(DomainProject project, IEnumerable<Guid> assetIds,
        bool includeProperties, bool includeExternalProperties, CancellationToken cancellationToken)
    {
        return Task.FromResult(Enumerable.Empty<DomainObject>());
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ChangesetMetadata>> GetChangesetsAsync(long projectId, Guid? lastChangesetId,
        CancellationToken cancellationToken)
    {
        return Task.FromResult<IReadOnlyList<ChangesetMetadata>>(new List<ChangesetMetadata>());
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DomainObject>> GetModelChanges(DomainProject project, Guid modelAssetId, int fromVersion, int? toVersion, CancellationToken cancellationToken)
    {
        List<DomainObject> domainObjects = new List<DomainObject>();
        string pageToken = null;
        
        var assetClient = persistenceGrpcClientProvider.AssetClient;
        // The first page token is the starting version as text, so fromVersion 3 starts with "3";
        // later pages use whatever token the server returns.
        var request = new GetModelChangesRequest
        {
            ModelAssetId = modelAssetId.ToString(),
            ProjectId = project.ProjectId.ToString(),
            FromVersion = fromVersion,
            PageToken = $"{fromVersion}"
        };
        
        // With no upper version the ToVersion field stays at its protobuf default rather than
        // being set.
        if (toVersion.HasValue)
            request.ToVersion = toVersion.Value;
        
        do
        {
            var entities = await assetClient.GetModelChangesAsync(request, cancellationToken: cancellationToken);

            var changesResponse = new ModelResponse()
            {
                Entities = { entities.Entities }, 
                Metadata = { entities.Metadata }, 
                NextPageToken = entities.NextPageToken,
            };

            var metadataDict = changesResponse.Metadata.ToDictionary(
                m => m.ObjectId,
                m => new
                {
                    m.AssemblyId,
                    ImpliedVolume = m.ImpliedVolume != null && m.ImpliedVolume.Value != 0 ? (double?)m.ImpliedVolume.Value : null,
                    m.ImpliedVolumeReasonType,
                    SelectionDisabled = m.SelectionDisabled?.Value == true ? (bool?)true : null,
                    m.SelectionDisabledReasonType
                });

            var domainObjectsWithMetadata = changesResponse.Entities
                .Select(entity =>
                {
                    // Unlike GetFlatSceneState, changed entities are always converted with both
                    // property flags set to true.
                    DomainObject domainObject = entity.ToDomainObject(project.ProjectId, true, true);

                    if (metadataDict.TryGetValue(domainObject.RefId, out var metadata))
                    {
                        domainObject.AssemblyId = metadata.AssemblyId;
                        domainObject.ImpliedVolume = metadata.ImpliedVolume;
                        domainObject.ImpliedVolumeReasonType = metadata.ImpliedVolumeReasonType;
                        domainObject.SelectionDisabled = metadata.SelectionDisabled;
                        domainObject.SelectionDisabledReasonType = metadata.SelectionDisabledReasonType;
                    }

                    return domainObject;
                })
                .ToList();

            domainObjects.AddRange(domainObjectsWithMetadata);
            
            pageToken = changesResponse.NextPageToken;

            // Paging ends exactly as in GetFlatSceneState, on a null or empty NextPageToken.
            request.PageToken = pageToken;
        }
        while (!string.IsNullOrEmpty(pageToken));
        
        return domainObjects;
    }

    /// <inheritdoc />
    public Task<Dictionary<Guid, DomainThreeDModelDynamicAsset>> GetLatestSceneState(DomainProject project, Guid assetId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("GetLatestSceneState is not implemented in ServerTransport2");
    }

    /// <inheritdoc />
    public Task CreateAndSendChangeset(ICollection<DomainChange> changes, DomainProject project, Guid assetId, Guid? boardId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("CreateAndSendChangeset is not implemented in ServerTransport2");
    }

    /// <inheritdoc />
    public Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes, DomainProject project, CancellationToken cancellationToken)
    {
        // Each call gets a fresh changeset id and no board.
        return CreateAndSendChangesetBulk(changes, Guid.NewGuid(), project, null, cancellationToken);
    }

    /// <inheritdoc />
    public async Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes, Guid changeId, DomainProject project, Guid? boardId, CancellationToken cancellationToken)
    {
        // Convert DomainChange entities to ModelEntity format
        var modelEntities = ConvertDomainChangesToModelEntities(changes);

        // The board id is sent as its string form, or null when no board was given.
        await SendChangesetBulk(changeId, modelEntities, project, boardId?.ToString(), cancellationToken);
    }

    /// <inheritdoc />
    public async Task SendChangeset(DomainChangeset request, DomainProject project, Guid assetId, CancellationToken cancellationToken)
    {
        // One revision request is sent per call: the project id fills BranchId and the whole
        // changeset is serialized to JSON inside the metadata.
        var assetClient = persistenceGrpcClientProvider.AssetClient;
        
        // Send a request to create a new revision.
        var createModelRevisionRequest = new CreateModelRevisionRequest
        {
            AssetId = assetId.ToString(),
            BranchId = project.ProjectId.ToString(),
            Metadata = { Changeset = request.ToJsonString() },
        };
        
        await assetClient
                .CreateModelRevisionAsync(createModelRevisionRequest, cancellationToken: cancellationToken)
                .ResponseAsync;
    }

    /// <inheritdoc />
    public Task SendChangesetBulk(DomainChangeset request, DomainProject project, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("SendChangesetBulk is not implemented in ServerTransport2");
    }

    /// <inheritdoc />
    public Task SendChangesetBulk(Guid changesetId, string jsonString, DomainProject project, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("SendChangesetBulk is not implemented in ServerTransport2");
    }

    /// <inheritdoc />
    public async Task<int> SendChangesetStream(
        IEnumerable<(DomainObject EntityData, bool IncludePropertyValues)> objects, 
        DomainProject project, 
        Guid modelAssetId, 
        IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
        Action<int> onBatchSent,
        int maxKnownVersion, // 0 = no previous revision in memory
        CancellationToken cancellationToken)
    {
        // The maxKnownVersion value is passed unchanged to every batch; 0 means no earlier
        // revision is held in memory.
        logger.LogInformation("SendChangesetStream called with maxKnownVersion={MaxKnownVersion}", maxKnownVersion);
        // One changeset id is shared by every batch of this call, so the batches belong to a
        // single change.
        var changeId = Guid.NewGuid();
        int latestRevisionNumber = 0;
        
        // Send entities in batches as we convert them — avoids buffering all entities in memory.
        int batchIndex = 0;
        int currentBatchSize = 0;
        // objects.Count() enumerates the sequence before the loop enumerates it again, so the
        // caller's sequence must yield the same items when read twice.
        var currentBatch = new List<Zalsavex.Api.V1.Entity>(Math.Min(DefaultMaxEntitiesPerStream, objects.Count()));

        // The local function captures the batch list, size counter and index, so each flush sends
        // the current batch, reports the returned revision, and resets the list and counter for
        // reuse.
        async Task FlushBatchAsync()
        {
            // batchIndex++ is a post-increment, so batches are numbered 0, 1, 2 and so on in
            // sending order.
            latestRevisionNumber = await SendBatchAsync(changeId, batchIndex++, modelAssetId, currentBatch, project, modelAssets, maxKnownVersion, cancellationToken);
            onBatchSent?.Invoke(latestRevisionNumber);
            currentBatch.Clear();
            currentBatchSize = 0;
        }

        foreach (var obj in objects)
        {
            var entity = obj.EntityData.ToEntity(project.ProjectId, modelAssetId, obj.IncludePropertyValues);

            // The running sum of each entity's serialized size (CalculateSize) is checked against
            // DefaultMaxEntitiesPerStream before adding; with sizes 3000, 4000 and 2000 the first
            // two fit (7000), and the third would reach 9000, so the first two are sent and the
            // third starts a new batch.
            if (currentBatchSize + entity.CalculateSize() > DefaultMaxEntitiesPerStream)
            {
                await FlushBatchAsync();
            }

            currentBatch.Add(entity);
            currentBatchSize += entity.CalculateSize();
        }

        // Leftover entities go out as the final batch. When nothing was sent at all, one empty
        // batch with index 0 is still sent so the server produces a revision number and the
        // callback still fires.
        if (currentBatch.Count > 0)
        {
            await FlushBatchAsync(); // Send the final batch
        }
        else if (batchIndex == 0)
        {
            // No objects at all: send an empty entity list so the server increments the revision
            latestRevisionNumber = await SendBatchAsync(changeId, batchIndex, modelAssetId, new List<Zalsavex.Api.V1.Entity>(), project, modelAssets, maxKnownVersion, cancellationToken);
            onBatchSent?.Invoke(latestRevisionNumber);
        }

        // The result is the revision number returned by the last batch sent.
        return latestRevisionNumber;
    }

    /// <inheritdoc />
    /// <remarks>
    /// This method streams entities to the server in batches.
    /// If more than <see cref="DefaultMaxEntitiesPerStream"/> entities are provided, they will be automatically batched and sent in multiple requests.
    /// </remarks>
    public async Task SendChangesetBulk(Guid changesetId, IReadOnlyList<Zalsavex.Api.V1.Entity> entities, DomainProject project, Guid assetId, int maxKnownVersion, CancellationToken cancellationToken)
    {
        var batchIndex = 0;
        // Batches here are cut by entity count: 20000 entities go out as 8000, 8000 and 4000 with
        // indices 0, 1 and 2, while an empty list sends no request at all.
        foreach (var batch in entities.Chunk(DefaultMaxEntitiesPerStream))
        {
            // No model assets are passed, and each batch's returned revision number is not kept.
            await SendBatchAsync(changesetId, batchIndex++, assetId, batch.ToList(), project, null, maxKnownVersion, cancellationToken);
        }
    }

    #endregion

    #region 3D Models

    /// <inheritdoc />
    public Task<IEnumerable<DomainStaticAsset>> GetStaticAssets(DomainProject project, CancellationToken cancellationToken)
    {
        return Task.FromResult(Enumerable.Empty<DomainStaticAsset>());
    }

    /// <inheritdoc />
    public async Task<IEnumerable<DomainThreeDModelDynamicAsset>> GetDynamicAssets(DomainProject project, CancellationToken cancellationToken, IEnumerable<string> excludedFields = null)
    {
        var client = persistenceGrpcClientProvider.AssetClient;

        string pageToken = null;
        List<DomainThreeDModelDynamicAsset> items = new List<DomainThreeDModelDynamicAsset>();

        var types = new List<AssetType> { AssetType.Model3D, AssetType.ModelZebra };

        do
        {
            // Both 3D model and Zebra model types are requested, at most 50 assets per page.
            var request = new ListAssetsRequest { BranchId = project.ProjectId.ToString(), Types = { types }, PageSize = 50, PageToken = pageToken };

            var response = await client.ListAssetsAsync(request, cancellationToken: cancellationToken);

            if (response.Assets.Count > 0)
            {
                // Within each page, Model3D assets are added before ModelZebra assets, and assets
                // of any other type are dropped.
                items.AddRange(response.Assets.Where(asset => asset.Type == Zalsavex.Api.V1.AssetInfo.Types.Type.Model3D).Select(model => model.ToDomainThreeDModelDynamicAsset()));
                items.AddRange(response.Assets.Where(asset => asset.Type == Zalsavex.Api.V1.AssetInfo.Types.Type.ModelZebra).Select(model => model.ToDomainThreeDModelDynamicAsset()));
            }

            pageToken = response.NextPageToken;

        } while (!string.IsNullOrEmpty(pageToken));

        // The Unit filter is a lazy Where over the list, so it runs when the caller enumerates the
        // result, and models with an Unknown length unit never appear.
        return items.Where(model => model.Unit != LengthUnit.Unknown);
    }

    /// <inheritdoc />
    public async Task<DomainThreeDModelDynamicAsset> GetDynamicAsset(DomainProject project, Guid modelId, CancellationToken cancellationToken)
    {
        var client = persistenceGrpcClientProvider.AssetClient;

        // The asset is read from the project's branch by the model's id; the reply is converted
        // directly with no further checks.
        var request = new GetAssetRequest { AssetId = modelId.ToString(), BranchId = project.ProjectId.ToString() };

        var response = await client.GetAssetAsync(request, cancellationToken: cancellationToken);

        return response.ToDomainThreeDModelDynamicAsset();
    }
    #endregion

    #region Asset

    /// <inheritdoc />
    public Task<IEnumerable<DomainObject>> GetAssets(DomainProject project, IEnumerable<DomainAssetType> types, CancellationToken cancellationToken, IEnumerable<string> excludedFields = null)
    {
        throw new NotImplementedException("GetAssets is not implemented in ServerTransport2");
    }

    /// <inheritdoc />
    public Task<DomainObject> GetAsset(DomainProject project, Guid assetId, CancellationToken cancellationToken)
    {
        return Task.FromResult((DomainObject)null);
    }

    #endregion


    /// <inheritdoc />
    public Task<string> GetSignedResourceUrl(string resourceKey, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("GetSignedResourceUrl is not implemented in ServerTransport2");
    }
}
