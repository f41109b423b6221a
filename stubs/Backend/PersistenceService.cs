// Stand-in for the product's backend: backend 2's gRPC persistence service, on Zalsavex.Data's messages. The service
// name comes from the descriptor in Zalsavex.Data, as the client's does, so the two always agree. Models live in
// ModelStore; a changeset based on an out-of-date version that touches an entity changed since is answered with
// ERROR_CONCURRENT_ENTITY_UPDATE and the conflicting entities.
using Google.Protobuf;
using Grpc.AspNetCore.Server.Model;
using Grpc.Core;
using Zalsavex.Api.V1;

namespace Backend.StandIn;

// Grpc.AspNetCore binds the virtual methods named as the service's methods.
[BindServiceMethod(typeof(PersistenceService), nameof(BindService))]
public class PersistenceService(BackendState state, Notifier notifier)
{
    /// <summary>The entity holding a model's own components.</summary>
    public static readonly Guid RootEntityId = new("00000000-0000-4000-8000-000000000000");

    private const int DefaultPageSize = 100;

    public static void BindService(ServiceBinderBase binder, PersistenceService? service)
    {
        binder.AddMethod(Method(MethodType.Unary, "ListModels", ListModelsRequest.Parser, ListModelsResponse.Parser), (UnaryServerMethod<ListModelsRequest, ListModelsResponse>)null!);
        binder.AddMethod(Method(MethodType.ServerStreaming, "Query", QueryRequest.Parser, VersionedEntityResponse.Parser), (ServerStreamingServerMethod<QueryRequest, VersionedEntityResponse>)null!);
        binder.AddMethod(Method(MethodType.Unary, "ApplyChangeset", Changeset.Parser, ChangesetResponse.Parser), (UnaryServerMethod<Changeset, ChangesetResponse>)null!);
        binder.AddMethod(Method(MethodType.ServerStreaming, "GetChanges", GetChangesRequest.Parser, VersionedEntityResponse.Parser), (ServerStreamingServerMethod<GetChangesRequest, VersionedEntityResponse>)null!);
        binder.AddMethod(Method(MethodType.ClientStreaming, "ApplyChangesetStream", ChangesetStream.Parser, ChangesetResponse.Parser), (ClientStreamingServerMethod<ChangesetStream, ChangesetResponse>)null!);
        binder.AddMethod(Method(MethodType.ServerStreaming, "ModelDetail", ModelDetailRequest.Parser, ModelDetailResponse.Parser), (ServerStreamingServerMethod<ModelDetailRequest, ModelDetailResponse>)null!);
    }

    public virtual Task<ListModelsResponse> ListModels(ListModelsRequest request, ServerCallContext context)
    {
        var projectId = ModelStore.ToGuid(request.ProjectId);
        lock (state.Gate)
        {
            Project(projectId, context, edit: false);
            var offset = int.TryParse(request.PageToken, out var o) && o > 0 ? o : 0;
            var pageSize = request.HasPageSize && request.PageSize > 0 ? (int)request.PageSize : DefaultPageSize;
            var matching = state.Models.Models.Values
                .Where(m => m.ProjectId == projectId && !request.DeletedOnly)
                .Select(m => (Model: m, Root: Root(m)))
                .Where(m => ModelStore.Matches(m.Root, request.WhereAllComponents, request.WhereAnyComponents, request.WhereNoneComponents))
                .ToList();
            var response = new ListModelsResponse { ProjectId = request.ProjectId };
            foreach (var (model, root) in matching.Skip(offset).Take(pageSize))
            {
                var listed = new Model { ModelId = ModelStore.ToBytes(model.Id), ChangesetVersion = model.Version };
                listed.Components.Add(ModelStore.Select(root, request.SelectComponents).Components);
                response.Models.Add(listed);
            }

            if (offset + pageSize < matching.Count)
            {
                response.NextPageToken = (offset + pageSize).ToString();
            }

            return Task.FromResult(response);
        }
    }

