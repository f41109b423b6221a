/*
 * Asynchronous client for the backend service, grouped into comments, scene state and changesets,
 * projects, boards, assets, representations, settings and users. Every call takes a
 * CancellationToken, and many are scoped by a DomainProject and an asset id. Changes go out along
 * two paths: CreateAndSend* builds a changeset from a collection of DomainChange items, while
 * Send* takes a prepared changeset, a raw JSON string, entity rows or a stream of objects. Reads
 * return domain objects in one of three forms: flattened per asset, keyed by Guid for the latest
 * state, or as changes between model versions.
 */
using Almetia.Core.Serialization.Json.Model;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.ProjectsAndBoards;
using Zalsavex.Plugin.Core.Models.UserSettings;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Transport;

public interface ITransport
{
  // COMMENTS
  Task CreateComment(DomainComment comment, DomainProject project, Guid assetId, Guid? boardId, CancellationToken cancellationToken);
  /// <summary>
  /// Update takes the same arguments as create, with boardId optional in both; delete takes no
  /// board.
  /// </summary>
  Task UpdateComment(DomainComment comment, DomainProject project, Guid assetId, Guid? boardId, CancellationToken cancellationToken);
  Task DeleteComment(DomainComment comment, DomainProject project, Guid assetId, CancellationToken cancellationToken);
  /// <summary>
  /// Replies are fetched by the parent comment's id within the project.
  /// </summary>
  Task<IEnumerable<DomainComment>> GetCommentReplies(Guid commentId, DomainProject project, CancellationToken cancellationToken);

  /// <summary>
  /// Returns the comments on one asset; the next call also returns relations, for the given comment
  /// ids.
  /// </summary>
  Task<IEnumerable<DomainComment>> GetAssetComments(DomainProject project, Guid assetId, CancellationToken cancellationToken);
  Task<CommentsWithRelations> GetCommentsWithRelations(DomainProject project, Guid assetGuid, IEnumerable<Guid> commentUuids, CancellationToken cancellationToken);
  /// <summary>
  /// Relations of an asset as a whole; this call takes no comment ids.
  /// </summary>
  Task<DomainAssetRelations> GetAssetRelations(DomainProject project, Guid assetId, CancellationToken cancellationToken);

  /// <summary>
  /// Flattened scene objects of one asset. The two flags choose whether properties and external
  /// properties are included.
  /// </summary>
  Task<IEnumerable<DomainObject>> GetFlatSceneState(DomainProject project, Guid assetId, bool includeProperties,
    bool includeExternalProperties, CancellationToken cancellationToken);

  /// <summary>
  /// Same as the previous call, with an added read-only collection of linked model ids.
  /// </summary>
  Task<IEnumerable<DomainObject>> GetFlatSceneState(DomainProject project, Guid assetId, IReadOnlyCollection<Guid> linkedModelIds, bool includeProperties,
    bool includeExternalProperties, CancellationToken cancellationToken);

  /// <summary>
  /// Bulk form that covers many asset ids in one call.
  /// </summary>
  Task<IEnumerable<DomainObject>> GetFlatSceneStateBulk(DomainProject project, IEnumerable<Guid> assetIds,
    bool includeProperties, bool includeExternalProperties, CancellationToken cancellationToken);

  /// <summary>
  /// Latest state as dynamic model assets keyed by Guid.
  /// </summary>
  Task<Dictionary<Guid, DomainThreeDModelDynamicAsset>> GetLatestSceneState(DomainProject project, Guid assetId,
    CancellationToken cancellationToken);

  /// <summary>
  /// Builds a changeset from the given changes for a single asset; boardId may be null.
  /// </summary>
  Task CreateAndSendChangeset(ICollection<DomainChange> changes, DomainProject project, Guid assetId,
    Guid? boardId, CancellationToken cancellationToken);

