using System.Net;
using System.Net.Http;
using System.Text;
using Almetia.Core.Serialization.Json.Model;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Api.V1;
using static Zalsavex.Api.V1.Persistence;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Serialization;
using ProjectJsonDto = Almetia.Core.Serialization.Json.Model.Project;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Serialization.Json;
using System.Text.Json;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using ApiModel = Zalsavex.Api.V1.Model;

namespace Zalsavex.Plugin.Core.Transport;

/// <summary>
/// Backend 2.0 transport client that implements the ITransport interface for communication with the Zalsavex 2.0 backend.
/// Uses project GUIDs as primary identifiers and supports both REST (composite) and binary stream APIs.
/// </summary>
public sealed class ServerTransport2 : ITransport
{
    #region Constants

    /// <summary>
    /// Media type passed to every JSON StringContent that CreateRequest builds.
    /// </summary>
    private static readonly string JsonContent = MediaTypeNames.Application.Json;

    /// <summary>
    /// Query parameter names shared by the project list and authorization requests. The permission
    /// name is repeated once for each permission in the authorization checks.
    /// </summary>
    private const string OrganizationIdField = "organizationId";
    private const string PermissionField = "permission";

    // Zalsavex 2.0 does not expose a created time in query results; derive it from last-changed metadata.
    private static readonly TimeSpan MirroredCreatedTimestampSkew = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Fallback limit on entities per changeset stream, used when MaxChangesCountInSet is zero or
    /// negative.
    /// </summary>
    private const int DefaultMaxEntitiesPerStream = 8000;

    #endregion Constants

    #region Fields

    /// <summary>
    /// Supplies the gRPC clients. Reads (scene, changes, models, details) use GetReadClient, and
    /// changeset publishing uses GetWriteClient.
    /// </summary>
    private readonly PersistenceGrpcClientProvider persistenceGrpcClientProvider;
    /// <summary>
    /// Read only by CreateBoardRequest, which fills the returned board's creator from the session
    /// user's email and display name.
    /// </summary>
    private readonly IUserCredentialsProvider userCredentialsProvider;
    /// <summary>
    /// A named "ApiHttpClient" is created for every HTTP call through GetHttpClient.
    /// </summary>
    private readonly IHttpClientFactory httpClientFactory;
    /// <summary>
    /// CurrentValue is read on each call rather than cached, so changes to the endpoint, size
    /// limits and batch thresholds apply to the next request.
    /// </summary>
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    /// <summary>
    /// Asked for the standard library model only when a change needs it, as decided by
    /// NeedsStandardLibrary.
    /// </summary>
    private readonly IStandardLibraryService standardLibraryService;
    private readonly ILogger logger;

    #endregion Fields

    #region Constructors

    /// <summary>
    /// Every dependency goes through ThrowIfNull, so a missing registration fails here at
    /// construction rather than on the first request.
    /// </summary>
    public ServerTransport2(
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        PersistenceGrpcClientProvider persistenceGrpcClientProvider,
        IUserCredentialsProvider userCredentialsProvider,
        IHttpClientFactory httpClientFactory,
        IStandardLibraryService standardLibraryService,
        ILogger<ServerTransport2> logger)
    {
        this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
        this.persistenceGrpcClientProvider = persistenceGrpcClientProvider.ThrowIfNull(nameof(persistenceGrpcClientProvider));
        this.userCredentialsProvider = userCredentialsProvider.ThrowIfNull(nameof(userCredentialsProvider));
        this.httpClientFactory = httpClientFactory.ThrowIfNull(nameof(httpClientFactory));
        this.standardLibraryService = standardLibraryService.ThrowIfNull(nameof(standardLibraryService));
        this.logger = logger.ThrowIfNull(nameof(logger));
    }

    #endregion Constructors

    #region Projects

    /// <summary>
    /// Filters the server-side project list by name through GetProjects, so only projects with
    /// PROJECT:EDIT permission can match. Returns the first match, or null when none is found.
    /// </summary>
    public async Task<DomainProject?> GetProject(string projectName, CancellationToken cancellationToken)
    {
        var projects = await GetProjects(cancellationToken, projectName);
        return projects.FirstOrDefault();
    }

    public Task<DomainProject?> GetProject(long projectId, CancellationToken cancellationToken)
    {
        // Zalsavex 2.0 projects are identified by GUID; numeric IDs are not supported.
        throw new NotSupportedException("Zalsavex 2.0 projects are identified by GUID; numeric project IDs are not supported.");
    }

    /// <summary>
    /// A null or empty ProjectGuid is rejected before any request is made. The single project is
    /// then fetched by GUID and converted.
    /// </summary>
    public async Task<DomainProject?> GetProject(DomainProject project, CancellationToken cancellationToken)
    {
        if (project.ProjectGuid is not { } projectGuid || projectGuid == Guid.Empty)
        {
            throw new NotSupportedException("Zalsavex 2.0 requires a non-empty ProjectGuid to fetch project details.");
        }

        var response = await GetHttp($"/v1/projects/{projectGuid}", cancellationToken);
        var projectDto = V2Json.Deserialize<ProjectJsonDto>(await response.ParseResponse());
        var domainProject = ProjectConverter.ToDomain(projectDto);

        // ProjectConverter may return null. Enrichment runs only for a real project and uses that
        // project's own organization; with no organization, EnrichProjectAuthorDisplayNamesAsync
        // returns without changing anything.
        if (domainProject is not null)
        {
            await EnrichProjectAuthorDisplayNamesAsync([domainProject], domainProject.OrganizationId, cancellationToken)
                .ConfigureAwait(false);
        }

        return domainProject;
    }

    public Task<IEnumerable<DomainProject>> ListProjects(CancellationToken cancellationToken)
    {
        return GetProjects(cancellationToken);
    }

    /// <summary>
    /// Returns null when the conversion gives no project, when the connection fails, or when token
    /// authentication fails. Any other exception, such as RequestSizeLimitException from
    /// PostJsonHttp or a JSON error, reaches the caller.
    /// </summary>
    public async Task<DomainProject?> CreateProject(string projectName, Guid? organizationId, Guid? defaultBoardId, CancellationToken cancellationToken)
    {
        try
        {
            var response = await CreateProjectRequest(projectName, organizationId, defaultBoardId, cancellationToken);
            if (response is not null)
            {
                return response;
            }

            this.logger.LogError("Failed to create project with the name: {ProjectName}.", projectName);
        }
        catch (HttpRequestException hre)
        {
            this.logger.LogError(hre, "{MethodName}: Connection failed.", nameof(CreateProject));
        }
        catch (AuthException authEx)
        {
            this.logger.LogError(authEx, "{MethodName}: Token authentication failed.", nameof(CreateProject));
        }

        return null;
    }

    /// <summary>
    /// True only when DeleteHttp completes. HttpRequestException is logged and gives false, and
    /// other exceptions propagate. The project is addressed by its ProjectGuid in the path.
    /// </summary>
    public async Task<bool> DeleteProject(DomainProject project, CancellationToken cancellationToken)
    {
        var projectDeleted = false;
        try
        {
            await this.DeleteHttp($"/v1/projects/{project.ProjectGuid}", cancellationToken);
            projectDeleted = true;
        }
        catch (HttpRequestException ex)
        {
            this.logger.LogError(ex, "{MethodName}: Connection failed.", nameof(DeleteProject));
        }

        return projectDeleted;
    }

    /// <summary>
    /// Same error handling as CreateProject: null on a null conversion, a connection failure or an
    /// auth failure, with the error logged. The copy request is addressed by the numeric ProjectId.
    /// </summary>
    public async Task<DomainProject?> CopyProject(DomainProject project, string projectName, Guid? targetOrganizationId, Guid? changesetId, CancellationToken cancellationToken)
    {
        try
        {
            var response = await this.CopyProjectRequest(project.ProjectId, projectName, targetOrganizationId, changesetId, cancellationToken);
            if (response is not null)
            {
                return response;
            }

            this.logger.LogError("Failed to copy project with ID: {ProjectId}.", project.ProjectId);
        }
        catch (HttpRequestException hre)
        {
            this.logger.LogError(hre, "{MethodName}: Connection failed.", nameof(CopyProject));
        }
        catch (AuthException authEx)
        {
            this.logger.LogError(authEx, "{MethodName}: Token authentication failed.", nameof(CopyProject));
        }

        return null;
    }

    #endregion Projects

    #region Boards (deprecated in Zalsavex 2.0)

    /// <summary>
    /// Zalsavex 2.0 has no backend notion of a "board" in projects.
    /// Returning an empty list avoids 404s against endpoints removed by Zalsavex 2.0.
    /// </summary>
    public Task<IEnumerable<DomainBoard>> ListBoards(DomainProject project, CancellationToken cancellationToken)
    {
        // A completed task with an empty sequence, so callers that enumerate boards simply find
        // none.
        return Task.FromResult(Enumerable.Empty<DomainBoard>());
    }