    public virtual async Task Query(QueryRequest request, IServerStreamWriter<VersionedEntityResponse> responseStream, ServerCallContext context)
    {
        List<Entity> entities;
        var (model, _, _) = Model(request.ModelId, context, edit: false);
        lock (state.Gate)
        {
            var version = request.HasAsOfChangesetVersion ? request.AsOfChangesetVersion : model.Version;
            if (version < 0 || version > model.Version)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, $"as_of_changeset_version {version} is beyond the model's version {model.Version}."));
            }

            var ids = request.WhereEntityIds.Select(ModelStore.ToGuid).ToHashSet();
            entities = model.StateAt(version)
                .Where(e => e.Value.Entity.Deleted == null && (ids.Count == 0 || ids.Contains(e.Key)))
                .Select(e => e.Value.Entity)
                .Where(e => ModelStore.Matches(e, request.WhereAllComponents, request.WhereAnyComponents))
                .Select(e => ModelStore.Select(e, request.SelectComponents))
                .ToList();
        }

        foreach (var entity in entities)
        {
            await responseStream.WriteAsync(new VersionedEntityResponse { Entity = entity });
        }
    }

    public virtual Task<ChangesetResponse> ApplyChangeset(Changeset request, ServerCallContext context) =>
        ApplyAsync(request.ProjectId, request.ModelId, request.MaxKnownVersion, request.Changes, request.DerivedChanges, context);

    public virtual async Task<ChangesetResponse> ApplyChangesetStream(IAsyncStreamReader<ChangesetStream> requestStream, ServerCallContext context)
    {
        ChangesetStream.Types.Header? header = null;
        var changes = new List<Entity>();
        var derived = new List<Entity>();
        var ended = false;
        while (await requestStream.MoveNext(context.CancellationToken))
        {
            var message = requestStream.Current;
            switch (message.PayloadCase)
            {
                case ChangesetStream.PayloadOneofCase.Header when header == null:
                    header = message.Header;
                    break;
                case ChangesetStream.PayloadOneofCase.Batch when header != null && !ended:
                    changes.AddRange(message.Batch.Changes);
                    derived.AddRange(message.Batch.DerivedChanges);
                    break;
                case ChangesetStream.PayloadOneofCase.Footer when header != null:
                    ended = true;
                    break;
                default:
                    throw new RpcException(new Status(StatusCode.InvalidArgument, "A changeset stream is one header, then batches, then a footer."));
            }
        }

        if (header == null || !ended)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "The changeset stream ended without its header or footer."));
        }

        return await ApplyAsync(header.ProjectId, header.ModelId, header.MaxKnownVersion, changes, derived, context);
    }

    public virtual async Task GetChanges(GetChangesRequest request, IServerStreamWriter<VersionedEntityResponse> responseStream, ServerCallContext context)
    {
        var (model, _, _) = Model(request.ModelId, context, edit: false);
        Task changed;
        lock (state.Gate)
        {
            changed = model.Changed.Task;
            if (!request.Wait || model.Version > request.FromVersion)
            {
                changed = Task.CompletedTask;
            }
        }

        await changed.WaitAsync(context.CancellationToken);

        var latest = new Dictionary<Guid, Entity>();
        int lastVersion;
        lock (state.Gate)
        {
            var toVersion = request.HasToVersion ? Math.Min(request.ToVersion, model.Version) : model.Version;
            var ids = request.WhereEntityIds.Select(ModelStore.ToGuid).ToHashSet();
            var versions = model.Versions.Where(v => v.Version > request.FromVersion && v.Version <= toVersion).ToList();
            foreach (var (id, entity) in versions.SelectMany(v => v.Entities))
            {
                // An entity changed several times in the range comes once, in its last state; deletions always come.
                if ((ids.Count == 0 || ids.Contains(id))
                    && (entity.Deleted != null || ModelStore.Matches(entity, [], request.WhereAnyComponents)))
                {
                    latest.Remove(id);
                    latest[id] = entity;
                }
            }

            lastVersion = versions.Count > 0 ? versions[^1].Version : request.FromVersion;
        }

        foreach (var entity in latest.Values)
        {
            await responseStream.WriteAsync(new VersionedEntityResponse { Entity = entity });
        }

        await responseStream.WriteAsync(new VersionedEntityResponse { ChangesetVersion = lastVersion });
    }

    public virtual async Task ModelDetail(ModelDetailRequest request, IServerStreamWriter<ModelDetailResponse> responseStream, ServerCallContext context)
    {
        var details = new List<ModelDetailResponse>();
        foreach (var modelId in request.ModelIds)
        {
            bool known;
            lock (state.Gate)
            {
                known = state.Models.Models.ContainsKey(ModelStore.ToGuid(modelId));
            }

            // Unknown models get no detail.
            if (!known)
            {
                continue;
            }

            var (model, _, _) = Model(modelId, context, edit: false);
            lock (state.Gate)
            {
                var detail = new ModelDetailResponse { ModelId = modelId, LastChangedVersion = model.Version };
                if (model.Versions.Count > 0)
                {
                    detail.LastChangedBy = ModelStore.ToBytes(model.Versions[^1].Author);
                    detail.LastChangedAt = ModelStore.Time(model.Versions[^1].CreatedAt);
                }

                details.Add(detail);
            }
        }

        foreach (var detail in details)
        {
            await responseStream.WriteAsync(detail);
        }
    }

    private async Task<ChangesetResponse> ApplyAsync(ByteString projectBytes, ByteString modelBytes, int maxKnownVersion,
        IEnumerable<Entity> changes, IEnumerable<Entity> derived, ServerCallContext context)
    {
        var projectId = ModelStore.ToGuid(projectBytes);
        var modelId = ModelStore.ToGuid(modelBytes);
        if (modelId == Guid.Empty)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "model_id is required."));
        }

        var response = new ChangesetResponse { ProjectId = projectBytes, ModelId = modelBytes };
        bool added;
        List<Guid> viewers;
        List<int> tags;
        lock (state.Gate)
        {
            viewers = Project(projectId, context, edit: true);
            added = !state.Models.Models.TryGetValue(modelId, out var model);
            model ??= new ModelRecord { Id = modelId, ProjectId = projectId };
            if (model.ProjectId != projectId)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, $"Model {modelId} belongs to another project."));
            }

            if (maxKnownVersion < 0 || maxKnownVersion > model.Version)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument,
                    $"max_known_version {maxKnownVersion} is impossible: the model's version is {model.Version}."));
            }

            var changeList = changes.ToList();
            var derivedList = derived.ToList();
            if (changeList.Count == 0 && derivedList.Count == 0)
            {
                response.ChangesetVersion = model.Version;
                return response;
            }

            var (version, conflicts) = state.Models.Apply(model, maxKnownVersion, changeList, derivedList, Caller(context));
            if (conflicts.Count > 0)
            {
                response.Error = ChangesetResponse.Types.Error.ConcurrentEntityUpdate;
                response.ConflictDetails = new ChangesetResponse.Types.ConflictDetails { ServerVersion = model.Version };
                response.ConflictDetails.EntityIds.Add(conflicts.Select(ModelStore.ToBytes));
                return response;
            }

            state.Models.Models[modelId] = model;
            response.ChangesetVersion = version;
            tags = changeList.Concat(derivedList).SelectMany(e => e.Components).Select(c => c.TypeTag).ToList();
        }

        await notifier.ModelChangedAsync(projectId, modelId, viewers, added, tags);
        return response;
    }

    private static Entity Root(ModelRecord model) =>
        model.StateAt(model.Version).TryGetValue(RootEntityId, out var root) && root.Entity.Deleted == null
            ? root.Entity
            : new Entity { EntityId = ModelStore.ToBytes(RootEntityId) };

    private static Guid Caller(ServerCallContext context) => context.GetHttpContext().User.UserId();

    /// <summary>Checks the caller's access to a project and returns the users who see it. Call under Gate.</summary>
    private List<Guid> Project(Guid projectId, ServerCallContext context, bool edit)
    {
        var caller = context.GetHttpContext().User;
        state.EnsureUser(caller);
        var project = state.FindProject(projectId)
            ?? throw new RpcException(new Status(StatusCode.NotFound, $"Project {projectId} is not found."));
        var role = state.ProjectRole(project, caller.UserId());
        if (role == null)
        {
            throw new RpcException(new Status(StatusCode.NotFound, $"Project {projectId} is not found."));
        }

        if (edit && !Roles.ProjectAllows(role, "PROJECT:EDIT"))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, $"No permission to edit project {projectId}."));
        }

        return state.Users.Keys.Where(u => state.ProjectRole(project, u) != null).ToList();
    }

    private (ModelRecord Model, Guid Project, List<Guid> Viewers) Model(ByteString modelId, ServerCallContext context, bool edit)
    {
        lock (state.Gate)
        {
            var id = ModelStore.ToGuid(modelId);
            var model = state.Models.Models.GetValueOrDefault(id)
                ?? throw new RpcException(new Status(StatusCode.NotFound, $"Model {id} is not found."));
            return (model, model.ProjectId, Project(model.ProjectId, context, edit));
        }
    }

    private static Method<TRequest, TResponse> Method<TRequest, TResponse>(MethodType type, string name,
        MessageParser<TRequest> requestParser, MessageParser<TResponse> responseParser)
        where TRequest : class, IMessage<TRequest>
        where TResponse : class, IMessage<TResponse> =>
        new(type, Persistence.Descriptor.FullName, name,
            Marshallers.Create(r => r.ToByteArray(), requestParser.ParseFrom),
            Marshallers.Create(r => r.ToByteArray(), responseParser.ParseFrom));
}
