/*
 * Implements ITransport by forwarding every call to ServerTransport or ServerTransport2, chosen
 * per call by the IsZalsavex2 flag in the current CorePluginOptions. Each member is a one-line
 * expression that evaluates Active once and passes its arguments unchanged and in the same order.
 * It returns the backend's task without awaiting it, so results, exceptions and cancellation all
 * come straight from the chosen backend. Nothing is cached, converted or validated in this class.
 */
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Almetia.Core.Serialization.Json.Model;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Enums;

namespace Zalsavex.Plugin.Core.Transport
{
    internal sealed class ZalsavexBackendTransport : ITransport
    {
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        /// <summary>
        /// Both backends are held for the object's lifetime even though only one serves a given
        /// call, because the flag can switch at any time.
        /// </summary>
        private readonly ServerTransport serverTransport;
        private readonly ServerTransport2 serverTransport2;

        public ZalsavexBackendTransport(
            IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            ServerTransport serverTransport,
            ServerTransport2 serverTransport2)
        {
            // Each dependency goes through ThrowIfNull before it is stored. Both backends are
            // required even while the flag selects only one of them.
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
            this.serverTransport = serverTransport.ThrowIfNull(nameof(serverTransport));
            this.serverTransport2 = serverTransport2.ThrowIfNull(nameof(serverTransport2));
        }

        /// <summary>
        /// Reads CurrentValue on every access, so flipping IsZalsavex2 at runtime reroutes the next
        /// call without rebuilding this object. A multi-step operation that spans a flip may hit
        /// both backends.
        /// </summary>
        private ITransport Active => this.coreOptionsMonitor.CurrentValue.IsZalsavex2
            ? serverTransport2
            : serverTransport;

        /// <summary>
        /// The conditional in Active compiles only because both backend types convert to
        /// ITransport. A member added to ITransport must therefore be implemented by both backends
        /// and forwarded here.
        /// </summary>
        public Task CreateComment(
            DomainComment comment,
            DomainProject project,
            Guid assetId,
            Guid? boardId,
            CancellationToken cancellationToken)
            => Active.CreateComment(comment, project, assetId, boardId, cancellationToken);

        /// <summary>
        /// boardId is nullable and a null value is passed on as is, leaving its meaning to the
        /// backend.
        /// </summary>
        public Task UpdateComment(
            DomainComment comment,
            DomainProject project,
            Guid assetId,
            Guid? boardId,
            CancellationToken cancellationToken)
            => Active.UpdateComment(comment, project, assetId, boardId, cancellationToken);

        /// <summary>
        /// Unlike create and update, delete takes no boardId, so nothing here ties the deletion to
        /// the board used at creation.
        /// </summary>
        public Task DeleteComment(
            DomainComment comment,
            DomainProject project,
            Guid assetId,
            CancellationToken cancellationToken)
            => Active.DeleteComment(comment, project, assetId, cancellationToken);

        /// <summary>
        /// The returned IEnumerable is the backend's own object and is not copied, so any deferred
        /// work in it runs when the caller enumerates it.
        /// </summary>
        public Task<IEnumerable<DomainComment>> GetCommentReplies(
            Guid commentId,
            DomainProject project,
            CancellationToken cancellationToken)
            => Active.GetCommentReplies(commentId, project, cancellationToken);

        public Task<IEnumerable<DomainComment>> GetAssetComments(
            DomainProject project,
            Guid assetId,
            CancellationToken cancellationToken)
            => Active.GetAssetComments(project, assetId, cancellationToken);

        /// <summary>
        /// commentUuids is passed as the same enumerable, so if it is a deferred query, the backend
        /// enumerates it, not this wrapper.
        /// </summary>
        public Task<CommentsWithRelations> GetCommentsWithRelations(
            DomainProject project,
            Guid assetGuid,
            IEnumerable<Guid> commentUuids,
            CancellationToken cancellationToken)
            => Active.GetCommentsWithRelations(project, assetGuid, commentUuids, cancellationToken);

        public Task<DomainAssetRelations> GetAssetRelations(
            DomainProject project,
            Guid assetId,
            CancellationToken cancellationToken)
            => Active.GetAssetRelations(project, assetId, cancellationToken);

        /// <summary>
        /// The compiler picks between the two GetFlatSceneState overloads by whether linkedModelIds
        /// is supplied. Each forwards to the backend overload of identical shape.
        /// </summary>
        public Task<IEnumerable<DomainObject>> GetFlatSceneState(
            DomainProject project,
            Guid assetId,
            bool includeProperties,
            bool includeExternalProperties,
            CancellationToken cancellationToken)
            => Active.GetFlatSceneState(project, assetId, includeProperties, includeExternalProperties, cancellationToken);