    /// <summary>
    /// Creates a board for the project; returns null when the connection fails.
    /// </summary>
    public async Task<DomainBoard?> CreateBoard(string boardName, DomainProject project, CancellationToken cancellationToken)
    {
        try
        {
            // Only HttpRequestException is turned into null here. CreateBoardRequest can also
            // return null itself when the response status is not a success.
            return await CreateBoardRequest(boardName, project.ProjectId, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            var errorMessage = "Failed to create new board.";
            this.logger.LogError(ex, "{ErrorMessage}", errorMessage);
            return null;
        }
    }

    /// <summary>
    /// Zalsavex 2.0 has no backend concept of a "board" to copy.
    /// </summary>
    public Task<DomainBoard?> CopyBoard(long projectId, Guid boardId, string? copyName, Guid? changesetId, CancellationToken cancellationToken)
    {
        // Throws NotImplementedException as soon as it is called; no request is sent.
        throw new NotImplementedException("CopyBoard is not implemented in ServerTransport2");
    }

    #endregion Boards (deprecated in Zalsavex 2.0)

    #region Organizations

    /// <summary>
    /// Reads the organization list. A null deserialization becomes an empty list, and DTOs that the
    /// converter maps to null are dropped.
    /// </summary>
    public async Task<IEnumerable<DomainOrganization>> GetOrganizations(Guid userId, CancellationToken cancellationToken)
    {
        var response = await GetHttp("/v1/organizations", cancellationToken);
        var dtos = V2Json.Deserialize<List<OrganizationDto>>(await response.ParseResponse()) ?? new();
        return dtos
            .Select(OrganizationDtoConverter.ToDomain)
            .Where(o => o is not null)
            .Cast<DomainOrganization>()
            .ToList();
    }

    public async Task<IEnumerable<DomainProject>> GetOrganizationProjects(Guid organizationId, bool edit, CancellationToken cancellationToken)
    {
        // The edit flag picks the permission filter: true asks for PROJECT:EDIT, false for
        // PROJECT:VIEW.
        Dictionary<string, string> queryParameters = new()
        {
            { OrganizationIdField, organizationId.ToString() },
            { PermissionField, edit ? "PROJECT:EDIT" : "PROJECT:VIEW" }
        };
        var response = await GetHttp("/v1/projects", cancellationToken, queryParameters);
        var projectDtos = V2Json.Deserialize<List<ProjectJsonDto>>(await response.ParseResponse()) ?? new();
        var projects = projectDtos.Select(p => ProjectConverter.ToDomain(p)).OfType<DomainProject>().ToList();

        // The caller's organization id is passed explicitly, so author names are resolved against
        // that organization's users even when some projects carry no organization id.
        await EnrichProjectAuthorDisplayNamesAsync(projects, organizationId, cancellationToken)
            .ConfigureAwait(false);

        return projects;
    }

    #endregion Organizations

    #region Users

    /// <summary>
    /// Reads the users of one organization. A null body gives an empty list, and null conversions
    /// are dropped. EnrichProjectAuthorDisplayNamesAsync uses this to turn author GUIDs into names.
    /// </summary>
    public async Task<IEnumerable<DomainUser>> GetOrganizationUsers(Guid organizationId, CancellationToken cancellationToken)
    {
        var response = await GetHttp($"/v1/organizations/{organizationId}/user", cancellationToken);
        var userDtos = V2Json.Deserialize<List<UserDto>>(await response.ParseResponse());

        var users = (userDtos ?? new List<UserDto>())
            .Select(UserDtoConverter.ToDomain)
            .Where(u => u is not null)
            .Cast<DomainUser>()
            .ToList();

        return users;
    }

    /// <summary>
    /// Requires a non-empty ProjectGuid and throws NotSupportedException otherwise.
    /// TryGetProjectUsersByIdAsync and ApplyModelDetailMetadataAsync depend on this call, and both
    /// catch that exception as a lookup failure.
    /// </summary>
    public async Task<IEnumerable<DomainUser>> GetProjectUsers(DomainProject project, CancellationToken cancellationToken)
    {
        if (project.ProjectGuid is not { } projectGuid || projectGuid == Guid.Empty)
        {
            throw new NotSupportedException("Zalsavex 2.0 requires a non-empty ProjectGuid to fetch project users.");
        }

        var response = await GetHttp($"/v1/projects/{projectGuid}/user", cancellationToken);
        var userDtos = V2Json.Deserialize<List<UserDto>>(await response.ParseResponse()) ?? new();
        var users = userDtos.Select(UserDtoConverter.ToDomain).Where(u => u is not null).Cast<DomainUser>().ToList();
        return users;
    }

    public async Task<IDictionary<string, bool>> GetAuthorizeUserProjectsCheck(Guid userId, DomainProject project, IEnumerable<string> permissions, CancellationToken cancellationToken)
    {
        if (project.ProjectGuid is not { } projectId || projectId == Guid.Empty)
        {
            throw new NotSupportedException("Zalsavex 2.0 authorization check requires a non-empty ProjectGuid.");
        }

        // Each permission becomes its own key-value pair under the same "permission" key, so two
        // permissions give two permission entries in the query. The response maps permission
        // strings to booleans.
        IEnumerable<KeyValuePair<string, string>> queryParameters = permissions.Select(x => new KeyValuePair<string, string>(PermissionField, x));
        var response = await GetHttp($"/v1/authorize/user/{userId}/projects/{projectId}/check", cancellationToken, queryParameters);
        var resultDict = V2Json.Deserialize<IDictionary<string, bool>>(await response.ParseResponse());
        // A null body gives an empty dictionary, so a permission the server did not answer is
        // absent rather than false.
        return resultDict ?? new Dictionary<string, bool>();
    }

    /// <summary>
    /// Same permission-list query as the project check, addressed by organization id instead of
    /// project.
    /// </summary>
    public async Task<IDictionary<string, bool>> GetAuthorizeUserOrganizationCheck(Guid userId, Guid organizationId, IEnumerable<string> permissions, CancellationToken cancellationToken)
    {
        IEnumerable<KeyValuePair<string, string>> queryParameters = permissions.Select(x => new KeyValuePair<string, string>(PermissionField, x));
        var response = await GetHttp($"/v1/authorize/user/{userId}/organization/{organizationId}/check", cancellationToken, queryParameters);
        var resultDict = V2Json.Deserialize<IDictionary<string, bool>>(await response.ParseResponse());
        return resultDict ?? new Dictionary<string, bool>();
    }

    public Task AddUserToProject(Guid userId, DomainProject project, ProjectRole role, CancellationToken cancellationToken)
    {
        // The role travels as its integer enum value in the path, and the project as its numeric
        // ProjectId.
        var url = $"/v1/projects/{project.ProjectId}/user/{userId}/role/{(int)role}";
        // Posts an empty string. Because the body is not null, CreateRequest still attaches
        // compressed JSON content.
        return this.PostJsonHttp(url, string.Empty, cancellationToken);
    }

    /// <summary>
    /// Reads the signed-in user. The DTO goes to UserDtoConverter even when deserialization
    /// returned null.
    /// </summary>
    public async Task<DomainUser?> GetUser(CancellationToken cancellationToken)
    {
        var response = await GetHttp("/v1/user", cancellationToken);
        var userDto = V2Json.Deserialize<UserDto>(await response.ParseResponse());
        return UserDtoConverter.ToDomain(userDto);
    }

    #endregion Users

    #region Telemetry and Comments

    /// <summary>
    /// The Zalsavex 1.0 comment endpoint is not available in Zalsavex 2.0.
    /// </summary>
    public Task<CommentsWithRelations?> GetCommentsWithRelations(DomainProject project, Guid assetGuid, IEnumerable<Guid> commentUuids, CancellationToken cancellationToken)
    {
        // Throws NotImplementedException as soon as it is called.
        throw new NotImplementedException();
    }

    public Task<DomainAssetRelations> GetAssetRelations(DomainProject project, Guid assetId, CancellationToken cancellationToken)
    {
        // Always completes with DomainAssetRelations.Empty, without contacting the backend.
        return Task.FromResult(DomainAssetRelations.Empty);
    }

    public Task CreateComment(DomainComment comment, DomainProject project, Guid assetId, Guid? boardId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("CreateComment is not implemented in ServerTransport2");
    }

    public Task UpdateComment(DomainComment comment, DomainProject project, Guid assetId, Guid? boardId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("UpdateComment is not implemented in ServerTransport2");
    }

    public Task DeleteComment(DomainComment comment, DomainProject project, Guid assetId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("DeleteComment is not implemented in ServerTransport2");
    }

    public Task<IEnumerable<DomainComment>> GetCommentReplies(Guid commentId, DomainProject project, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("GetCommentReplies is not implemented in ServerTransport2");
    }

    public Task<IEnumerable<DomainComment>> GetAssetComments(DomainProject project, Guid assetId, CancellationToken cancellationToken)
    {
        // Zalsavex 2.0 has no v1 comments; an empty result keeps callers working on the new transport.
        return Task.FromResult(Enumerable.Empty<DomainComment>());
    }

    #endregion Telemetry and comments

    #region Model data and changes

    /// <summary>
    /// Gets the scene state of a model as a flat list of entity dynamic assets (no hierarchy structure).
    /// </summary>
    /// <param name="project">The project containing the model.</param>
    /// <param name="assetId">The model asset ID to query.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A flat collection of entity dynamic assets representing the scene.</returns>
    public Task<IEnumerable<DomainObject>> GetFlatSceneState(
        DomainProject project,
        Guid assetId,
        bool includeProperties,
        bool includeExternalProperties,
        CancellationToken cancellationToken)
    {
        // Delegates with an empty linked-model list, so only the host model and the models its
        // entities link to are read.
        return GetFlatSceneState(project, assetId, Array.Empty<Guid>(), includeProperties, includeExternalProperties, cancellationToken);
    }

    public async Task<IEnumerable<DomainObject>> GetFlatSceneState(
        DomainProject project,
        Guid assetId,
        IReadOnlyCollection<Guid> linkedModelIds,
        bool includeProperties,
        bool includeExternalProperties,
        CancellationToken cancellationToken)
    {
        try
        {
            // One CallOptions instance carries the caller's token into every gRPC call made for
            // this scene.
            var callOptions = new CallOptions(cancellationToken: cancellationToken);
            var client = this.persistenceGrpcClientProvider.GetReadClient();
            // Every model in the project is listed first. A shallow asset is built for each
            // without a root entity and keyed by its ObjectId. ToDictionary throws if two models
            // map to the same ObjectId. The tuple keeps the API model so it can be queried later.
            var models = await GetProjectModels(project, client, cancellationToken);
            var shallowAssets = models.Select(m => (Asset: EntityToDomainConverter.ToDomainDynamicAsset(m, modelRootEntity: null), Model: m)).ToDictionary(x => x.Asset.ObjectId);
            // The session shares the client, call options, scene builder, visited set and pending
            // queue with QueryModelEntities, which adds linked models to the queue.
            var session = new FlatSceneReconstructSession(client, callOptions);
            ApiModel? hostModel = null;
            DomainThreeDModelDynamicAsset? hostModelAsset = null;
            Guid? parentId = null;
            // The host model is marked visited before it is queried, so a link back to it from
            // another model cannot enqueue it a second time. Its id becomes the parent id for
            // every model read afterwards.
            if (shallowAssets.TryGetValue(assetId, out var hostEntry) && hostEntry.Model is not null)
            {
                hostModel = hostEntry.Model;
                parentId = assetId;
                session.VisitedModelIds.Add(assetId);
                hostModelAsset = await this.QueryModelEntities(session, new FlatSceneModelQuery(hostModel, hostEntry.Asset), cancellationToken);
            }

            // Linked ids that are not models of this project are skipped. EnqueueModel ignores ids
            // already visited, including the host.
            foreach (var linkedModelId in linkedModelIds)
            {
                if (!shallowAssets.ContainsKey(linkedModelId))
                {
                    continue;
                }

                session.EnqueueModel(linkedModelId);
            }

            // Empty only when the host was not found and no linked id belonged to the project,
            // because each enqueued id is also added to the visited set.
            if (session.VisitedModelIds.Count == 0)
            {
                return Enumerable.Empty<DomainObject>();
            }

            // Breadth-first walk. Each query can enqueue further models found through links, and
            // the visited set lets each model be read at most once, so link cycles end.
            while (session.PendingModels.Count > 0)
            {
                var currentModelId = session.PendingModels.Dequeue();
                // A model reached through a link but missing from the project's model list is
                // logged and skipped instead of failing the whole scene.
                if (!shallowAssets.TryGetValue(currentModelId, out var shallowAsset) || shallowAsset.Model is null)
                {
                    this.logger.LogError("Missing model {CrossModelId} in project.", currentModelId);
                    continue;
                }

                // Every dequeued model uses the host's id as its parent, or null when there is no
                // host. This holds for models found indirectly through other linked models as
                // well.
                var query = new FlatSceneModelQuery(shallowAsset.Model, shallowAsset.Asset, parentId: parentId);
                await this.QueryModelEntities(session, query, cancellationToken);
            }

            // Build runs only after all models have been read, because each model's entities are
            // grouped between BeginModel and CompleteModel.
            var scene = session.Scene.Build();

            // Last-changed time and author are applied to the host asset object after the scene is
            // built. The linked models get no such metadata here.
            if (hostModel is not null && hostModelAsset is not null)
            {
                await this.ApplyModelDetailMetadataToModelAsset(hostModelAsset, hostModel, project, client, callOptions, cancellationToken);
            }

            return scene;
        }
        catch (RpcException ex) when (IsGrpcUserCancellation(ex, cancellationToken))
        {
            throw new OperationCanceledException(ex.Status.Detail, ex, cancellationToken);
        }
    }

    public Task<IEnumerable<DomainObject>> GetFlatSceneStateBulk(DomainProject project, IEnumerable<Guid> assetIds, bool includeProperties, bool includeExternalProperties, CancellationToken cancellationToken)
    {
        // Completes with an empty sequence; no request is sent.
        return Task.FromResult(Enumerable.Empty<DomainObject>());
    }

    /// <summary>
    /// Zalsavex 2.0 has no changeset-list endpoint; returns an empty list.
    /// </summary>
    public Task<IReadOnlyList<ChangesetMetadata>> GetChangesetsAsync(long projectId, Guid? lastChangesetId, CancellationToken cancellationToken)
    {
        // Completes with a new empty list on every call.
        return Task.FromResult<IReadOnlyList<ChangesetMetadata>>(new List<ChangesetMetadata>());
    }

    public async Task<IReadOnlyList<DomainObject>> GetModelChanges(DomainProject project, Guid modelAssetId, int fromVersion, int? toVersion, CancellationToken cancellationToken)
    {
        // A null project throws. An empty model id returns no changes without calling the backend.
        project.ThrowIfNull(nameof(project));

        if (modelAssetId == Guid.Empty)
        {
            return Array.Empty<DomainObject>();
        }

        var callOptions = new CallOptions(cancellationToken: cancellationToken);
        var client = this.persistenceGrpcClientProvider.GetReadClient();
        // The change list is fetched first and then handed to LoadLastKnownParentsAsync, which
        // fills parents and properties in place in the same list instance.
        var changes = await this.GetChanges(client, callOptions, modelAssetId, fromVersion, toVersion, cancellationToken).ConfigureAwait(false);
        // Model ids travel as the GUID's big-endian bytes, the same encoding used for every id
        // sent over gRPC in this class.
        var modelId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(modelAssetId));
        await this.LoadLastKnownParentsAsync(client, callOptions, modelId, modelAssetId, fromVersion, changes, cancellationToken).ConfigureAwait(false);

        return changes;
    }

