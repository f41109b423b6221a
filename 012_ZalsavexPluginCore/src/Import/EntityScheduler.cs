/*
 * Imports the entities of a host model, plus the entities of other models that host entities
 * instance, into a design app in dependency order. Run starts the host load. Each load runs two
 * background tasks: one pulls entities from the loader into a ModelStore, the other watches that
 * store and posts events to a channel that only Run reads. Run turns each arriving entity into
 * ScheduledWork whose dependencies come from its parsed components, then imports batches of works
 * whose dependencies are all imported, releasing their dependents. Entities of other models are
 * deferred until something references them, and works still pending when no load is active are
 * recorded as skipped.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Import;

public class EntityScheduler
{
    private readonly IDesignAppBridge bridge;
    private readonly ModelsStore models;
    private readonly IModelLoader loader;
    private readonly DesignAppImportContext context;
    private readonly ModelKey hostKey;
    private readonly EntityKey hostSentinelKey;
    private readonly ILogger<EntityScheduler> logger;
    /// <summary>
    /// Runs only while bridge.ImportEntities is in flight, so it accumulates design-app time across
    /// all batches; it is handed to the TimeMeasurement in Run.
    /// </summary>
    private readonly Stopwatch designAppStopwatch = new Stopwatch();

    /// <summary>
    /// Keyed per model other than the host, this holds the ids of entities that are scheduled or
    /// referenced by scheduled work. An entity of such a model is imported only if its id is here
    /// or it is a member of one that is.
    /// </summary>
    private readonly Dictionary<ModelKey, HashSet<Guid>> neededCrossModelEntityIds = new();
    /// <summary>
    /// Entities of other models that arrived before anything needed them; they are re-checked
    /// whenever the needed set for their model grows.
    /// </summary>
    private readonly Dictionary<ModelKey, HashSet<EntityKey>> deferredCrossModelEntities = new();
    /// <summary>
    /// Scheduled works not yet imported, failed or dropped; whatever is left here when the loads
    /// end becomes skipped.
    /// </summary>
    private readonly Dictionary<EntityKey, ScheduledWork> pending = new();
    /// <summary>
    /// Reverse index from a not-yet-imported dependency to the works waiting on it; the entry is
    /// removed once that dependency is imported.
    /// </summary>
    private readonly Dictionary<EntityKey, List<ScheduledWork>> dependents = new();
    private readonly Dictionary<EntityKey, DesignAppEntityReference> references = new();
    private readonly HashSet<EntityKey> failed = new();
    /// <summary>
    /// Maps each skipped entity to one dependency it was still missing, or to the default key if it
    /// had none.
    /// </summary>
    private readonly Dictionary<EntityKey, EntityKey> skipped = new();
    /// <summary>
    /// Models whose load has started, so each model is loaded at most once per run.
    /// </summary>
    private readonly HashSet<ModelKey> loading = new();
    /// <summary>
    /// Works with no missing dependency, drained in batches by ProcessReadyEntities.
    /// </summary>
    private readonly Queue<ScheduledWork> ready = new();
    /// <summary>
    /// Written by every load's background tasks and read only by Run, matching SingleReader and
    /// SingleWriter. The writer is never completed, so Run's loop ends on activeLoads rather than
    /// on the channel closing.
    /// </summary>
    private readonly Channel<ModelEvent> modelEvents = Channel.CreateUnbounded<ModelEvent>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false,
    });

    /// <summary>
    /// Number of started loads whose completion event Run has not yet handled; only StartModelLoad
    /// and OnModelLoadCompleted change it, both on Run's path.
    /// </summary>
    private int activeLoads;
    private int discoveredCount;
    private int importedCount;

    /// <summary>
    /// The counters are read with Volatile so other threads can poll progress while Run updates
    /// them with Interlocked.
    /// </summary>
    public int DiscoveredCount => Volatile.Read(ref discoveredCount);
    public int ImportedCount => Volatile.Read(ref importedCount);
    public IReadOnlyDictionary<EntityKey, DesignAppEntityReference> References => references;
    public IReadOnlyCollection<EntityKey> FailedKeys => failed;
    public IReadOnlyDictionary<EntityKey, EntityKey> SkippedKeys => skipped;

    public EntityScheduler(
        IDesignAppBridge bridge,
        ModelsStore models,
        IModelLoader loader,
        DesignAppImportContext context,
        ModelKey hostKey,
        ILogger<EntityScheduler> logger)
    {
        this.bridge = bridge.ThrowIfNull(nameof(bridge));
        this.models = models.ThrowIfNull(nameof(models));
        this.loader = loader.ThrowIfNull(nameof(loader));
        this.context = context.ThrowIfNull(nameof(context));
        this.hostKey = hostKey;
        this.logger = logger.ThrowIfNull(nameof(logger));
        // Every entity except this one depends on the host sentinel, so nothing else is imported
        // before it.
        hostSentinelKey = new(hostKey, PersistenceModelIdHelper.SentinelEntityId);
    }

    /// <summary>
    /// Runs until every started load has completed and all work that became ready has been
    /// imported. Events are drained in full before each batch, so one batch holds everything that
    /// became ready from them. The activeLoads check comes first, so after the last completion Run
    /// returns instead of waiting on a channel that never closes.
    /// </summary>
    public async Task Run(CancellationToken cancellationToken)
    {
        using TimeMeasurement _ = new("Create in design app", logger, designAppStopwatch, false);
        StartModelLoad(hostKey, cancellationToken);
        while (activeLoads > 0 && await modelEvents.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            while (modelEvents.Reader.TryRead(out ModelEvent modelEvent))
            {
                if (modelEvent.IsLoadCompleted)
                {
                    OnModelLoadCompleted(modelEvent, cancellationToken);
                }
                else
                {
                    ScheduleEntity(new(modelEvent.Model, modelEvent.EntityId), cancellationToken);
                }
            }

            await ProcessReadyEntities(cancellationToken).ConfigureAwait(false);
        }

        MarkPendingAsSkipped();
    }

    private void OnModelLoadCompleted(ModelEvent modelEvent, CancellationToken cancellationToken)
    {
        if (modelEvent.Error is not null)
        {
            // Rethrows the load's exception with its original stack trace, which ends Run.
            ExceptionDispatchInfo.Capture(modelEvent.Error).Throw();
        }

        activeLoads--;

        // Only the host model gets a synthetic sentinel; other models simply finish.
        if (IsCrossModel(modelEvent.Model))
        {
            return;
        }

        // If the host stream held no sentinel entity, one with only an id is added to the store
        // and scheduled. This lets the works waiting on the host sentinel be released.
        EntityKey sentinelKey = new(modelEvent.Model, PersistenceModelIdHelper.SentinelEntityId);
        if (WasScheduled(sentinelKey))
        {
            return;
        }

        Api.V1.Entity sentinel = new()
        {
            EntityId = PersistenceModelIdHelper.SentinelEntityIdByteString,
        };
        models.Get(modelEvent.Model).Add(sentinel);
        ScheduleEntity(sentinelKey, cancellationToken);
    }

    private bool WasScheduled(EntityKey key)
    {
        return pending.ContainsKey(key)
            || references.ContainsKey(key)
            || failed.Contains(key)
            || skipped.ContainsKey(key);
    }

    /// <summary>
    /// Does nothing for a key that already has a state or is missing from its model's store. Host
    /// entities are always scheduled here, while entities of other models are scheduled only when
    /// needed and deferred otherwise.
    /// </summary>
    private void ScheduleEntity(EntityKey key, CancellationToken cancellationToken)
    {
        if (WasScheduled(key) || !TryGetModelEntity(key, out Api.V1.Entity entity))
        {
            return;
        }

        if (IsCrossModel(key.Model) && !IsCrossModelEntityNeeded(key, entity))
        {
            DeferCrossModelEntity(key);
            return;
        }

        ImportComponents components = ImportComponents.Parse(entity);
        ScheduledWork work = new(key, components.Kind);
        // This may start another model's load and schedule that model's deferred entities before
        // this work is stored in pending.
        AddDependencies(work, components, cancellationToken);

        pending[key] = work;
        Interlocked.Increment(ref discoveredCount);

        // Dependencies already imported are skipped. Failed or skipped ones stay missing, so this
        // work never becomes ready and ends up skipped.
        foreach (EntityKey dependency in work.Dependencies)
        {
            if (references.ContainsKey(dependency))
            {
                continue;
            }

            work.MissingDependencies.Add(dependency);

            if (!dependents.TryGetValue(dependency, out List<ScheduledWork>? waiting))
            {
                waiting = new List<ScheduledWork>();
                dependents[dependency] = waiting;
            }

            waiting.Add(work);
        }

        if (work.MissingDependencies.Count == 0)
        {
            ready.Enqueue(work);
        }

        // Scheduling a referenced entity marks it and its dependencies in that model needed, which
        // may make deferred entities needed as well, so the deferred set is checked again.
        if (IsCrossModel(key.Model))
        {
            NeedCrossModelEntity(key.Model, key.EntityId);
            foreach (EntityKey dependency in work.Dependencies)
            {
                if (dependency.Model.Equals(key.Model))
                {
                    NeedCrossModelEntity(key.Model, dependency.EntityId);
                }
            }

            ScheduleDeferredCrossModelEntities(key.Model, cancellationToken);
        }
    }

    private bool IsCrossModel(ModelKey model)
    {
        return !model.Equals(hostKey);
    }

    private void NeedCrossModelEntity(ModelKey model, Guid entityId)
    {
        if (!neededCrossModelEntityIds.TryGetValue(model, out HashSet<Guid>? entityIds))
        {
            entityIds = new HashSet<Guid>();
            neededCrossModelEntityIds[model] = entityIds;
        }

        entityIds.Add(entityId);
    }

    private void DeferCrossModelEntity(EntityKey key)
    {
        if (!deferredCrossModelEntities.TryGetValue(key.Model, out HashSet<EntityKey>? keys))
        {
            keys = new HashSet<EntityKey>();
            deferredCrossModelEntities[key.Model] = keys;
        }

        keys.Add(key);
    }

    /// <summary>
    /// Example: if entity A of a referenced model is needed, an entity B whose Member component
    /// gives A as MemberOfId is needed too, even though nothing references B directly. An empty
    /// needed set means nothing in that model is needed yet.
    /// </summary>
    private bool IsCrossModelEntityNeeded(EntityKey key, Api.V1.Entity entity)
    {
        if (!neededCrossModelEntityIds.TryGetValue(key.Model, out HashSet<Guid>? entityIds)
            || entityIds.Count == 0)
        {
            return false;
        }

        if (entityIds.Contains(key.EntityId))
        {
            return true;
        }

        ImportComponents components = ImportComponents.Parse(entity);
        return components.HasMember
            && components.MemberOfId != Guid.Empty
            && components.MemberOfId != PersistenceModelIdHelper.SentinelEntityId
            && entityIds.Contains(components.MemberOfId);
    }

    /// <summary>
    /// Repeats passes over a snapshot until a pass schedules nothing, because each scheduled entity
    /// can add needed ids that make more deferred entities needed. The snapshot keeps nested
    /// ScheduleEntity calls from changing the set during enumeration, and the Contains check skips
    /// keys those calls already removed.
    /// </summary>
    private void ScheduleDeferredCrossModelEntities(ModelKey model, CancellationToken cancellationToken)
    {
        if (!deferredCrossModelEntities.TryGetValue(model, out HashSet<EntityKey>? keys))
        {
            return;
        }

        bool scheduledNewEntity = true;
        while (scheduledNewEntity)
        {
            scheduledNewEntity = false;
            EntityKey[] deferredKeys = new EntityKey[keys.Count];
            keys.CopyTo(deferredKeys);

            foreach (EntityKey key in deferredKeys)
            {
                if (!keys.Contains(key)
                    || !TryGetModelEntity(key, out Api.V1.Entity entity)
                    || !IsCrossModelEntityNeeded(key, entity))
                {
                    continue;
                }

                keys.Remove(key);
                ScheduleEntity(key, cancellationToken);
                scheduledNewEntity = true;
            }
        }
    }

    /// <summary>
    /// Dependencies are the host sentinel, the group entity for members, bound levels, the host
    /// surface, join participants and, for instances, the instanced entity. AddDependency drops
    /// empty ids and the work's own key.
    /// </summary>
    private void AddDependencies(
        ScheduledWork work,
        ImportComponents components,
        CancellationToken cancellationToken)
    {
        ModelKey model = work.Key.Model;

        if (!work.Key.Equals(hostSentinelKey))
        {
            work.AddDependency(hostSentinelKey);
        }

        // In other models, membership in the sentinel adds no dependency, because a synthetic
        // sentinel is created only for the host model.
        if (components.HasMember
            && (!IsCrossModel(model) || components.MemberOfId != PersistenceModelIdHelper.SentinelEntityId))
        {
            work.AddDependency(new EntityKey(model, components.MemberOfId));
        }

        foreach (Guid levelId in components.LevelIds)
        {
            work.AddDependency(new EntityKey(model, levelId));
        }

        work.AddDependency(new EntityKey(model, components.HostSurfaceId));

        foreach (Guid participantId in components.JoinParticipantIds)
        {
            work.AddDependency(new EntityKey(model, participantId));
        }

        if (components.IsInstance)
        {
            AddInstanceDependency(work, components, cancellationToken);
        }
    }

    /// <summary>
    /// An instance whose model id is empty or equals this work's model id depends on a local
    /// entity. Otherwise the instanced entity, keyed by that model's id and version, becomes a
    /// needed dependency and its model's load is started. Deferred entities of that model are
    /// re-checked because the model may already be loading.
    /// </summary>
    private void AddInstanceDependency(
        ScheduledWork work,
        ImportComponents components,
        CancellationToken cancellationToken)
    {
        Guid instanceEntityId = components.InstanceEntityId;
        Guid instanceModelId = components.InstanceModelId;

        if (instanceModelId == Guid.Empty || instanceModelId == work.Key.ModelId)
        {
            work.AddDependency(new EntityKey(work.Key.Model, instanceEntityId));
            return;
        }

        if (instanceEntityId == Guid.Empty)
        {
            return;
        }

        ModelKey instanceModel = new(instanceModelId, components.InstanceModelVersion);
        work.AddDependency(new EntityKey(instanceModel, instanceEntityId));
        NeedCrossModelEntity(instanceModel, instanceEntityId);
        StartModelLoad(instanceModel, cancellationToken);
        ScheduleDeferredCrossModelEntities(instanceModel, cancellationToken);
    }

    /// <summary>
    /// Each model is loaded once. The two tasks are not awaited and report back only through the
    /// channel, ending with a completion event for the load.
    /// </summary>
    private void StartModelLoad(ModelKey key, CancellationToken cancellationToken)
    {
        if (!loading.Add(key))
        {
            return;
        }

        ModelStore modelStore = models.Get(key);
        activeLoads++;
        _ = QueueArrivingEntities(modelStore, cancellationToken);
        _ = LoadEntitiesIntoStore(modelStore, cancellationToken);
    }

    /// <summary>
    /// Any exception from watching the store is sent as a completion carrying the error, which Run
    /// then rethrows.
    /// </summary>
    private async Task QueueArrivingEntities(ModelStore modelStore, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (Api.V1.Entity entity in modelStore.Watch(cancellationToken).ConfigureAwait(false))
            {
                modelEvents.Writer.TryWrite(ModelEvent.Added(modelStore.Key, ComponentsParser.ParseGuid(entity.EntityId)));
            }

            modelEvents.Writer.TryWrite(ModelEvent.Completed(modelStore.Key, null));
        }
        catch (Exception exception)
        {
            modelEvents.Writer.TryWrite(ModelEvent.Completed(modelStore.Key, exception));
        }
    }

    /// <summary>
    /// A loader failure is passed to the store's Complete instead of being thrown, since nothing
    /// awaits this task.
    /// </summary>
    private async Task LoadEntitiesIntoStore(ModelStore modelStore, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (Api.V1.Entity entity in loader.Load(modelStore.Key, cancellationToken).ConfigureAwait(false))
            {
                modelStore.Add(entity);
            }

            modelStore.Complete(null);
        }
        catch (Exception exception)
        {
            modelStore.Complete(exception);
        }
    }

    /// <summary>
    /// Imports ready works in batches until none remain, since imports in one batch can release
    /// dependents into the next. Works whose entity is no longer in its store are dropped from
    /// pending without being recorded as imported, failed or skipped.
    /// </summary>
    private async Task ProcessReadyEntities(CancellationToken cancellationToken)
    {
        while (ready.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            List<ScheduledWork> works = new List<ScheduledWork>(ready.Count);
            List<EntityImportRequest> requests = new List<EntityImportRequest>(ready.Count);

            while (ready.Count > 0)
            {
                ScheduledWork work = ready.Dequeue();
                if (!TryGetModelEntity(work.Key, out Api.V1.Entity entity))
                {
                    pending.Remove(work.Key);
                    continue;
                }

                works.Add(work);
                requests.Add(new EntityImportRequest(work.Key, entity, work.Kind, context));
            }

            // Results line up with works by index.
            IReadOnlyList<DesignAppEntityReference?> importedReferences = await Import(requests, cancellationToken).ConfigureAwait(false);

            for (int index = 0; index < works.Count; index++)
            {
                ScheduledWork work = works[index];
                DesignAppEntityReference? reference = importedReferences[index];

                pending.Remove(work.Key);
                // The store copy is no longer kept once the entity has been imported or has
                // failed.
                RemoveModelEntity(work.Key);

                if (reference is null)
                {
                    failed.Add(work.Key);
                    continue;
                }

                RemoveMeshComponentFromEntity(reference.Entity);

                references[work.Key] = reference;
                Interlocked.Increment(ref importedCount);
                ScheduleReadyDependents(work.Key);
            }
        }
    }

    /// <summary>
    /// Any bridge failure outside cancellation becomes an all-null result, so the whole batch is
    /// marked failed. On cancellation the exception propagates.
    /// </summary>
    private async Task<IReadOnlyList<DesignAppEntityReference?>> Import(
        List<EntityImportRequest> requests,
        CancellationToken cancellationToken)
    {
        designAppStopwatch.Start();
        try
        {
            return await bridge.ImportEntities(requests, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return new DesignAppEntityReference?[requests.Count];
        }
        finally
        {
            designAppStopwatch.Stop();
        }
    }

    /// <summary>
    /// MissingDependencies.Remove returns true only the first time, so a work is enqueued once,
    /// when its last missing dependency is imported.
    /// </summary>
    private void ScheduleReadyDependents(EntityKey dependency)
    {
        if (!dependents.TryGetValue(dependency, out List<ScheduledWork>? waiting))
        {
            return;
        }

        dependents.Remove(dependency);

        foreach (ScheduledWork work in waiting)
        {
            if (work.MissingDependencies.Remove(dependency)
                && work.MissingDependencies.Count == 0)
            {
                ready.Enqueue(work);
            }
        }
    }

    /// <summary>
    /// Runs after the last load completes, so anything still pending waits on a dependency that
    /// will not be imported. HashSet order is unspecified, which makes the recorded missing
    /// dependency an arbitrary one; an empty set records the default key.
    /// </summary>
    private void MarkPendingAsSkipped()
    {
        foreach (ScheduledWork work in pending.Values)
        {
            EntityKey firstMissingDependency = default;
            foreach (EntityKey dependency in work.MissingDependencies)
            {
                firstMissingDependency = dependency;
                break;
            }

            skipped[work.Key] = firstMissingDependency;
            RemoveModelEntity(work.Key);
        }

        pending.Clear();
        dependents.Clear();
    }

    private bool TryGetModelEntity(EntityKey key, out Api.V1.Entity entity)
    {
        return models.Get(key.Model).TryGet(key.EntityId, out entity);
    }

    private void RemoveModelEntity(EntityKey key)
    {
        models.Get(key.Model).Remove(key.EntityId);
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift components not yet visited.
    /// </summary>
    private static void RemoveMeshComponentFromEntity(Api.V1.Entity entity)
    {
        for (int index = entity.Components.Count - 1; index >= 0; index--)
        {
            if (entity.Components[index].TypeTag == ComponentTypeTags.Mesh)
            {
                entity.Components.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// A load-completed event carries Guid.Empty as its entity id and an optional error; an added
    /// event never carries an error.
    /// </summary>
    private readonly struct ModelEvent
    {
        public ModelKey Model { get; }
        public Guid EntityId { get; }
        public bool IsLoadCompleted { get; }
        public Exception? Error { get; }

        private ModelEvent(ModelKey model, Guid entityId, bool isLoadCompleted, Exception? error)
        {
            Model = model;
            EntityId = entityId;
            IsLoadCompleted = isLoadCompleted;
            Error = error;
        }

        public static ModelEvent Added(ModelKey model, Guid entityId) => new(model, entityId, false, null);
        public static ModelEvent Completed(ModelKey model, Exception? error) => new(model, Guid.Empty, true, error);
    }

    /// <summary>
    /// Dependencies is fixed at scheduling. MissingDependencies starts as the subset not yet
    /// imported and shrinks as those are imported.
    /// </summary>
    private sealed class ScheduledWork
    {
        public EntityKey Key { get; }
        public EntityImportKind Kind { get; }
        public HashSet<EntityKey> Dependencies { get; } = new HashSet<EntityKey>();
        public HashSet<EntityKey> MissingDependencies { get; } = new HashSet<EntityKey>();

        public ScheduledWork(EntityKey key, EntityImportKind kind)
        {
            Key = key;
            Kind = kind;
        }

        public void AddDependency(EntityKey key)
        {
            if (key.EntityId != Guid.Empty && !key.Equals(Key))
            {
                Dependencies.Add(key);
            }
        }
    }
}