        public Task<IEnumerable<DomainObject>> GetFlatSceneState(
            DomainProject project,
            Guid assetId,
            IReadOnlyCollection<Guid> linkedModelIds,
            bool includeProperties,
            bool includeExternalProperties,
            CancellationToken cancellationToken)
            => Active.GetFlatSceneState(project, assetId, linkedModelIds, includeProperties, includeExternalProperties, cancellationToken);

        /// <summary>
        /// The two include flags keep their order through every overload, so swapping them at a
        /// call site is not caught by the types.
        /// </summary>
        public Task<IEnumerable<DomainObject>> GetFlatSceneStateBulk(
            DomainProject project,
            IEnumerable<Guid> assetIds,
            bool includeProperties,
            bool includeExternalProperties,
            CancellationToken cancellationToken)
            => Active.GetFlatSceneStateBulk(project, assetIds, includeProperties, includeExternalProperties, cancellationToken);

        /// <summary>
        /// The dictionary is returned exactly as the backend built it; this wrapper neither merges
        /// nor filters entries.
        /// </summary>
        public Task<Dictionary<Guid, DomainThreeDModelDynamicAsset>> GetLatestSceneState(
            DomainProject project,
            Guid assetId,
            CancellationToken cancellationToken)
            => Active.GetLatestSceneState(project, assetId, cancellationToken);

        /// <summary>
        /// The backend receives the caller's collection object itself, not a copy.
        /// </summary>
        public Task CreateAndSendChangeset(
            ICollection<DomainChange> changes,
            DomainProject project,
            Guid assetId,
            Guid? boardId,
            CancellationToken cancellationToken)
            => Active.CreateAndSendChangeset(changes, project, assetId, boardId, cancellationToken);

        /// <summary>
        /// The two CreateAndSendChangesetBulk overloads differ by changeId and boardId, and each
        /// maps to the backend overload with the same parameters.
        /// </summary>
        public Task CreateAndSendChangesetBulk(
            ICollection<DomainChange> changes,
            DomainProject project,
            CancellationToken cancellationToken)
            => Active.CreateAndSendChangesetBulk(changes, project, cancellationToken);

        public Task CreateAndSendChangesetBulk(
            ICollection<DomainChange> changes,
            Guid changeId,
            DomainProject project,
            Guid? boardId,
            CancellationToken cancellationToken)
            => Active.CreateAndSendChangesetBulk(changes, changeId, project, boardId, cancellationToken);

        public Task SendChangeset(
            DomainChangeset request,
            DomainProject project,
            Guid assetId,
            CancellationToken cancellationToken)
            => Active.SendChangeset(request, project, assetId, cancellationToken);

        public Task SendChangesetBulk(
            DomainChangeset request,
            DomainProject project,
            CancellationToken cancellationToken)
            => Active.SendChangesetBulk(request, project, cancellationToken);

        /// <summary>
        /// The overloads accept a DomainChangeset, a JSON string or a list of Entity. The overload
        /// is fixed by argument types at compile time, while the backend is chosen by the flag at
        /// call time.
        /// </summary>
        public Task SendChangesetBulk(
            Guid changesetId,
            string jsonString,
            DomainProject project,
            CancellationToken cancellationToken)
            => Active.SendChangesetBulk(changesetId, jsonString, project, cancellationToken);

        /// <summary>
        /// maxKnownVersion is passed through untouched, with no range check here.
        /// </summary>
        public Task SendChangesetBulk(
            Guid changesetId,
            IReadOnlyList<Entity> entities,
            DomainProject project,
            Guid modelAssetId,
            int maxKnownVersion,
            CancellationToken cancellationToken)
            => Active.SendChangesetBulk(changesetId, entities, project, modelAssetId, maxKnownVersion, cancellationToken);

        /// <summary>
        /// onBatchSent may be null and is handed to the backend, which decides when to invoke it.
        /// The returned int is whatever the backend reports.
        /// </summary>
        public Task<int> SendChangesetStream(
            IEnumerable<(DomainObject Object, bool CountsAsDesignAppObject)> objects,
            DomainProject project,
            Guid modelAssetId,
            IEnumerable<DomainThreeDModelDynamicAsset> modelAssets,
            Action<int>? onBatchSent,
            int maxKnownVersion,
            CancellationToken cancellationToken)
            => Active.SendChangesetStream(objects, project, modelAssetId, modelAssets, onBatchSent, maxKnownVersion, cancellationToken);