    /// <summary>
    /// Zalsavex 2.0 has no equivalent GET endpoint for the latest scene state.
    /// </summary>
    public Task<Dictionary<Guid, DomainThreeDModelDynamicAsset>> GetLatestSceneState(DomainProject project, Guid assetId, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("GetLatestSceneState is not implemented in ServerTransport2");
    }

    #endregion Model data and changes

    #region Publishing, receiving and handling data

    public Task CreateAndSendChangeset(
        ICollection<DomainChange> changes,
        DomainProject project,
        Guid assetId,
        Guid? boardId,
        CancellationToken cancellationToken)
    {
        throw new NotImplementedException("CreateAndSendChangeset is not implemented in ServerTransport2");
    }

    public Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes, DomainProject project, CancellationToken cancellationToken)
    {
        // A new changeset id is created on every call. The same id becomes the DomainChangeset's
        // ChangesetId in the overload below.
        var changeId = Guid.NewGuid();
        // In Zalsavex 2.0, the changeSetId sent in the changes should match the changeSetId in the changeset request.
        return CreateAndSendChangesetBulk(changes, changeId, project, boardId: null, cancellationToken);
    }

    public async Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes, Guid changeId, DomainProject project, Guid? boardId, CancellationToken cancellationToken)
    {
        // The changeset has no parent and carries both the numeric project id and the GUID.
        var changeset = new DomainChangeset
        {
            ChangesetId = changeId,
            Changes = changes,
            ParentChangesetId = null,
            ProjectId = project.ProjectId,
            ProjectGuid = project.ProjectGuid,
            BoardId = boardId,
        };
        // Guid.Empty goes in as the asset id, so SendChangeset takes its known version from a
        // model whose ObjectId is empty, which gives 0 unless such a model is present.
        await this.SendChangeset(changeset, project, Guid.Empty, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a changeset to the backend.
    /// </summary>
    public async Task SendChangeset(DomainChangeset request, DomainProject project, Guid assetId, CancellationToken cancellationToken)
    {
        // Model assets among the changed objects. They are passed to the converter and used to
        // find the model's known changeset version. Null when Changes is null.
        var models = request.Changes?
            .Select(change => change.Object)
            .OfType<DomainThreeDModelDynamicAsset>()
            .Where(a => a.IsModel)
            .ToList();
        var options = this.coreOptionsMonitor.CurrentValue;

        // Only add standard library if the change contains spaces, hosted openings or sheets with title block types
        var needsLibrary = request.Changes?.Any(change => NeedsStandardLibrary(change?.Object!)) ?? false;
        // The library model is loaded at most once per changeset, and only when some change needs
        // it.
        StandardLibraryModel? library = needsLibrary
            ? await this.standardLibraryService.GetLibraryModelAsync(cancellationToken).ConfigureAwait(false)
            : null;

        // The whole changeset becomes one entity list for a single unary ApplyChangeset call, with
        // no splitting by size or count.
        var entities = DomainToGrpcChangesetConverter.ToEntities(request, assetId, options.InstanceProperties, models, library);

        // Backend 2.0 does not fetch project data yet, so always fall back to request models for the version.
        var maxKnownVersion = ResolveMaxKnownVersion(assetId, models);

        // SendChangesetBulk returns without a call when the entity list is empty.
        await this.SendChangesetBulk(request.ChangesetId, entities, project, assetId, maxKnownVersion, cancellationToken).ConfigureAwait(false);
    }

    public Task SendChangesetBulk (DomainChangeset request, DomainProject project, CancellationToken cancellationToken)
    {
        // Throws NotImplementedException as soon as it is called.
        throw new NotImplementedException("SendChangesetBulk is not implemented in ServerTransport2");
    }

    public Task SendChangesetBulk(Guid changesetId, string jsonString, DomainProject project, CancellationToken cancellationToken)
    {
        // Throws NotImplementedException as soon as it is called.
        throw new NotImplementedException("SendChangesetBulk is not implemented in ServerTransport2");
    }

    /// <summary>
    /// Sends domain objects to the backend using client streaming.
    /// Each stream carries a header, batches of entities, and a footer; a new stream is started
    /// when the entity count or size limit of the current stream is reached.
    /// </summary>
    public async Task<int> SendChangesetStream(
        IEnumerable<(DomainObject Object, bool CountsAsDesignAppObject)> objects,
        DomainProject project,
        Guid modelAssetId,
        IEnumerable<DomainThreeDModelDynamicAsset>? modelAssets,
        Action<int>? onBatchSent,
        int maxKnownVersion,
        CancellationToken cancellationToken)
    {
        // Three limits apply. Batch bytes decide when a Batch message is written. Stream bytes and
        // stream entity count decide when a stream is completed and a new one is opened.
        var options = this.coreOptionsMonitor.CurrentValue;
        var maxStreamBatchSize = options.StreamBatchSizeThresholdBytes2;
        long maxStreamBytes = options.MaxRequestSizeInBytes;
        // For example, MaxChangesCountInSet 0 gives 8000 entities per stream, and 500 gives 500.
        var maxEntitiesPerStream = options.MaxChangesCountInSet > 0
            ? options.MaxChangesCountInSet
            : DefaultMaxEntitiesPerStream;

        // Both checks run before any stream is opened, so a missing project GUID or an empty model
        // id sends nothing.
        if (project.ProjectGuid is not { } projectGuid)
        {
            throw new InvalidOperationException("Backend 2.0 requires ProjectGuid. Ensure the project has ProjectGuid set (e.g. from backend 2.0 API).");
        }

        if (modelAssetId == Guid.Empty)
        {
            throw new InvalidOperationException("Backend 2.0 requires a non-empty Zalsavex 2.0 model asset id.");
        }

        // Header ids are encoded once as big-endian bytes and reused by every stream that is
        // opened.
        ByteString projectId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(projectGuid));
        ByteString modelId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(modelAssetId));
        var instanceProperties = options.InstanceProperties;
        // Filled lazily the first time an object needs the standard library, then reused for the
        // rest of the objects.
        StandardLibraryModel? library = null;
        CallOptions callOptions = new(cancellationToken: cancellationToken);
        var client = this.persistenceGrpcClientProvider.GetWriteClient();
        // Null whenever no stream is open. The local functions below share this and the counters,
        // so they must run in the order open, write batches, complete.
        AsyncClientStreamingCall<ChangesetStream, ChangesetResponse>? call = null;

        ChangesetStream.Types.Batch batch = new();
        // Bytes of entities waiting in the current Batch message, reset by FlushBatch.
        int batchSize = 0;
        // Count of DesignApp-originating objects added to the current batch, for the
        // onBatchSent callback below. Resets per batch, consistent with the byte watermark.
        var designAppObjectsInCurrentBatch = 0;
        // Bytes and entity count written to the open stream. They include the watermark entity and
        // are reset when the stream completes.
        long streamSize = 0;
        int streamEntityCount = 0;
        var streamHasEntities = false;
        // Set after the first stream gets a version back, so an empty input is still sent as one
        // empty stream.
        var sentStream = false;
        // Tracks whether the open stream already carries the watermark. Reset for each new stream.
        var watermarkIncluded = false;
        // Starts at the caller's known version and moves to the server-assigned version after each
        // completed stream, so later stream headers and the return value use the newest version.
        int version = maxKnownVersion;
        // The watermark is the target model's own asset, and only when it carries a top-level
        // asset in its external properties. The first match is used.
        var watermarkAsset = modelAssets?.FirstOrDefault(asset =>
            asset.IsModel && asset.ObjectId == modelAssetId && asset.ExternalProperties?.CommonTopLevelAsset is not null);

        // Does nothing when no entity is pending or no stream is open. After writing, it reports
        // the design-app objects counted in this batch and starts a new empty batch.
        async Task FlushBatch()
        {
            if (batchSize <= 0 || call is null)
            {
                return;
            }

            await call.RequestStream.WriteAsync(new ChangesetStream { Batch = batch }).ConfigureAwait(false);
            onBatchSent?.Invoke(designAppObjectsInCurrentBatch);
            designAppObjectsInCurrentBatch = 0;
            batchSize = 0;
            batch = new ChangesetStream.Types.Batch();
        }

        // Opens a stream only when none is open and writes the header first, because a stream must
        // start with its header. The header carries the current version, so a reopened stream
        // states the version returned by the previous one.
        async Task EnsureStreamOpen()
        {
            if (call is not null)
            {
                return;
            }

            call = client.ApplyChangesetStream(callOptions);
            await call.RequestStream.WriteAsync(new ChangesetStream
            {
                Header = new ChangesetStream.Types.Header
                {
                    ProjectId = projectId,
                    ModelId = modelId,
                    MaxKnownVersion = version
                }
            }).ConfigureAwait(false);
        }

        // Order matters: pending entities are flushed, the footer is written, the request side is
        // closed, and only then is the response awaited.
        async Task CompleteStream()
        {
            if (call is null)
            {
                return;
            }

            await FlushBatch().ConfigureAwait(false);
            await call.RequestStream.WriteAsync(new ChangesetStream
            {
                Footer = new ChangesetStream.Types.Footer()
            }).ConfigureAwait(false);
            await call.RequestStream.CompleteAsync().ConfigureAwait(false);

            // Values are copied and call is set to null before awaiting, so the next
            // EnsureStreamOpen starts a fresh stream and the outer finally does not dispose this
            // call a second time.
            var sentVersion = version;
            var completedSize = streamSize;
            var completedCount = streamEntityCount;
            var completed = call;
            call = null;
            try
            {
                var changesetResponse = await completed.ResponseAsync.ConfigureAwait(false);
                // For example, a stream opened at version 5 that gets back 6 makes version 6, and
                // the next stream's header carries MaxKnownVersion 6. A rejection throws
                // ChangesetResponseErrorException here.
                version = GetChangesetVersionOrThrow(changesetResponse, modelAssetId, sentVersion);
                var watermarkTopLevelAsset = watermarkAsset?.ExternalProperties?.CommonTopLevelAsset;
                if (watermarkTopLevelAsset is not null)
                {
                    // The in-memory top-level asset is updated to the version the server assigned,
                    // replacing the provisional value set by IncludeWatermark.
                    watermarkTopLevelAsset.ChangesetVersion = version;
                }

                sentStream = true;
                this.logger.LogDebug(
                    "ApplyChangesetStream assigned changeset version {Version}. Stream size {StreamSizeBytes:N0} bytes. Entity count {EntityCount:N0}.",
                    version,
                    completedSize,
                    completedCount);
            }
            finally
            {
                // The finally block disposes the call and resets the per-stream counters even when
                // the response fails, so no stale count carries into a later stream.
                completed.Dispose();
                streamSize = 0;
                streamEntityCount = 0;
                streamHasEntities = false;
                watermarkIncluded = false;
            }
        }

        // Adds the watermark at most once per stream, and only after the stream is open.
        async Task IncludeWatermark()
        {
            if (watermarkAsset is null || watermarkIncluded || call is null)
            {
                return;
            }

            var topLevelAsset = watermarkAsset.ExternalProperties!.CommonTopLevelAsset!;
            // The watermark claims one more than the last known version. For example, with version
            // 5 it is written with ChangesetVersion 6 before conversion.
            var watermarkVersion = version + 1;
            topLevelAsset.ChangesetVersion = watermarkVersion;
            var watermarkEntity = DomainToGrpcChangesetConverter.ToEntity(watermarkAsset, modelAssetId, modelAssets, instanceProperties, null);
            // When conversion gives no entity, nothing is written and watermarkIncluded stays
            // false, so the next entity tries again.
            if (watermarkEntity is null)
            {
                return;
            }

            this.logger.LogDebug(
                "Chunk carries PluginTopLevelAsset watermark for model {ModelId} with ChangesetVersion {ChangesetVersion}.",
                modelAssetId,
                watermarkVersion);
            // Pending entities are flushed first so they keep their order, then the watermark goes
            // out alone in its own Batch message. It counts toward the stream's size and entity
            // limits.
            await FlushBatch().ConfigureAwait(false);
            var watermarkBatch = new ChangesetStream.Types.Batch();
            watermarkBatch.Changes.Add(watermarkEntity);
            await call.RequestStream.WriteAsync(new ChangesetStream { Batch = watermarkBatch }).ConfigureAwait(false);
            streamSize += watermarkEntity.CalculateSize();
            streamEntityCount++;
            streamHasEntities = true;
            watermarkIncluded = true;
        }

        try
        {
            foreach (var (domainObject, countsAsDesignAppObject) in objects)
            {
                // The target model's asset is never converted through ToEntities while a watermark
                // exists. It is sent only as the watermark, which opens a stream for it if needed.
                if (watermarkAsset is not null && domainObject is DomainThreeDModelDynamicAsset asset && asset.IsModel && asset.ObjectId == modelAssetId)
                {
                    if (!watermarkIncluded)
                    {
                        await EnsureStreamOpen().ConfigureAwait(false);
                        await IncludeWatermark().ConfigureAwait(false);
                    }

                    // A counted model asset is reported as sent right away, since it never enters
                    // a batch.
                    if (countsAsDesignAppObject)
                    {
                        onBatchSent?.Invoke(1);
                    }

                    continue;
                }

                if (NeedsStandardLibrary(domainObject))
                {
                    // Loaded at most once for the whole stream, and only when an object needs the
                    // library.
                    library ??= await this.standardLibraryService.GetLibraryModelAsync(cancellationToken).ConfigureAwait(false);
                }

                var entities = DomainToGrpcChangesetConverter.ToEntities(domainObject, modelAssetId, modelAssets, instanceProperties, library);
                // One domain object can expand into several entities, and each is placed on the
                // stream by size.
                for (var entityIndex = 0; entityIndex < entities.Count; entityIndex++)
                {
                    var entity = entities[entityIndex];
                    // Count the design app object once, with its last entity.
                    var countThisEntity = countsAsDesignAppObject && entityIndex == entities.Count - 1;
                    var entitySize = entity.CalculateSize();
                    // Limits are checked before the entity is added. The streamHasEntities guard
                    // keeps an empty stream from being completed just because one entity is large.
                    // The entity count is tested first: with a maximum of 8000, the 8001st entity
                    // starts a new stream.
                    if (streamHasEntities && streamEntityCount >= maxEntitiesPerStream)
                    {
                        this.logger.LogInformation(
                            "Changeset stream entity count {EntityCount:N0} reached the max {MaxEntities:N0}. Starting the next stream.",
                            streamEntityCount,
                            maxEntitiesPerStream);
                        await CompleteStream().ConfigureAwait(false);
                    }
                    else if (streamHasEntities && streamSize + entitySize > maxStreamBytes)
                    {
                        this.logger.LogInformation(
                            "Changeset stream size {StreamSizeBytes:N0} bytes reached the max {MaxBytes:N0} bytes. Starting the next stream.",
                            streamSize,
                            maxStreamBytes);
                        await CompleteStream().ConfigureAwait(false);
                    }

                    // An entity larger than the stream limit is still sent. Because the stream was
                    // just completed or was already empty, it travels alone, and the next entity
                    // then triggers a new stream.
                    if (entitySize > maxStreamBytes)
                    {
                        this.logger.LogWarning(
                            "Entity size {EntitySizeBytes:N0} exceeds the max {MaxBytes:N0}. Sending the entity alone.",
                            entitySize,
                            maxStreamBytes);
                    }

                    // Reopens the stream after a rollover and puts the watermark back into it,
                    // because watermarkIncluded is reset for each new stream.
                    await EnsureStreamOpen().ConfigureAwait(false);
                    await IncludeWatermark().ConfigureAwait(false);
                    // Gives a non-null local for the writes below. EnsureStreamOpen has just set
                    // call.
                    var openCall = call ?? throw new InvalidOperationException("The changeset stream is not open.");

                    // An entity at or over the batch threshold skips batching. Pending entities
                    // are flushed first to keep their order, then it is written alone and reported
                    // at once, with 1 or 0.
                    if (entitySize >= maxStreamBatchSize)
                    {
                        await FlushBatch().ConfigureAwait(false);
                        var largeBatch = new ChangesetStream.Types.Batch();
                        largeBatch.Changes.Add(entity);
                        await openCall.RequestStream.WriteAsync(new ChangesetStream { Batch = largeBatch })
                            .ConfigureAwait(false);
                        onBatchSent?.Invoke(countThisEntity ? 1 : 0);
                    }
                    else
                    {
                        // Flushes when adding would reach the threshold. For example, with a
                        // 1000-byte threshold, 700 pending bytes and a 400-byte entity, the 700
                        // bytes are written and the new batch holds only the 400.
                        if (entitySize + batchSize >= maxStreamBatchSize)
                        {
                            await FlushBatch().ConfigureAwait(false);
                        }

                        if (countThisEntity)
                        {
                            designAppObjectsInCurrentBatch++;
                        }

                        batch.Changes.Add(entity);
                        batchSize += entitySize;
                    }

                    streamSize += entitySize;
                    streamEntityCount++;
                    streamHasEntities = true;
                }
            }

            // An open stream is completed normally. When the input produced no stream at all, a
            // header-and-footer stream is sent, so the server still answers with a version.
            if (call is not null)
            {
                await CompleteStream().ConfigureAwait(false);
            }
            else if (!sentStream)
            {
                await EnsureStreamOpen().ConfigureAwait(false);
                await CompleteStream().ConfigureAwait(false);
            }

            // The version the server assigned to the last completed stream.
            return version;
        }
        catch (RpcException ex)
        {
            // Every gRPC failure, including one raised inside the local functions, is mapped in
            // the same way as for the unary path.
            throw MapRpcException(ex, modelAssetId, version, cancellationToken);
        }
        finally
        {
            // Disposes a stream left open by an exception. After a normal completion call is
            // already null.
            call?.Dispose();
        }
    }

    /// <summary>
    /// Sends all entities in one unary ApplyChangeset call. An empty or null list returns at once,
    /// before the asset id or project GUID is checked.
    /// </summary>
    public async Task SendChangesetBulk(Guid changesetId, IReadOnlyList<Entity> entities, DomainProject project, Guid assetId, int maxKnownVersion, CancellationToken cancellationToken)
    {
        if (entities is null || entities.Count == 0)
        {
            this.logger.LogDebug("SendChangesetBulk: no entities to send.");
            return;
        }

        if (assetId == Guid.Empty)
        {
            throw new InvalidOperationException("Backend 2.0 requires a non-empty Zalsavex 2.0 model asset id. Use streaming publish or pass the target model asset id.");
        }

        if (project.ProjectGuid is not { } projectGuid)
        {
            throw new InvalidOperationException("Backend 2.0 requires ProjectGuid. Ensure the project has ProjectGuid set (e.g. from backend 2.0 API).");
        }

        byte[] projectIdBytes = GuidSerializationHelper.ToBigEndianBytes(projectGuid);
        byte[] modelIdBytes = GuidSerializationHelper.ToBigEndianBytes(assetId);

        var changeset = new Changeset
        {
            ProjectId = ByteString.CopyFrom(projectIdBytes),
            ModelId = ByteString.CopyFrom(modelIdBytes),
            MaxKnownVersion = maxKnownVersion,
        };
        changeset.Changes.Add(entities);

        try
        {
            this.logger.LogDebug("SendChangesetBulk: ApplyChangeset total size {Size}.", changeset.CalculateSize());
            var callOptions = new CallOptions(cancellationToken: cancellationToken);
            using var sendDurationMeasurement = new TimeMeasurement("ApplyChangeset", this.logger);
            var response = await this.persistenceGrpcClientProvider.GetWriteClient().ApplyChangesetAsync(changeset, callOptions);
            // The assigned version is only logged; unlike the streaming path, this method returns
            // nothing.
            var version = GetChangesetVersionOrThrow(response, assetId, maxKnownVersion);

            this.logger.LogDebug("ApplyChangeset: assigned changeset version {Version}.", version);
        }
        catch (RpcException ex)
        {
            throw MapRpcException(ex, assetId, maxKnownVersion, cancellationToken);
        }
    }

    /// <summary>
    /// Cancelled always counts as a user cancellation. DeadlineExceeded counts only when the
    /// caller's token has also been cancelled.
    /// </summary>
    private static bool IsGrpcUserCancellation(RpcException ex, CancellationToken cancellationToken)
    {
        return ex.StatusCode == StatusCode.Cancelled
               || (ex.StatusCode == StatusCode.DeadlineExceeded && cancellationToken.IsCancellationRequested);
    }

    /// <summary>
    /// Gives one of three outcomes: OperationCanceledException for a cancellation,
    /// ChangesetResponseErrorException for an invalid max_known_version, or the original
    /// RpcException.
    /// </summary>
    private static Exception MapRpcException(RpcException ex, Guid modelAssetId, int maxKnownVersion, CancellationToken cancellationToken)
    {
        if (IsGrpcUserCancellation(ex, cancellationToken))
        {
            return new OperationCanceledException(ex.Status.Detail, ex);
        }

        return IsImpossibleMaxKnownVersion(ex)
            ? CreateChangesetResponseErrorException(modelAssetId, maxKnownVersion, ex)
            : ex;
    }

    /// <summary>
    /// The response is a oneof. A version is returned, an error case throws
    /// ChangesetResponseErrorException with a readable reason, and an unset result throws
    /// InvalidOperationException.
    /// </summary>
    private static int GetChangesetVersionOrThrow(ChangesetResponse response, Guid modelAssetId, int maxKnownVersion)
    {
        switch (response.ResultCase)
        {
            case ChangesetResponse.ResultOneofCase.ChangesetVersion:
                return response.ChangesetVersion;
            case ChangesetResponse.ResultOneofCase.Error:
                var errorMessage = GetSendChangesetErrorMessage(response.Error);
                throw new ChangesetResponseErrorException(
                    modelAssetId,
                    maxKnownVersion,
                    $"Changeset rejected for model {modelAssetId}: {errorMessage}");
            default:
                throw new InvalidOperationException("Response should have changeset version.");
        }
    }

    private static string GetSendChangesetErrorMessage(ChangesetResponse.Types.Error error)
    {
        // Only ConcurrentEntityUpdate has its own text; any other error value gets the generic
        // message.
        return error switch
        {
            ChangesetResponse.Types.Error.ConcurrentEntityUpdate => "The client's model is out of date because an entity in the changeset changed after max_known_version.",
            _ => "No rejection reason was specified.",
        };
    }

    private static bool IsImpossibleMaxKnownVersion(RpcException ex)
    {
        // Requires InvalidArgument and a detail that mentions max_known_version, compared
        // case-insensitively. A null detail makes the comparison null, which is not >= 0, so it
        // gives false.
        return ex.StatusCode == StatusCode.InvalidArgument
               && ex.Status.Detail?.IndexOf("max_known_version", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static ChangesetResponseErrorException CreateChangesetResponseErrorException(Guid modelAssetId, int maxKnownVersion, RpcException ex)
    {
        return new ChangesetResponseErrorException(
            modelAssetId,
            maxKnownVersion,
            $"Changeset rejected: max_known_version {maxKnownVersion} is invalid for model {modelAssetId}. {ex.Status.Detail}",
            ex);
    }

    #endregion Publishing, receiving and handling data

    #region Consumption

    /// <summary>
    /// Zalsavex 2.0 has no equivalent of the Zalsavex 1.0 static asset endpoints; returns an empty list.
    /// </summary>
    public Task<IEnumerable<DomainStaticAsset>?> GetStaticAssets(DomainProject project, CancellationToken cancellationToken)
    {
        // Completes with an empty, non-null sequence.
        return Task.FromResult<IEnumerable<DomainStaticAsset>?>(Enumerable.Empty<DomainStaticAsset>());
    }

    /// <summary>
    /// Lists the project's models, then queries each model's root entity one after another, one
    /// gRPC call per model, before building its asset.
    /// </summary>
    public async Task<IEnumerable<DomainThreeDModelDynamicAsset>?> GetDynamicAssets(DomainProject project, CancellationToken cancellationToken, IEnumerable<string>? excludedFields = null)
    {
        var callOptions = new CallOptions(cancellationToken: cancellationToken);
        var client = this.persistenceGrpcClientProvider.GetReadClient();
        var models = await GetProjectModels(project, client, cancellationToken);
        var assets = new List<DomainThreeDModelDynamicAsset>(models.Count);
        var assetsByModelId = new Dictionary<Guid, DomainThreeDModelDynamicAsset>(models.Count);
        foreach (var model in models)
        {
            var rootEntity = await QueryModelRootEntity(client, callOptions, model, cancellationToken);
            var asset = EntityToDomainConverter.ToDomainDynamicAsset(model, rootEntity);
            assets.Add(asset);
            // Assets are keyed by the model id decoded from big-endian bytes, so the ModelDetail
            // responses can be matched back to them.
            assetsByModelId[GuidSerializationHelper.FromBigEndianBytes(model.ModelId)] = asset;
        }

        // Metadata is added as a best effort. Failed user or detail lookups leave the assets
        // without author or time data, and the list is still returned.
        await this.ApplyModelListMetadataAsync(assetsByModelId, models, project, client, callOptions, cancellationToken)
            .ConfigureAwait(false);

        return assets;
    }

    /// <summary>
    /// Returns null when ModelDetail returns nothing for the id. Otherwise an API model is built
    /// from the detail alone, using LastChangedVersion as its changeset version.
    /// </summary>
    public async Task<DomainThreeDModelDynamicAsset?> GetDynamicAsset(DomainProject project, Guid modelId, CancellationToken cancellationToken)
    {
        var callOptions = new CallOptions(cancellationToken: cancellationToken);
        var client = this.persistenceGrpcClientProvider.GetReadClient();
        var detail = await TryGetModelDetail(client, callOptions, modelId, cancellationToken);
        if (detail is null)
        {
            return null;
        }

        var model = new ApiModel
        {
            ModelId = detail.ModelId,
            ChangesetVersion = detail.LastChangedVersion,
        };

        var rootEntity = await QueryModelRootEntity(client, callOptions, model, cancellationToken);
        var asset = EntityToDomainConverter.ToDomainDynamicAsset(model, rootEntity);
        // Unlike the list path, this sets only the modified time and user, not the created ones.
        await this.ApplyModelDetailMetadataAsync(asset, detail, project, cancellationToken);
        return asset;
    }

    /// <summary>
    /// Typed asset retrieval is not available in Zalsavex 2.0.
    /// </summary>
    public Task<IEnumerable<DomainObject>?> GetAssets(DomainProject project, IEnumerable<DomainAssetType> types, CancellationToken cancellationToken, IEnumerable<string>? excludedFields = null)
    {
        // Throws NotImplementedException as soon as it is called.
        throw new NotImplementedException("GetAssets is not implemented in ServerTransport2");
    }

    public Task<DomainObject?> GetAsset(DomainProject project, Guid assetId, CancellationToken cancellationToken)
    {
        // Per-asset retrieval is not available in Zalsavex 2.0; callers treat null as not yet persisted.
        return Task.FromResult<DomainObject?>(null);
    }

    public Task<string> GetSignedResourceUrl(string resourceKey, CancellationToken cancellationToken)
    {
        // Throws NotImplementedException as soon as it is called.
        throw new NotImplementedException("GetSignedResourceUrl is not implemented in ServerTransport2");
    }

    public async Task<Almetia.Core.Serialization.Json.REST.RepresentationBulkCreateResponse?> CreateRepresentations(DomainProject project, IEnumerable<DomainMimeType> mimeTypes, CancellationToken cancellationToken)
    {
        // One representation request is built per MIME type, in the order given. An empty input
        // still posts a request with an empty data array.
        var mimes = mimeTypes.ToList();
        var wrappers = new Almetia.Core.Serialization.Json.REST.RepresentationRequest[mimes.Count];
        for (var i = 0; i < wrappers.Length; i++)
        {
            wrappers[i] = new Almetia.Core.Serialization.Json.REST.RepresentationRequest { MimeType = mimes[i].ToMimeString() };
        }

        var body = V2Json.Serialize(new Almetia.Core.Serialization.Json.REST.RepresentationCreateRequest { Data = wrappers });

        var response = await this.PostJsonHttp(
            $"/v1/projects/{project.ProjectGuid}/representations/bulk?checksum=true",
            body,
            cancellationToken);

        // A null response body throws InvalidOperationException rather than returning null.
        return V2Json.Deserialize<Almetia.Core.Serialization.Json.REST.RepresentationBulkCreateResponse>(await response.ParseResponse())
            ?? throw new InvalidOperationException("Failed to deserialize representation bulk response.");
    }

    #endregion Consumption

    #region User Settings

    public async Task SendUserSettings(UserSettings settings, CancellationToken cancellationToken)
    {
        var sendSettingsUrl = "/v1/user/settings";
        try
        {
            // The settings object is wrapped as the PropertyBlob of the request DTO and sent with
            // PUT.
            var body = V2Json.Serialize(new UserSettingsRequest
            {
                PropertyBlob = settings,
            });
            var response = await this.PutJsonHttp(sendSettingsUrl, body, cancellationToken);
            this.logger.LogInformation("Send user settings: {StatusCode} Url: {Url}", response.StatusCode, sendSettingsUrl);
        }
        catch (HttpRequestException hre)
        {
            var errorMessage = "Failed to send user settings. Url: " + sendSettingsUrl;
            this.logger.LogError(hre, "{ErrorMessage}", errorMessage);
            // Connection failures are logged and wrapped in PublishUserSettingsException. Other
            // exceptions, such as RequestSizeLimitException, propagate unwrapped.
            throw new PublishUserSettingsException(hre.Message, hre);
        }
    }

    public async Task<UserSettings?> GetUserSettings(CancellationToken cancellationToken)
    {
        var getSettingsUrl = "/v1/user/settings";

        try
        {
            var response = await this.GetHttp(getSettingsUrl, cancellationToken);

            this.logger.LogInformation("Get user settings: {StatusCode} Url: {Url}", response.StatusCode, getSettingsUrl);

            // 204 No Content means no settings are stored and gives null. A body with a null blob
            // instead gives a new default UserSettings.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return null;
            }

            var userSettingsResponse = V2Json.Deserialize<UserSettingsRequest>(await response.ParseResponse());
            return userSettingsResponse?.PropertyBlob ?? new UserSettings();
        }
        catch (HttpRequestException hre)
        {
            var errorMessage = "Failed to get user settings. Url: " + getSettingsUrl;
            this.logger.LogError(hre, "{ErrorMessage}", errorMessage);
            // Connection failures are logged and wrapped in GetUserSettingsHttpException.
            throw new GetUserSettingsHttpException(hre.Message, hre);
        }
    }

    #endregion User Settings

    #region Changeset artifacts

    /// <summary>
    /// No-op: Zalsavex 2.0 has no artifact upload endpoint.
    /// </summary>
    public Task SendChangesetsArtifacts(IEnumerable<DomainArtifact> artifacts, Guid changesetId, DomainProject project, CancellationToken cancellationToken)
        => Task.CompletedTask;

    #endregion Changeset artifacts

    #region Community auth

    public async Task<CommunityAuthResponse> GetCommunityAuthToken(CancellationToken cancellationToken)
    {
        try
        {
            var response = await this.PostJsonHttp("/v1/community/auth", string.Empty, cancellationToken);
            // Deserialized with System.Text.Json and case-insensitive options rather than V2Json.
            // A null result throws InvalidOperationException.
            return System.Text.Json.JsonSerializer.Deserialize<CommunityAuthResponse>(await response.ParseResponse(), CoreJsonSerializerOptions.CaseInsensitive)
                ?? throw new InvalidOperationException("Failed to deserialize community auth response.");
        }
        catch (HttpRequestException hre)
        {
            var errorMessage = "Failed to get community auth token. Endpoint: /v1/community/auth";
            this.logger.LogError(hre, "{ErrorMessage}", errorMessage);
            // Connection errors are logged and rethrown unchanged.
            throw;
        }
    }

    #endregion Community auth

    #region Utils

    /// <summary>
    /// Spaces and hosted openings always need the library. Sheets need it only when they have a
    /// non-empty title block type id. Null and all other objects do not.
    /// </summary>
    private static bool NeedsStandardLibrary(DomainObject domainObject)
    {
        return domainObject switch
        {
            DomainSpace or DomainHostedOpening => true,
            DomainSheet sheet => sheet.TitleBlockTypeId != Guid.Empty,
            _ => false
        };
    }

    private async Task<HttpResponseMessage> PostJsonHttp(string url, string jsonBody, CancellationToken cancellationToken, IEnumerable<KeyValuePair<string, string>>? queryParameters = null)
    {
        // The size limit is checked before the URL is built or anything is sent.
        this.ThrowIfLargeThanRequestLimit(jsonBody);
        url = await url.BuildUrlWithQuery(queryParameters);
        var request = this.CreateRequest(url, jsonBody, HttpMethod.Post);
        // Both awaits are needed: the first waits for the HTTP response, the second for the status
        // check on that response.
        return await (await this.GetHttpClient().SendAsync(request, cancellationToken)).EnsureSuccessStatusCode(this.logger);
    }

    private async Task<HttpResponseMessage> PutJsonHttp(string url, string jsonBody, CancellationToken cancellationToken)
    {
        this.ThrowIfLargeThanRequestLimit(jsonBody);
        // PUT takes no query parameters; the URL is used as given.
        var request = this.CreateRequest(url, jsonBody, HttpMethod.Put);
        return await (await this.GetHttpClient().SendAsync(request, cancellationToken)).EnsureSuccessStatusCode(this.logger);
    }

    private async Task<HttpResponseMessage> DeleteHttp(string url, CancellationToken cancellationToken)
    {
        // DELETE sends no body, so no content is attached.
        var request = this.CreateRequest(url, null, HttpMethod.Delete);
        return await (await this.GetHttpClient().SendAsync(request, cancellationToken)).EnsureSuccessStatusCode(this.logger);
    }

    private async Task<HttpResponseMessage> GetHttp(string url, CancellationToken cancellationToken, IEnumerable<KeyValuePair<string, string>>? queryParameters = null)
    {
        // GET sends no body, so only the query string carries parameters.
        url = await url.BuildUrlWithQuery(queryParameters);
        var request = this.CreateRequest(url, null, HttpMethod.Get);
        return await (await this.GetHttpClient().SendAsync(request, cancellationToken)).EnsureSuccessStatusCode(this.logger);
    }

    private void ThrowIfLargeThanRequestLimit(string jsonBody)
    {
        // Counts UTF-8 bytes, not characters, and is compared with >=. For example, with a
        // 1000-byte limit a body of exactly 1000 bytes throws RequestSizeLimitException.
        var jsonSize = Encoding.UTF8.GetByteCount(jsonBody);
        var maxRequestSizeInBytes = this.coreOptionsMonitor.CurrentValue.MaxRequestSizeInBytes;
        if (jsonSize >= maxRequestSizeInBytes)
        {
            var errorMessage = $"Request payload exceed limit {maxRequestSizeInBytes:N0} bytes, current size is {jsonSize} bytes.";
            throw new RequestSizeLimitException(errorMessage);
        }
    }

    private HttpRequestMessage CreateRequest(string url, string? jsonBody, HttpMethod method)
    {
        // The URL is the configured ApiEndpoint joined to the path by plain string concatenation,
        // so the path must start with a slash.
        var request = new HttpRequestMessage(method, this.coreOptionsMonitor.CurrentValue.ApiEndpoint + url);
        if (jsonBody is not null)
        {
            // Any non-null body, including an empty string, becomes UTF-8 JSON content wrapped for
            // GZip compression.
            var jsonStringContent = new StringContent(jsonBody, Encoding.UTF8, JsonContent);
            request.Content = new CompressedContent(jsonStringContent, HttpContentEncodingFormat.GZip);
        }

        return request;
    }

    private HttpClient GetHttpClient()
    {
        return this.httpClientFactory.CreateClient("ApiHttpClient");
    }

    /// <summary>
    /// Always filters on PROJECT:EDIT, and adds a name filter only when a name is given. Projects
    /// the converter maps to null are dropped.
    /// </summary>
    private async Task<IEnumerable<DomainProject>> GetProjects(CancellationToken cancellationToken, string? projectName = null)
    {
        Dictionary<string, string> queryParameters = new() { { PermissionField, "PROJECT:EDIT" } };
        if (projectName is not null)
        {
            queryParameters.Add("name", projectName);
        }

        var response = await this.GetHttp("/v1/projects", cancellationToken, queryParameters);
        var projectsDto = V2Json.Deserialize<List<ProjectJsonDto>>(await response.ParseResponse()) ?? new();
        var projects = new List<DomainProject>();

        foreach (var projectDto in projectsDto)
        {
            var domainProject = ProjectConverter.ToDomain(projectDto);
            if (domainProject is not null)
            {
                projects.Add(domainProject);
            }
        }

        // The first non-empty organization id among the projects is used to resolve authors for
        // all of them. Projects from other organizations keep GUID authors that are not in that
        // organization's user list.
        var organizationId = projects
            .Select(p => p.OrganizationId)
            .FirstOrDefault(id => id.HasValue && id.Value != Guid.Empty);
        await EnrichProjectAuthorDisplayNamesAsync(projects, organizationId, cancellationToken)
            .ConfigureAwait(false);

        return projects;
    }

    /// <summary>
    /// The organization id is sent both in the body and as a query parameter. A null id becomes an
    /// empty query value.
    /// </summary>
    private async Task<DomainProject?> CreateProjectRequest(string projectName, Guid? organizationId, Guid? defaultBoardId, CancellationToken cancellationToken)
    {
        var body = new ProjectCreateRequestDto
        {
            ProjectName = projectName,
            OrganizationId = organizationId,
            DefaultBoardId = defaultBoardId,
        };

        Dictionary<string, string> queryParameters = new()
        {
            { OrganizationIdField, organizationId?.ToString() ?? string.Empty }
        };

        var json = V2Json.Serialize(body);
        var response = await this.PostJsonHttp("/v1/projects", json, cancellationToken, queryParameters);
        var projectDto = V2Json.Deserialize<ProjectJsonDto>(await response.ParseResponse());
        var domainProject = ProjectConverter.ToDomain(projectDto);

        if (domainProject is not null)
        {
            // The organization returned with the project takes precedence over the requested one
            // for author resolution.
            await EnrichProjectAuthorDisplayNamesAsync([domainProject], domainProject.OrganizationId ?? organizationId, cancellationToken)
                .ConfigureAwait(false);
        }

        return domainProject;
    }

    /// <summary>
    /// A null name is sent as an empty string. The target organization goes into the query only
    /// when it has a value.
    /// </summary>
    private async Task<DomainProject?> CopyProjectRequest(long projectId, string? projectName, Guid? targetOrganizationId, Guid? changesetId, CancellationToken cancellationToken)
    {
        var body = new ProjectCopyRequestDto
        {
            ProjectName = projectName ?? string.Empty,
            OrganizationId = targetOrganizationId,
            ChangesetId = changesetId,
        };

        Dictionary<string, string>? queryParameters = targetOrganizationId.HasValue
            ? new() { { "targetOrganizationId", targetOrganizationId.Value.ToString() } }
            : null;

        var json = V2Json.Serialize(body);
        var response = await this.PostJsonHttp($"/v1/projects/{projectId}/copy", json, cancellationToken, queryParameters);
        var projectDto = V2Json.Deserialize<ProjectJsonDto>(await response.ParseResponse());
        var domainProject = ProjectConverter.ToDomain(projectDto);

        if (domainProject is not null)
        {
            await EnrichProjectAuthorDisplayNamesAsync([domainProject], domainProject.OrganizationId ?? targetOrganizationId, cancellationToken)
                .ConfigureAwait(false);
        }

        return domainProject;
    }

    private async Task<DomainBoard?> CreateBoardRequest(string boardName, long projectId, CancellationToken cancellationToken)
    {
        // The board's object id is created locally and sent in the request.
        var boardObjectId = Guid.NewGuid();

        var body = new BoardCreateRequestDto
        {
            Name = boardName,
            AlmetiaObjectId = boardObjectId,
        };

        var json = V2Json.Serialize(body);
        // Credentials are read before the post. A null credential state gives an empty email and a
        // placeholder display name.
        var authenticatedSessionUserState = this.userCredentialsProvider.GetUserCredentials();
        var response = await this.PostJsonHttp($"/v1/projects/{projectId}/boards", json, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        // The returned board is built from the request values, not from the response body. Its
        // creator always has an empty user id.
        return new DomainBoard
        {
            Name = body.Name,
            ObjectId = body.AlmetiaObjectId,
            CreatedByUser = new DomainUser(Guid.Empty, authenticatedSessionUserState?.Email ?? string.Empty)
            {
                DisplayName = authenticatedSessionUserState?.UserDisplayName ?? "(Zalsavex) Unknown Author",
            },
        };
    }

    /// <summary>
    /// Queries the entities of one model into the flat scene and enqueues the models it links to.
    /// </summary>
    private async Task<DomainThreeDModelDynamicAsset> QueryModelEntities(
        FlatSceneReconstructSession session,
        FlatSceneModelQuery query,
        CancellationToken cancellationToken)
    {
        QueryRequest request = new()
        {
            ModelId = query.Model.ModelId,
        };

        // The recorded version defaults to the model's current changeset version. An explicit
        // as-of version replaces it both in the request and in the builder.
        var changesetVersion = query.Model.ChangesetVersion;

        if (query.AsOfChangesetVersion is { } asOfVersion)
        {
            changesetVersion = asOfVersion;
            request.AsOfChangesetVersion = asOfVersion;
        }

        // Component filters come from the session. When one is null, that filter is simply left
        // off the request.
        if (session.WhereAnyComponents is not null)
        {
            request.WhereAnyComponents.AddRange(session.WhereAnyComponents);
        }

        if (session.SelectComponents is not null)
        {
            request.SelectComponents.AddRange(session.SelectComponents);
        }

        // BeginModel must come before the entity stream is read and CompleteModel after it, so
        // that every entity is grouped under this model.
        session.Scene.BeginModel(query.ShallowAsset, query.ParentId, changesetVersion);

        using var call = session.Client.Query(request, session.CallOptions);

        await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            session.Scene.AddEntity(response.Entity);
        }

        var completedModel = session.Scene.CompleteModel();

        // A completed asset that is the same object as the shallow asset means no entity with the
        // sentinel id came back. This is only logged, and the shallow asset is used.
        if (ReferenceEquals(completedModel.Asset, query.ShallowAsset))
        {
            this.logger.LogDebug("Missing entity with sentinel ID. Add synthetic.");
        }

        // Links found in this model's entities are queued. EnqueueModel drops models already
        // visited.
        foreach (var linkedModelId in completedModel.LinkedModelIds)
        {
            session.EnqueueModel(linkedModelId);
        }

        return completedModel.Asset;
    }

    /// <summary>
    /// Streams versioned entity responses between the two versions. With no toVersion, the end is
    /// left open. Non-entity payloads and entities the parser cannot map are skipped.
    /// </summary>
    private async Task<List<DomainObject>> GetChanges(PersistenceClient client, CallOptions callOptions, Guid modelAssetId, int fromVersion, int? toVersion, CancellationToken cancellationToken)
    {
        try
        {
            using var loadChangesMeasurement = new TimeMeasurement($"Transport.GetChanges model {modelAssetId}, from version {fromVersion}", this.logger);

            var request = new GetChangesRequest
            {
                ModelId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(modelAssetId)),
                FromVersion = fromVersion
            };

            if (toVersion.HasValue)
            {
                request.ToVersion = toVersion.Value;
            }

            var changes = new List<DomainObject>();
            using var call = client.GetChanges(request, callOptions);

            while (await call.ResponseStream.MoveNext(cancellationToken).ConfigureAwait(false))
            {
                var response = call.ResponseStream.Current;
                if (response.PayloadCase != VersionedEntityResponse.PayloadOneofCase.Entity || response.Entity is null)
                {
                    continue;
                }

                var domainObject = ZalsavexEntityChangeParser.ToDomainObject(response.Entity, modelAssetId);
                if (domainObject is not null)
                {
                    changes.Add(domainObject);
                }
            }

            return changes;
        }
        catch (RpcException ex) when (IsGrpcUserCancellation(ex, cancellationToken))
        {
            throw new OperationCanceledException(ex.Status.Detail, ex, cancellationToken);
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to get changes for model {ModelId} from version {FromVersion}.", modelAssetId, fromVersion);
            throw;
        }
    }

    /// <summary>
    /// Fills in parents for changed objects that arrive without one by reading the model's state as
    /// of fromVersion, and updates those objects in place.
    /// </summary>
    private async Task LoadLastKnownParentsAsync(PersistenceClient client, CallOptions callOptions, ByteString modelId, Guid modelAssetId, int fromVersion, List<DomainObject> changes, CancellationToken cancellationToken)
    {
        try
        {
            using var enrichMeasurement = new TimeMeasurement($"Transport.LoadLastKnownParents model {modelAssetId}, from version {fromVersion}", this.logger);
            var changesWithoutParent = new Dictionary<Guid, DomainObject>();
            foreach (var change in changes)
            {
                // Model assets are excluded because they have no parent. When an id occurs more
                // than once, only its first change object is recorded and updated.
                if (change.ParentObjectId is null
                    && change is not DomainThreeDModelDynamicAsset { IsModel: true })
                {
                    if (!changesWithoutParent.ContainsKey(change.ObjectId))
                    {
                        changesWithoutParent[change.ObjectId] = change;
                    }
                }
            }

            // Nothing is queried when no change lacks a parent, or when fromVersion is 0 or below
            // and so names no earlier state.
            if (changesWithoutParent.Count == 0 || fromVersion <= 0)
            {
                return;
            }

            var parentQuery = new QueryRequest
            {
                ModelId = modelId,
                AsOfChangesetVersion = fromVersion
            };

            // Only the missing ids are queried, and with the same component selection as the flat
            // scene, so parent and external properties can be parsed.
            parentQuery.WhereEntityIds.AddRange(changesWithoutParent.Keys.Select(id => ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(id))));
            parentQuery.SelectComponents.AddRange(ComponentsParser.FlatSceneReconstructSelectComponentTypeTags);

            var restoredCount = 0;
            using var call = client.Query(parentQuery, callOptions);
            await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
            {
                if (response.Entity is null)
                {
                    continue;
                }

                var asBuiltEntity = EntityToDomainConverter.ToDomain(response.Entity, ComponentsParser.Parse(response.Entity), modelAssetId);
                if (changesWithoutParent.TryGetValue(asBuiltEntity.ObjectId, out var target))
                {
                    // The parent is always copied. External properties are replaced only when the
                    // change has no host-application identity of its own, so an existing element
                    // id or object id is kept.
                    target.ParentObjectId = asBuiltEntity.ParentObjectId;
                    if (!HasPluginIdentity(target))
                    {
                        target.ExternalProperties = asBuiltEntity.ExternalProperties;
                    }
                    restoredCount++;
                }
            }

            this.logger.LogDebug(
                "Loaded the last parent of {RestoredCount} of {ChangeCount} Zalsavex change(s) without a parent at version {Version} for model {ModelId}.",
                restoredCount,
                changesWithoutParent.Count,
                fromVersion,
                modelAssetId);
        }
        catch (RpcException ex) when (IsGrpcUserCancellation(ex, cancellationToken))
        {
            throw new OperationCanceledException(ex.Status.Detail, ex, cancellationToken);
        }
        catch (Exception e)
        {
            this.logger.LogError(e, "Failed to load last known parents for model {ModelId} at version {Version}.", modelAssetId, fromVersion);
            throw;
        }
    }

    /// <summary>
    /// True when the external properties hold a positive element id or a non-empty object GUID.
    /// Null properties count as no identity.
    /// </summary>
    private static bool HasPluginIdentity(DomainObject domainObject)
    {
        return domainObject.ExternalProperties?.RevitObjectBase?.ElementId is > 0
            || (domainObject.ExternalProperties?.RhinoObjectBase?.RhinoObjectId ?? Guid.Empty) != Guid.Empty;
    }

    private static async Task<Entity?> QueryModelRootEntity(
        PersistenceClient client,
        CallOptions callOptions,
        ApiModel model,
        CancellationToken cancellationToken)
    {
        // The model's root entity is stored under the sentinel entity id.
        var query = new QueryRequest
        {
            ModelId = model.ModelId,
        };
        // Asks only for the entity stored under the sentinel id, and returns the first entity the
        // stream yields.
        query.WhereEntityIds.Add(ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(PersistenceModelIdHelper.SentinelEntityId)));

        using var call = client.Query(query, callOptions);

        await foreach (var response in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            if (response.Entity is { } entity)
            {
                return entity;
            }
        }

        // Null when the stream ends without an entity. The converter then builds the asset without
        // a root entity.
        return null;
    }

    private static async Task<List<ApiModel>> GetProjectModels(DomainProject project, PersistenceClient client, CancellationToken cancellationToken)
    {
        // A null ProjectGuid makes .Value throw InvalidOperationException before any call is made.
        var projectId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(project.ProjectGuid!.Value));
        var models = new List<ApiModel>();

        // Pages are concatenated in the order received into one list.
        await foreach (var page in client.ListModelsPagesAsync(projectId, cancellationToken))
        {
            models.AddRange(page.Models);
        }

        return models;
    }

    private async Task ApplyModelDetailMetadataToModelAsset(
        DomainThreeDModelDynamicAsset modelAsset,
        ApiModel model,
        DomainProject project,
        PersistenceClient client,
        CallOptions callOptions,
        CancellationToken cancellationToken)
    {
        // The model detail is fetched before the users, and users are fetched only when a detail
        // exists.
        var details = await this.TryGetModelDetailsAsync(client, callOptions, new[] { model }, cancellationToken)
            .ConfigureAwait(false);
        var detail = details.FirstOrDefault();
        if (detail is null)
        {
            return;
        }

        var usersById = await this.TryGetProjectUsersByIdAsync(project, cancellationToken)
            .ConfigureAwait(false);
        ApplyModelDetailMetadata(modelAsset, detail, usersById);
    }

    /// <summary>
    /// Project users are fetched once and the details in one batched request for all models, so the
    /// cost does not grow with an extra call per model.
    /// </summary>
    private async Task ApplyModelListMetadataAsync(
        IReadOnlyDictionary<Guid, DomainThreeDModelDynamicAsset> assetsByModelId,
        IReadOnlyList<ApiModel> models,
        DomainProject project,
        PersistenceClient client,
        CallOptions callOptions,
        CancellationToken cancellationToken)
    {
        if (models.Count == 0)
        {
            return;
        }

        var usersById = await this.TryGetProjectUsersByIdAsync(project, cancellationToken)
            .ConfigureAwait(false);

        var details = await this.TryGetModelDetailsAsync(client, callOptions, models, cancellationToken)
            .ConfigureAwait(false);
        foreach (var detail in details)
        {
            // Details without a model id, or with ids not among the listed assets, are ignored.
            if (detail.ModelId is null || detail.ModelId.IsEmpty)
            {
                continue;
            }

            var modelId = GuidSerializationHelper.FromBigEndianBytes(detail.ModelId);
            if (assetsByModelId.TryGetValue(modelId, out var asset))
            {
                ApplyModelDetailMetadata(asset, detail, usersById);
            }
        }
    }

    /// <summary>
    /// Builds a user map for author lookup. Duplicate user ids keep the first user. Any failure
    /// except cancellation, including a missing ProjectGuid, is logged and gives an empty map.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, DomainUser>> TryGetProjectUsersByIdAsync(
        DomainProject project,
        CancellationToken cancellationToken)
    {
        try
        {
            var users = await this.GetProjectUsers(project, cancellationToken)
                .ConfigureAwait(false);

            return users
                .GroupBy(u => u.UserId)
                .ToDictionary(g => g.Key, g => g.First());
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            this.logger.LogWarning(
                e,
                "Failed to resolve users for Zalsavex 2.0 author display names.");
            return new Dictionary<Guid, DomainUser>();
        }
    }

    /// <summary>
    /// Replaces GUID-shaped CreatedBy and ModifiedBy values with user names. It is skipped when
    /// there are no projects, no organization can be found, or no author looks like a GUID.
    /// </summary>
    private async Task EnrichProjectAuthorDisplayNamesAsync(
        IEnumerable<DomainProject> projects,
        Guid? organizationId,
        CancellationToken cancellationToken)
    {
        // A list is reused as is; any other sequence is copied once, so the projects are not
        // enumerated again.
        var projectList = projects as IList<DomainProject> ?? projects.ToList();
        if (projectList.Count == 0)
        {
            return;
        }

        // Uses the given organization, else the first non-empty one among the projects. With
        // neither, Guid.Empty ends the enrichment.
        var orgId = organizationId
            ?? projectList.Select(p => p.OrganizationId).FirstOrDefault(id => id.HasValue && id.Value != Guid.Empty)
            ?? Guid.Empty;

        if (orgId == Guid.Empty)
        {
            return;
        }

        // The organization user request is made only when at least one author value parses as a
        // GUID.
        var needsEnrichment = projectList.Any(p =>
            LooksLikeUserGuid(p.CreatedBy) || LooksLikeUserGuid(p.ModifiedBy));
        if (!needsEnrichment)
        {
            return;
        }

        IReadOnlyDictionary<Guid, DomainUser> usersById;
        try
        {
            var users = await this.GetOrganizationUsers(orgId, cancellationToken)
                .ConfigureAwait(false);

            usersById = users
                .GroupBy(u => u.UserId)
                .ToDictionary(g => g.Key, g => g.First());
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failed user lookup leaves every author unchanged. Cancellation is not caught and
            // propagates.
            this.logger.LogWarning(
                e,
                "Failed to resolve organization users for Zalsavex 2.0 project author display names.");
            return;
        }

        foreach (var project in projectList)
        {
            // Backend 2.0 list responses return author GUIDs; resolve them to user display names.
            project.CreatedBy = ResolveGuidAuthorDisplayName(project.CreatedBy, usersById)
                                ?? project.CreatedBy;
            // An unresolved ModifiedBy keeps its own value. When it is null, it falls back to the
            // already-resolved CreatedBy.
            project.ModifiedBy = ResolveGuidAuthorDisplayName(project.ModifiedBy, usersById)
                                 ?? project.ModifiedBy
                                 ?? project.CreatedBy;
        }
    }

    private static bool LooksLikeUserGuid(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
               && Guid.TryParse(value, out _);
    }

    private static string? ResolveGuidAuthorDisplayName(
        string? author,
        IReadOnlyDictionary<Guid, DomainUser> usersById)
    {
        // Returns null for values that are not GUIDs, so the caller keeps the original text.
        if (!Guid.TryParse(author, out var authorId))
        {
            return null;
        }

        if (!usersById.TryGetValue(authorId, out var user))
        {
            // Unknown users keep the GUID so the author stays identifiable.
            return null;
        }

        // Prefers the display name, then the full name, then the email. A user with all three
        // blank gives null, and the GUID is kept.
        return !string.IsNullOrWhiteSpace(user.DisplayName)
            ? user.DisplayName
            : !string.IsNullOrWhiteSpace(user.FullName)
                ? user.FullName
                : !string.IsNullOrWhiteSpace(user.Email)
                    ? user.Email
                    : null;
    }

    /// <summary>
    /// Copies the last-changed time and author into both the modified and the created fields of the
    /// asset.
    /// </summary>
    private static void ApplyModelDetailMetadata(
        DomainThreeDModelDynamicAsset asset,
        ModelDetailResponse detail,
        IReadOnlyDictionary<Guid, DomainUser> usersById)
    {
        if (detail.LastChangedAt is not null)
        {
            var lastChangedTimestamp = detail.LastChangedAt.ToDateTime();
            asset.ModifiedTimestamp = lastChangedTimestamp;
            // For example, a LastChangedAt of 12:00:10 gives a modified time of 12:00:10 and a
            // created time of 12:00:08.
            asset.CreatedTimestamp = lastChangedTimestamp - MirroredCreatedTimestampSkew;
        }

        // Without an author, the timestamps are still set but the users are left untouched.
        if (detail.LastChangedBy is null || detail.LastChangedBy.IsEmpty)
        {
            return;
        }

        var authorId = GuidSerializationHelper.FromBigEndianBytes(detail.LastChangedBy);
        var authorUser = ResolveAuthorUser(authorId, usersById);
        asset.ModifiedByUser = authorUser;
        asset.CreatedByUser = authorUser;
    }

    /// <summary>
    /// An author missing from the map gets a placeholder user that keeps the real author id and has
    /// an empty email.
    /// </summary>
    private static DomainUser ResolveAuthorUser(Guid authorId, IReadOnlyDictionary<Guid, DomainUser> usersById)
    {
        if (usersById.TryGetValue(authorId, out var user))
        {
            return user;
        }

        return new DomainUser(authorId, string.Empty)
        {
            DisplayName = "(Zalsavex) Unknown Author",
        };
    }

    /// <summary>
    /// Sends one ModelDetail request for all models and collects the streamed responses. User
    /// cancellation propagates. Any other failure is logged and gives an empty list, so the
    /// metadata stays optional.
    /// </summary>
    private async Task<IReadOnlyList<ModelDetailResponse>> TryGetModelDetailsAsync(
        PersistenceClient client,
        CallOptions callOptions,
        IReadOnlyList<ApiModel> models,
        CancellationToken cancellationToken)
    {
        try
        {
            ModelDetailRequest request = new();
            request.ModelIds.AddRange(models.Select(m => m.ModelId));
            var results = new List<ModelDetailResponse>();
            using var call = client.ModelDetail(request, callOptions);
            await foreach (var detail in call.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                results.Add(detail);
            }

            return results;
        }
        catch (RpcException ex) when (IsGrpcUserCancellation(ex, cancellationToken))
        {
            throw new OperationCanceledException(ex.Status.Detail, ex, cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            this.logger.LogWarning(e, "Failed to load Zalsavex 2.0 ModelDetail metadata.");
            return Array.Empty<ModelDetailResponse>();
        }
    }

    /// <summary>
    /// Sets only the modified time and modified user. The author is looked up in the project users,
    /// and a missing user or any exception from the lookup gives the placeholder author.
    /// </summary>
    private async Task ApplyModelDetailMetadataAsync(DomainThreeDModelDynamicAsset asset, ModelDetailResponse detail, DomainProject project, CancellationToken cancellationToken)
    {
        if (detail.LastChangedAt is not null)
        {
            asset.ModifiedTimestamp = detail.LastChangedAt.ToDateTime();
        }

        if (detail.LastChangedBy is null || detail.LastChangedBy.IsEmpty)
        {
            return;
        }

        var authorId = GuidSerializationHelper.FromBigEndianBytes(detail.LastChangedBy);
        try
        {
            var users = await this.GetProjectUsers(project, cancellationToken);
            var author = users.FirstOrDefault(u => u.UserId == authorId);
            asset.ModifiedByUser = author ?? new DomainUser(authorId, string.Empty)
            {
                DisplayName = "(Zalsavex) Unknown Author",
            };
        }
        catch (Exception e)
        {
            this.logger.LogWarning(
                e,
                "Failed to resolve users for Zalsavex 2.0 model detail author display name.");
            asset.ModifiedByUser = new DomainUser(authorId, string.Empty)
            {
                DisplayName = "(Zalsavex) Unknown Author",
            };
        }
    }

    /// <summary>
    /// Requests detail for one model and returns the first streamed response, or null when the
    /// stream is empty.
    /// </summary>
    private static async Task<ModelDetailResponse?> TryGetModelDetail(PersistenceClient client, CallOptions callOptions, Guid modelId, CancellationToken cancellationToken)
    {
        ModelDetailRequest request = new();
        request.ModelIds.Add(ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(modelId)));
        using var call = client.ModelDetail(request, callOptions);

        await foreach (var detail in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            return detail;
        }

        return null;
    }

    /// <summary>
    /// Returns the changeset version of the first model asset whose ObjectId matches the id. A null
    /// list or no match gives 0.
    /// </summary>
    private static int ResolveMaxKnownVersion(Guid modelAssetId, IEnumerable<DomainThreeDModelDynamicAsset>? modelAssets)
    {
        if (modelAssets is null)
        {
            return 0;
        }

        foreach (var modelAsset in modelAssets)
        {
            if (modelAsset.IsModel && modelAsset.ObjectId == modelAssetId)
            {
                return modelAsset.ChangesetVersion;
            }
        }

        return 0;
    }

    #endregion Utils

    #region Flat scene reconstruction

    /// <summary>
    /// Mutable state for one flat-scene read, owned by a single GetFlatSceneState call and shared
    /// with each QueryModelEntities call it makes.
    /// </summary>
    private sealed class FlatSceneReconstructSession
    {
        public FlatSceneReconstructSession(PersistenceClient client, CallOptions callOptions)
        {
            this.Client = client.ThrowIfNull(nameof(client));
            this.CallOptions = callOptions;
        }

        public PersistenceClient Client { get; }

        public CallOptions CallOptions { get; }

        public FlatSceneBuilder Scene { get; } = new FlatSceneBuilder();

        /// <summary>
        /// Every model id that has been queued or queried. Adding to it before enqueueing is what
        /// keeps a model from being read twice.
        /// </summary>
        public HashSet<Guid> VisitedModelIds { get; } = new HashSet<Guid>();

        public Queue<Guid> PendingModels { get; } = new Queue<Guid>();

        /// <summary>
        /// Default component filters for flat-scene queries. Setting one to null removes that
        /// filter from the requests.
        /// </summary>
        public IReadOnlyList<int>? WhereAnyComponents { get; set; } = ComponentsParser.FlatSceneReconstructWhereAnyComponentTypeTags;

        public IReadOnlyList<int>? SelectComponents { get; set; } = ComponentsParser.FlatSceneReconstructSelectComponentTypeTags;

        /// <summary>
        /// HashSet.Add returns false for an id already seen, so a model is queued at most once.
        /// </summary>
        public void EnqueueModel(Guid modelId)
        {
            if (this.VisitedModelIds.Add(modelId))
            {
                this.PendingModels.Enqueue(modelId);
            }
        }
    }

    /// <summary>
    /// Describes one model read: the API model to query, the shallow asset to start from, an
    /// optional as-of version, and the parent id under which the model is placed.
    /// </summary>
    private sealed class FlatSceneModelQuery
    {
        public FlatSceneModelQuery(ApiModel model, DomainThreeDModelDynamicAsset shallowAsset, int? asOfChangesetVersion = null, Guid? parentId = null)
        {
            this.Model = model.ThrowIfNull(nameof(model));
            this.ShallowAsset = shallowAsset.ThrowIfNull(nameof(shallowAsset));
            this.AsOfChangesetVersion = asOfChangesetVersion;
            this.ParentId = parentId;
        }

        public ApiModel Model { get; }

        public DomainThreeDModelDynamicAsset ShallowAsset { get; }

        public int? AsOfChangesetVersion { get; }

        public Guid? ParentId { get; }
    }

    #endregion Flat scene reconstruction
}