  /// <summary>
  /// The bulk forms take no asset id. The second overload also takes the changeset id and an
  /// optional board.
  /// </summary>
  Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes, DomainProject project, CancellationToken cancellationToken);

  Task CreateAndSendChangesetBulk(
    ICollection<DomainChange> changes, Guid changeId, DomainProject project, Guid? boardId, CancellationToken cancellationToken);

  /// <summary>
  /// Sends a changeset the caller has already built, for one asset.
  /// </summary>
  Task SendChangeset(DomainChangeset request, DomainProject project, Guid assetId, CancellationToken cancellationToken);

  Task SendChangesetBulk(DomainChangeset request, DomainProject project, CancellationToken cancellationToken);

  /// <summary>
  /// Sends a changeset already serialized to a JSON string, under the given id.
  /// </summary>
  Task SendChangesetBulk(
    Guid changesetId, string jsonString, DomainProject project, CancellationToken cancellationToken);

  /// <summary>
  /// Send an entity changeset using the given entity rows.
  /// </summary>
  Task SendChangesetBulk(
    Guid changesetId,
    IReadOnlyList<Entity> entities,
    DomainProject project,
    Guid modelAssetId,
    int maxKnownVersion,
    CancellationToken cancellationToken);

  /// <summary>
  /// Stream model objects through the changeset API.
  /// </summary>
  /// <param name="objects">Objects paired with whether they are unchanged.</param>
  /// <param name="modelAssetId">Model asset the objects belong to.</param>
  /// <param name="modelAssets">Model asset versions.</param>
  /// <param name="onBatchSent">Called after each batch is sent, with the count sent in that batch.</param>
  /// <param name="maxKnownVersion">Largest model version already synced.</param>
  /// <param name="cancellationToken">Cancellation token.</param>
  /// <returns>Total number of objects sent.</returns>
  Task<int> SendChangesetStream(
    IEnumerable<(DomainObject DomainObject, bool Unchanged)> objects,
    DomainProject project,
    Guid modelAssetId,
    IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
    Action<int> onBatchSent,
    int maxKnownVersion,
    CancellationToken cancellationToken);

  /// <summary>
  /// Reads changed objects starting at fromVersion; toVersion is nullable, so a caller may pass
  /// only a start.
  /// </summary>
  Task<IReadOnlyList<DomainObject>> GetModelChanges(
    DomainProject project,
    Guid modelAssetId,
    int fromVersion,
    int? toVersion,
    CancellationToken cancellationToken);

  /// <summary>
  /// Lists changeset metadata for a numeric project id; lastChangesetId is nullable, so a caller
  /// may pass none.
  /// </summary>
  Task<IReadOnlyList<ChangesetMetadata>> GetChangesetsAsync(
    long projectId,
    Guid? lastChangesetId,
    CancellationToken cancellationToken);

  // PROJECTS
  Task<DomainProject> GetProject(string projectName, CancellationToken cancellationToken);

  /// <summary>
  /// GetProject resolves a project by name, by numeric id, or from an existing DomainProject
  /// instance.
  /// </summary>
  Task<DomainProject> GetProject(long projectId, CancellationToken cancellationToken);

  Task<DomainProject> GetProject(DomainProject project, CancellationToken cancellationToken);
  Task<IEnumerable<DomainProject>> ListProjects(CancellationToken cancellationToken);

  Task<IEnumerable<DomainBoard>> ListBoards(DomainProject project, CancellationToken cancellationToken);

  /// <summary>
  /// Returns the outcome of the delete as a bool.
  /// </summary>
  Task<bool> DeleteProject(DomainProject project, CancellationToken cancellationToken);

  /// <summary>
  /// The organization and the default board are optional when a project is created.
  /// </summary>
  Task<DomainProject> CreateProject(string projectName, Guid? organizationId, Guid? defaultBoardId,
    CancellationToken cancellationToken);

  /// <summary>
  /// Copies a project under a new name; the target organization and the changeset id are optional.
  /// </summary>
  Task<DomainProject> CopyProject(DomainProject project, string projectName, Guid? targetOrganizationId,
    Guid? changesetId, CancellationToken cancellationToken);

  // BOARDS
  Task<DomainBoard> CreateBoard(string boardName, DomainProject project, CancellationToken cancellationToken);
  /// <summary>
  /// Copies a board inside a project given by numeric id, with an optional changeset id.
  /// </summary>
  Task<DomainBoard> CopyBoard(long projectId, Guid boardId, string copyName, Guid? changesetId,
    CancellationToken cancellationToken);

  // ASSETS
  Task<IEnumerable<DomainStaticAsset>> GetStaticAssets(DomainProject project, CancellationToken cancellationToken);
  /// <summary>
  /// Dynamic model assets of a project; the optional excludedFields parameter comes after the
  /// token.
  /// </summary>
  Task<IEnumerable<DomainThreeDModelDynamicAsset>> GetDynamicAssets(DomainProject project,
    CancellationToken cancellationToken,
    IEnumerable<string>? excludedFields = null);

  /// <summary>
  /// Returns a single dynamic asset by model id, and may return null.
  /// </summary>
  Task<DomainThreeDModelDynamicAsset?> GetDynamicAsset(DomainProject project, Guid modelId, CancellationToken cancellationToken);

  /// <summary>
  /// Filters assets by type, with the same optional excludedFields parameter.
  /// </summary>
  Task<IEnumerable<DomainObject>> GetAssets(DomainProject project, IEnumerable<DomainAssetType> types,
    CancellationToken cancellationToken, IEnumerable<string> excludedFields = null);

  Task<DomainObject> GetAsset(DomainProject project, Guid assetId, CancellationToken cancellationToken);

  /// <summary>
  /// Turns a resource key into a signed URL string.
  /// </summary>
  Task<string> GetSignedResourceUrl(string resourceKey, CancellationToken cancellationToken);

  // Representations
  Task<RepresentationBulkResponse> CreateRepresentations(DomainProject project,
    IEnumerable<DomainMimeType> mimeTypes,
    CancellationToken cancellationToken);

  // Settings
  Task SendUserSettings(UserSettings settings, CancellationToken cancellationToken);

  /// <summary>
  /// Read counterpart of SendUserSettings; neither call takes a user id.
  /// </summary>
  Task<UserSettings> GetUserSettings(CancellationToken cancellationToken);

  // USERS
  Task<DomainUser> GetUser(CancellationToken cancellationToken);
  /// <summary>
  /// Organizations are listed by user id, and organization projects by organization id with an edit
  /// flag.
  /// </summary>
  Task<IEnumerable<DomainOrganization>> GetOrganizations(Guid userId, CancellationToken cancellationToken);
  Task<IEnumerable<DomainProject>> GetOrganizationProjects(Guid organizationId, bool edit,
    CancellationToken cancellationToken);

  Task<IEnumerable<DomainUser>> GetOrganizationUsers(Guid organizationId,
    CancellationToken cancellationToken);

  Task<IEnumerable<DomainUser>> GetProjectUsers(DomainProject project, CancellationToken cancellationToken);

  /// <summary>
  /// Both authorization checks return a string-to-bool map for the given permissions, one for a
  /// project and one for an organization.
  /// </summary>
  public Task<IDictionary<string, bool>> GetAuthorizeUserProjectsCheck(Guid userId, DomainProject project,
    IEnumerable<string> permissions, CancellationToken cancellationToken);

  public Task<IDictionary<string, bool>> GetAuthorizeUserOrganizationCheck(Guid userId, Guid organizationId,
    IEnumerable<string> permissions, CancellationToken cancellationToken);

  /// <summary>
  /// Adds a user, given by id, to the project with a ProjectRole.
  /// </summary>
  public Task AddUserToProject(Guid userId, DomainProject project, ProjectRole role,
    CancellationToken cancellationToken);

  /// <summary>
  /// Attaches artifacts to an existing changeset, given by its id.
  /// </summary>
  public Task SendChangesetsArtifacts(IEnumerable<DomainArtifact> artifacts, Guid changesetId, DomainProject project, CancellationToken cancellationToken);

  public Task<CommunityAuthResponse> GetCommunityAuthToken(CancellationToken cancellationToken);
}