        /// <summary>
        /// A null toVersion is forwarded as null; how fromVersion and toVersion bound the range is
        /// up to the backend.
        /// </summary>
        public Task<IReadOnlyList<DomainObject>> GetModelChanges(
            DomainProject project,
            Guid modelAssetId,
            int fromVersion,
            int? toVersion,
            CancellationToken cancellationToken)
            => Active.GetModelChanges(project, modelAssetId, fromVersion, toVersion, cancellationToken);

        /// <summary>
        /// lastChangesetId is forwarded as given, so a cursor obtained from one backend is sent
        /// unchanged to whichever backend Active picks next.
        /// </summary>
        public Task<IReadOnlyList<ChangesetMetadata>> GetChangesetsAsync(
            long projectId,
            Guid? lastChangesetId,
            CancellationToken cancellationToken)
            => Active.GetChangesetsAsync(projectId, lastChangesetId, cancellationToken);

        /// <summary>
        /// The three GetProject overloads, taking a name, a numeric id or an existing
        /// DomainProject, each map to the backend overload with the same parameter type.
        /// </summary>
        public Task<DomainProject> GetProject(
            string projectName,
            CancellationToken cancellationToken)
            => Active.GetProject(projectName, cancellationToken);

        public Task<DomainProject> GetProject(
            long projectId,
            CancellationToken cancellationToken)
            => Active.GetProject(projectId, cancellationToken);

        public Task<DomainProject> GetProject(
            DomainProject project,
            CancellationToken cancellationToken)
            => Active.GetProject(project, cancellationToken);

        public Task<IEnumerable<DomainProject>> ListProjects(
            CancellationToken cancellationToken)
            => Active.ListProjects(cancellationToken);

        public Task<IEnumerable<DomainBoard>> ListBoards(
            DomainProject project,
            CancellationToken cancellationToken)
            => Active.ListBoards(project, cancellationToken);

        /// <summary>
        /// The bool result comes straight from the backend; false is not interpreted here.
        /// </summary>
        public Task<bool> DeleteProject(
            DomainProject project,
            CancellationToken cancellationToken)
            => Active.DeleteProject(project, cancellationToken);

        /// <summary>
        /// organizationId and defaultBoardId are forwarded as null when absent.
        /// </summary>
        public Task<DomainProject> CreateProject(
            string projectName,
            Guid? organizationId,
            Guid? defaultBoardId,
            CancellationToken cancellationToken)
            => Active.CreateProject(projectName, organizationId, defaultBoardId, cancellationToken);

        /// <summary>
        /// projectName, targetOrganizationId and changesetId are all optional, and none is filled
        /// in before forwarding.
        /// </summary>
        public Task<DomainProject> CopyProject(
            DomainProject project,
            string? projectName,
            Guid? targetOrganizationId,
            Guid? changesetId,
            CancellationToken cancellationToken)
            => Active.CopyProject(project, projectName, targetOrganizationId, changesetId, cancellationToken);

        public Task<DomainBoard> CreateBoard(
            string boardName,
            DomainProject project,
            CancellationToken cancellationToken)
            => Active.CreateBoard(boardName, project, cancellationToken);

        /// <summary>
        /// Unlike CreateBoard, CopyBoard identifies the source by projectId and boardId rather than
        /// by a DomainProject.
        /// </summary>
        public Task<DomainBoard> CopyBoard(
            long projectId,
            Guid boardId,
            string copyName,
            Guid? changesetId,
            CancellationToken cancellationToken)
            => Active.CopyBoard(projectId, boardId, copyName, changesetId, cancellationToken);

        public Task<IEnumerable<DomainStaticAsset>> GetStaticAssets(
            DomainProject project,
            CancellationToken cancellationToken)
            => Active.GetStaticAssets(project, cancellationToken);

        /// <summary>
        /// excludedFields defaults to null in this signature and is always passed explicitly, so
        /// the backend's own default for that parameter is never used through this wrapper.
        /// </summary>
        public Task<IEnumerable<DomainThreeDModelDynamicAsset>> GetDynamicAssets(
            DomainProject project,
            CancellationToken cancellationToken,
            IEnumerable<string>? excludedFields = null)
            => Active.GetDynamicAssets(project, cancellationToken, excludedFields);

        public Task<DomainThreeDModelDynamicAsset> GetDynamicAsset(
            DomainProject project,
            Guid modelId,
            CancellationToken cancellationToken)
            => Active.GetDynamicAsset(project, modelId, cancellationToken);

