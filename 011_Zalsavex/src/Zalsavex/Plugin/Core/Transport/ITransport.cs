/*
 * Declares the asynchronous remote operations the plugin calls. These cover comments, scene state,
 * changesets, projects, boards, assets, users, organizations, permission checks and a community
 * token. Most members are scoped by a DomainProject, and a few take a raw long project id instead.
 * Every member accepts a CancellationToken, so a caller can abandon any request. Several
 * operations come as overloads that differ in how the target is named (name, id or project) or in
 * how a changeset is supplied.
 */
using Almetia.Core.Serialization.Json.Model;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Models.UserSettings;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Transport
{
    public interface ITransport
    {
        /// <summary>
        /// boardId is nullable in both create and update, so a comment need not be tied to a board;
        /// DeleteComment below takes no board id at all.
        /// </summary>
        Task CreateComment(DomainComment comment, DomainProject project, System.Guid assetId, System.Guid? boardId, CancellationToken cancellationToken);
        Task UpdateComment(DomainComment comment, DomainProject project, System.Guid assetId, System.Guid? boardId, CancellationToken cancellationToken);
        Task DeleteComment(DomainComment comment, DomainProject project, System.Guid assetId, CancellationToken cancellationToken);
        /// <summary>
        /// Replies are fetched by the parent comment's id within the project, not by asset.
        /// </summary>
        Task<IEnumerable<DomainComment>> GetCommentReplies(System.Guid commentId, DomainProject project, CancellationToken cancellationToken);
        Task<IEnumerable<DomainComment>> GetAssetComments(DomainProject project, System.Guid assetId, CancellationToken cancellationToken);
        /// <summary>
        /// commentUuids defaults to null and the token to default, so callers may pass only the
        /// project and asset Guid.
        /// </summary>
        Task<CommentsWithRelations> GetCommentsWithRelations(DomainProject project, System.Guid assetGuid, IEnumerable<System.Guid> commentUuids = null, CancellationToken cancellationToken = default);
        Task<DomainAssetRelations> GetAssetRelations(DomainProject project, System.Guid assetId, CancellationToken cancellationToken);
        /// <summary>
        /// The two flags choose whether object properties and external properties are fetched
        /// alongside each flat object.
        /// </summary>
        Task<IEnumerable<DomainObject>> GetFlatSceneState(DomainProject project, System.Guid assetId, bool includeProperties, bool includeExternalProperties, CancellationToken cancellationToken);
        /// <summary>
        /// Same as the overload above, plus a read-only collection of linked model ids.
        /// </summary>
        Task<IEnumerable<DomainObject>> GetFlatSceneState(DomainProject project, System.Guid assetId, IReadOnlyCollection<System.Guid> linkedModelIds, bool includeProperties, bool includeExternalProperties, CancellationToken cancellationToken);
        /// <summary>
        /// Takes many asset ids and returns one flat sequence of objects for all of them.
        /// </summary>
        Task<IEnumerable<DomainObject>> GetFlatSceneStateBulk(DomainProject project, IEnumerable<System.Guid> assetIds, bool includeProperties, bool includeExternalProperties, CancellationToken cancellationToken);
        /// <summary>
        /// Returns the latest state as a dictionary from Guid to dynamic asset.
        /// </summary>
        Task<Dictionary<System.Guid, DomainThreeDModelDynamicAsset>> GetLatestSceneState(DomainProject project, System.Guid assetId, CancellationToken cancellationToken);
        /// <summary>
        /// Builds a changeset from loose changes for one asset, with an optional board.
        /// </summary>
        Task CreateAndSendChangeset(ICollection<DomainChange> changes, DomainProject project, System.Guid assetId, System.Guid? boardId, CancellationToken cancellationToken);
        Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes, DomainProject project, CancellationToken cancellationToken);
        /// <summary>
        /// This overload lets the caller supply the change id and an optional board, unlike the
        /// project-only overload above.
        /// </summary>
        Task CreateAndSendChangesetBulk(ICollection<DomainChange> changes, System.Guid changeId, DomainProject project, System.Guid? boardId, CancellationToken cancellationToken);
        Task SendChangeset(DomainChangeset request, DomainProject project, System.Guid assetId, CancellationToken cancellationToken);
        Task SendChangesetBulk(DomainChangeset request, DomainProject project, CancellationToken cancellationToken);
        /// <summary>
        /// Sends an already serialized JSON payload under a caller-chosen changeset id.
        /// </summary>
        Task SendChangesetBulk(System.Guid changesetId, string jsonString, DomainProject project, CancellationToken cancellationToken);
        /// <summary>
        /// Sends entities for one model asset together with maxKnownVersion, the highest version
        /// the caller has seen.
        /// </summary>
        Task SendChangesetBulk(System.Guid changesetId, IReadOnlyList<Entity> entities, DomainProject project, System.Guid modelAssetId, int maxKnownVersion, CancellationToken cancellationToken);

        /// <summary>
        /// Each object is paired with a CountsAsDesignAppObject flag. onBatchSent receives an int
        /// per batch, and the task resolves to an int.
        /// </summary>
        Task<int> SendChangesetStream(IEnumerable<(DomainObject Object, bool CountsAsDesignAppObject)> objects, DomainProject project, System.Guid modelAssetId, IEnumerable<DomainThreeDModelDynamicAsset> modelAssets, System.Action<int> onBatchSent, int maxKnownVersion, CancellationToken cancellationToken);

        /// <summary>
        /// fromVersion is required while toVersion is nullable, so the upper bound may be omitted.
        /// </summary>
        Task<IReadOnlyList<DomainObject>> GetModelChanges(DomainProject project, System.Guid modelAssetId, int fromVersion, int? toVersion, CancellationToken cancellationToken);

        /// <summary>
        /// Lists changeset metadata by long project id; lastChangesetId is nullable.
        /// </summary>
        Task<IReadOnlyList<ChangesetMetadata>> GetChangesetsAsync(long projectId, System.Guid? lastChangesetId, CancellationToken cancellationToken);

        /// <summary>
        /// Three overloads resolve a project by name, by numeric id, or from an existing
        /// DomainProject.
        /// </summary>
        Task<DomainProject> GetProject(string projectName, CancellationToken cancellationToken);
        Task<DomainProject> GetProject(long projectId, CancellationToken cancellationToken);
        Task<DomainProject> GetProject(DomainProject project, CancellationToken cancellationToken);
        Task<IEnumerable<DomainProject>> ListProjects(CancellationToken cancellationToken);
        Task<IEnumerable<DomainBoard>> ListBoards(DomainProject project, CancellationToken cancellationToken);
        /// <summary>
        /// Unlike most writes here, deletion reports its outcome as a bool.
        /// </summary>
        Task<bool> DeleteProject(DomainProject project, CancellationToken cancellationToken);
        /// <summary>
        /// Organization and default board are both optional when creating a project.
        /// </summary>
        Task<DomainProject> CreateProject(string projectName, System.Guid? organizationId, System.Guid? defaultBoardId, CancellationToken cancellationToken);
        /// <summary>
        /// Copy target organization and source changeset are both optional.
        /// </summary>
        Task<DomainProject> CopyProject(DomainProject project, string projectName, System.Guid? targetOrganizationId, System.Guid? changesetId, CancellationToken cancellationToken);
        Task<DomainBoard> CreateBoard(string boardName, DomainProject project, CancellationToken cancellationToken);
        /// <summary>
        /// Uses a long project id and a board Guid rather than DomainProject objects.
        /// </summary>
        Task<DomainBoard> CopyBoard(long projectId, System.Guid boardId, string copyName, System.Guid? changesetId, System.Threading.CancellationToken cancellationToken);
        Task<IEnumerable<DomainStaticAsset>> GetStaticAssets(DomainProject project, CancellationToken cancellationToken);
        /// <summary>
        /// excludedFields follows the token and defaults to null, as it does in GetAssets.
        /// </summary>
        Task<IEnumerable<DomainThreeDModelDynamicAsset>> GetDynamicAssets(DomainProject project, CancellationToken cancellationToken, IEnumerable<string> excludedFields = null);
        Task<DomainThreeDModelDynamicAsset> GetDynamicAsset(DomainProject project, System.Guid modelId, CancellationToken cancellationToken);
        Task<IEnumerable<DomainObject>> GetAssets(DomainProject project, IEnumerable<DomainAssetType> types, CancellationToken cancellationToken, IEnumerable<string> excludedFields = null);
        Task<DomainObject> GetAsset(DomainProject project, System.Guid assetId, CancellationToken cancellationToken);
        /// <summary>
        /// Exchanges a resource key for a signed URL string.
        /// </summary>
        Task<string> GetSignedResourceUrl(string resourceKey, CancellationToken cancellationToken);
        /// <summary>
        /// Requests representations for the given MIME types and returns the bulk-create response
        /// type from the Almetia REST namespace.
        /// </summary>
        Task<Almetia.Core.Serialization.Json.REST.RepresentationBulkCreateResponse> CreateRepresentations(DomainProject project, IEnumerable<DomainMimeType> mimeTypes, CancellationToken cancellationToken);
        Task SendUserSettings(UserSettings settings, CancellationToken cancellationToken);
        Task<UserSettings> GetUserSettings(CancellationToken cancellationToken);
        Task<DomainUser> GetUser(CancellationToken cancellationToken);
        Task<IEnumerable<DomainOrganization>> GetOrganizations(System.Guid userId, CancellationToken cancellationToken);
        Task<IEnumerable<DomainProject>> GetOrganizationProjects(System.Guid organizationId, bool edit, CancellationToken cancellationToken);
        Task<IEnumerable<DomainUser>> GetOrganizationUsers(System.Guid organizationId, CancellationToken cancellationToken);
        Task<IEnumerable<DomainUser>> GetProjectUsers(DomainProject project, CancellationToken cancellationToken);
        /// <summary>
        /// Both authorization checks take permission names and return a map from each name to a
        /// bool.
        /// </summary>
        Task<IDictionary<string, bool>> GetAuthorizeUserProjectsCheck(System.Guid userId, DomainProject project, IEnumerable<string> permissions, CancellationToken cancellationToken);
        Task<IDictionary<string, bool>> GetAuthorizeUserOrganizationCheck(System.Guid userId, System.Guid organizationId, IEnumerable<string> permissions, CancellationToken cancellationToken);
        /// <summary>
        /// The role is an Enums.ProjectRole value.
        /// </summary>
        Task AddUserToProject(System.Guid userId, DomainProject project, Enums.ProjectRole role, CancellationToken cancellationToken);
        /// <summary>
        /// Attaches artifacts to the changeset identified by changesetId.
        /// </summary>
        Task SendChangesetsArtifacts(IEnumerable<DomainArtifact> artifacts, System.Guid changesetId, DomainProject project, CancellationToken cancellationToken);

        Task<CommunityAuthResponse> GetCommunityAuthToken(CancellationToken cancellationToken);
    }
}