        /// <summary>
        /// excludedFields gets the same default handling as in GetDynamicAssets, and types is
        /// forwarded as the caller's own enumerable.
        /// </summary>
        public Task<IEnumerable<DomainObject>> GetAssets(
            DomainProject project,
            IEnumerable<DomainAssetType> types,
            CancellationToken cancellationToken,
            IEnumerable<string>? excludedFields = null)
            => Active.GetAssets(project, types, cancellationToken, excludedFields);

        public Task<DomainObject> GetAsset(
            DomainProject project,
            Guid assetId,
            CancellationToken cancellationToken)
            => Active.GetAsset(project, assetId, cancellationToken);

        /// <summary>
        /// Signing happens in the backend, and the URL string is returned unchanged.
        /// </summary>
        public Task<string> GetSignedResourceUrl(
            string resourceKey,
            CancellationToken cancellationToken)
            => Active.GetSignedResourceUrl(resourceKey, cancellationToken);

        /// <summary>
        /// The return type is the same REST response type whichever backend is active, so both
        /// backends must produce that shape.
        /// </summary>
        public Task<Almetia.Core.Serialization.Json.REST.RepresentationBulkCreateResponse> CreateRepresentations(
            DomainProject project,
            IEnumerable<DomainMimeType> mimeTypes,
            CancellationToken cancellationToken)
            => Active.CreateRepresentations(project, mimeTypes, cancellationToken);

        /// <summary>
        /// Settings are stored by the backend active now. A later GetUserSettings reads from
        /// whichever backend is active then, which may not be the one that stored them.
        /// </summary>
        public Task SendUserSettings(
            UserSettings settings,
            CancellationToken cancellationToken)
            => Active.SendUserSettings(settings, cancellationToken);

        public Task<UserSettings> GetUserSettings(
            CancellationToken cancellationToken)
            => Active.GetUserSettings(cancellationToken);

        public Task<DomainUser> GetUser(
            CancellationToken cancellationToken)
            => Active.GetUser(cancellationToken);

        /// <summary>
        /// userId comes from the caller; nothing here links it to the result of GetUser.
        /// </summary>
        public Task<IEnumerable<DomainOrganization>> GetOrganizations(
            Guid userId,
            CancellationToken cancellationToken)
            => Active.GetOrganizations(userId, cancellationToken);

        public Task<IEnumerable<DomainProject>> GetOrganizationProjects(
            Guid organizationId,
            bool edit,
            CancellationToken cancellationToken)
            => Active.GetOrganizationProjects(organizationId, edit, cancellationToken);

        public Task<IEnumerable<DomainUser>> GetOrganizationUsers(
            Guid organizationId,
            CancellationToken cancellationToken)
            => Active.GetOrganizationUsers(organizationId, cancellationToken);

        public Task<IEnumerable<DomainUser>> GetProjectUsers(
            DomainProject project,
            CancellationToken cancellationToken)
            => Active.GetProjectUsers(project, cancellationToken);

        /// <summary>
        /// Both authorization checks return the backend's map as IDictionary; permissions missing
        /// from it are neither added nor defaulted here.
        /// </summary>
        public Task<IDictionary<string, bool>> GetAuthorizeUserProjectsCheck(
            Guid userId,
            DomainProject project,
            IEnumerable<string> permissions,
            CancellationToken cancellationToken)
            => Active.GetAuthorizeUserProjectsCheck(userId, project, permissions, cancellationToken);

        public Task<IDictionary<string, bool>> GetAuthorizeUserOrganizationCheck(
            Guid userId,
            Guid organizationId,
            IEnumerable<string> permissions,
            CancellationToken cancellationToken)
            => Active.GetAuthorizeUserOrganizationCheck(userId, organizationId, permissions, cancellationToken);

        /// <summary>
        /// role is forwarded as the ProjectRole value given, with no check in this wrapper.
        /// </summary>
        public Task AddUserToProject(
            Guid userId,
            DomainProject project,
            ProjectRole role,
            CancellationToken cancellationToken)
            => Active.AddUserToProject(userId, project, role, cancellationToken);

        /// <summary>
        /// The changeset id is chosen by the caller and is not checked against any changeset sent
        /// earlier.
        /// </summary>
        public Task SendChangesetsArtifacts(
            IEnumerable<DomainArtifact> artifacts,
            Guid changesetId,
            DomainProject project,
            CancellationToken cancellationToken)
            => Active.SendChangesetsArtifacts(artifacts, changesetId, project, cancellationToken);

        /// <summary>
        /// Like every other member, the token request goes to the backend selected at the moment of
        /// the call.
        /// </summary>
        public Task<CommunityAuthResponse> GetCommunityAuthToken(
            CancellationToken cancellationToken)
            => Active.GetCommunityAuthToken(cancellationToken);
    }
}
