/*
 * Imports a host model's entities into the design app in dependency order, along with the entities
 * of other models they instantiate. Every model load starts two background tasks: one copies
 * loader output into the model's store, and the other turns the store's Watch stream into events
 * on a single channel. Run is that channel's only reader. It schedules each arriving entity with
 * the keys it depends on and sends batches whose dependencies are all imported to the bridge. Each
 * entity depends on the host's sentinel root, which is only scheduled once the host load
 * completes. Work still waiting when every load has ended is recorded as skipped.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Diagnostics;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Utilities;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Import
{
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
        /// Counts started loads whose completion event has not yet been handled. StartModelLoad
        /// increments it and OnModelLoadCompleted decrements it, and both are reached only from
        /// Run.
        /// </summary>
        private int activeLoads;
        private int discoveredCount;
        private int importedCount;

        /// <summary>
        /// Run increments these counters with Interlocked and they are read with Volatile.Read, so
        /// progress can be polled while Run is in flight.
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
            // Every entity except this one receives this key as a dependency, so the host root
            // must import before anything else.
            hostSentinelKey = new EntityKey(hostKey, PersistenceModelIdHelper.SentinelEntityId);
        }

        /// <summary>
        /// Accumulates only the time spent inside bridge.ImportEntities, summed over all batches;
        /// it is passed to the TimeMeasurement in Run.
        /// </summary>
        private readonly Stopwatch designAppStopwatch = new Stopwatch();
        /// <summary>
        /// For each foreign model, the entity ids that scheduled entities point at; only these ids
        /// and their members get scheduled from that model.
        /// </summary>
        private readonly Dictionary<ModelKey, HashSet<System.Guid>> neededCrossModelEntityIds = new Dictionary<ModelKey, HashSet<System.Guid>>();
        /// <summary>
        /// Foreign-model entities that arrived before anything needed them; they are re-checked
        /// whenever the needed ids of their model grow.
        /// </summary>
        private readonly Dictionary<ModelKey, HashSet<EntityKey>> deferredCrossModelEntities = new Dictionary<ModelKey, HashSet<EntityKey>>();
        /// <summary>
        /// Work that is scheduled but not yet imported, whether it is still blocked or already
        /// queued in ready.
        /// </summary>
        private readonly Dictionary<EntityKey, ScheduledWork> pending = new Dictionary<EntityKey, ScheduledWork>();
        /// <summary>
        /// Reverse index from each not-yet-imported dependency to the work items blocked on it.
        /// </summary>
        private readonly Dictionary<EntityKey, List<ScheduledWork>> dependents = new Dictionary<EntityKey, List<ScheduledWork>>();
        private readonly Dictionary<EntityKey, DesignAppEntityReference> references = new Dictionary<EntityKey, DesignAppEntityReference>();
        private readonly HashSet<EntityKey> failed = new HashSet<EntityKey>();
        /// <summary>
        /// Maps each entity left unimported at the end to one dependency it was still waiting for.
        /// </summary>
        private readonly Dictionary<EntityKey, EntityKey> skipped = new Dictionary<EntityKey, EntityKey>();
        /// <summary>
        /// Model keys with a started load, so each model key is loaded at most once per scheduler.
        /// </summary>
        private readonly HashSet<ModelKey> loading = new HashSet<ModelKey>();
        /// <summary>
        /// Work whose dependencies are all imported, drained in batches by ProcessReadyEntities.
        /// </summary>
        private readonly Queue<ScheduledWork> ready = new Queue<ScheduledWork>();
        /// <summary>
        /// The channel is never completed. The load tasks write to it with TryWrite and Run is the
        /// only reader, which matches SingleReader and SingleWriter=false.
        /// </summary>
        private readonly Channel<ModelEvent> modelEvents = Channel.CreateUnbounded<ModelEvent>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
        });

        public async Task Run(CancellationToken cancellationToken)
        {
            using var timeMeasurement = new TimeMeasurement("Create in design app", logger, designAppStopwatch);

            StartModelLoad(hostKey, cancellationToken);

            // activeLoads is checked before each wait because the channel never completes; once
            // the last completion event is handled, the loop ends instead of waiting forever.
            while (activeLoads > 0 && await modelEvents.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Draining every queued event first means a single ProcessReadyEntities pass sees
                // all entities that have arrived so far.
                while (modelEvents.Reader.TryRead(out var modelEvent))
                {
                    if (modelEvent.IsLoadCompleted)
                    {
                        OnModelLoadCompleted(modelEvent, cancellationToken);
                        continue;
                    }

                    ScheduleEntity(new EntityKey(modelEvent.Model, modelEvent.EntityId), cancellationToken);
                }

                // Importing can release dependents, and ProcessReadyEntities keeps importing until
                // nothing is ready.
                await ProcessReadyEntities(cancellationToken).ConfigureAwait(false);
            }

            // This is reached only on normal exit; cancellation or a load error propagates out and
            // leaves pending untouched.
            MarkPendingAsSkipped();
        }

        private void OnModelLoadCompleted(ModelEvent modelEvent, CancellationToken cancellationToken)
        {
            // A failed load aborts the whole run. The captured exception is rethrown with its
            // original stack before activeLoads is decremented.
            if (modelEvent.Error is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(modelEvent.Error).Throw();
            }

            activeLoads--;

            // Foreign models never get a sentinel; their entities depend on the host sentinel
            // instead.
            if (IsCrossModel(modelEvent.Model))
            {
                return;
            }

            // Here the model is the host, so this local equals the hostSentinelKey field. If the
            // loader already delivered an entity with the sentinel id, that entity is used.
            // Otherwise a bare entity carrying only the sentinel id is added to the store, because
            // ScheduleEntity ignores keys it cannot find there.
            var hostSentinelKey = new EntityKey(modelEvent.Model, PersistenceModelIdHelper.SentinelEntityId);
            if (WasScheduled(hostSentinelKey))
            {
                return;
            }

            var hostSentinel = new Zalsavex.Api.V1.Entity
            {
                EntityId = PersistenceModelIdHelper.SentinelEntityIdByteString,
            };
            models.Get(modelEvent.Model).Add(hostSentinel);
            ScheduleEntity(hostSentinelKey, cancellationToken);
        }

        private bool WasScheduled(EntityKey key)
        {
            // A key found in any of these four collections is not scheduled again, so repeated
            // events for a tracked entity do nothing.
            return pending.ContainsKey(key) || references.ContainsKey(key) || failed.Contains(key) || skipped.ContainsKey(key);
        }
        
        private void ScheduleEntity(EntityKey key, CancellationToken cancellationToken)
        {
            // Keys absent from the model store are ignored; they are tried again only if a later
            // event names them.
            if (WasScheduled(key) || !TryGetModelEntity(key, out var entity))
            {
                return;
            }

            // A foreign entity that nothing needs yet is parked in deferredCrossModelEntities
            // rather than dropped.
            if (IsCrossModel(key.Model) && !IsCrossModelEntityNeeded(key, entity))
            {
                DeferCrossModelEntity(key);
                return;
            }

            var components = ImportComponents.Parse(entity);
            var work = new ScheduledWork(key, components.Kind);
            // Example: a host entity with member-of M and base level L gets the dependencies {host
            // sentinel, M, L}. If L is already in references, only the sentinel and M are missing,
            // and the work is listed in dependents under both keys.
            AddDependencies(work, components, cancellationToken);
            pending[key] = work;
            Interlocked.Increment(ref discoveredCount);

            // A dependency that never arrives or fails to import keeps this work pending until
            // MarkPendingAsSkipped.
            foreach (var dependency in work.Dependencies)
            {
                if (references.ContainsKey(dependency))
                {
                    continue;
                }

                work.MissingDependencies.Add(dependency);
                if (!dependents.TryGetValue(dependency, out var workDependents))
                {
                    workDependents = new List<ScheduledWork>();
                    dependents[dependency] = workDependents;
                }

                workDependents.Add(work);
            }

            // Work with missing dependencies is queued later by ScheduleReadyDependents.
            if (work.MissingDependencies.Count == 0)
            {
                ready.Enqueue(work);
            }

            // Scheduling a foreign entity marks it and its same-model dependencies as needed. It
            // then re-checks that model's deferred entities, which may now qualify by id or by
            // member-of.
            if (IsCrossModel(key.Model))
            {
                NeedCrossModelEntity(key.Model, key.EntityId);
                foreach (var dependency in work.Dependencies)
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
            // Any model key other than the host key counts as foreign.
            return !model.Equals(hostKey);
        }

        private void NeedCrossModelEntity(ModelKey model, System.Guid entityId)
        {
            if (!neededCrossModelEntityIds.TryGetValue(model, out var entityIds))
            {
                entityIds = new HashSet<System.Guid>();
                neededCrossModelEntityIds[model] = entityIds;
            }

            entityIds.Add(entityId);
        }

        private void DeferCrossModelEntity(EntityKey key)
        {
            if (!deferredCrossModelEntities.TryGetValue(key.Model, out var entities))
            {
                entities = new HashSet<EntityKey>();
                deferredCrossModelEntities[key.Model] = entities;
            }

            entities.Add(key);
        }

        private bool IsCrossModelEntityNeeded(EntityKey key, Zalsavex.Api.V1.Entity entity)
        {
            // An entity is needed if its own id was requested, or if its member-of points at a
            // requested id, which pulls in the members of needed entities. A model with no needed
            // ids defers everything, and empty or sentinel member-of ids never qualify.
            if (!neededCrossModelEntityIds.TryGetValue(key.Model, out var neededIds) || neededIds.Count == 0)
            {
                return false;
            }

            if (neededIds.Contains(key.EntityId))
            {
                return true;
            }

            var components = ImportComponents.Parse(entity);
            return components.HasMember
                && components.MemberOfId != System.Guid.Empty
                && components.MemberOfId != PersistenceModelIdHelper.SentinelEntityId
                && neededIds.Contains(components.MemberOfId);
        }

        private void ScheduleDeferredCrossModelEntities(ModelKey model, CancellationToken cancellationToken)
        {
            if (!deferredCrossModelEntities.TryGetValue(model, out var entities))
            {
                return;
            }

            // The loop repeats until a full pass schedules nothing, because each ScheduleEntity
            // call can add needed ids that make an entity passed over earlier in the pass qualify.
            var scheduled = true;
            while (scheduled)
            {
                scheduled = false;
                // The loop iterates over a snapshot because nested ScheduleEntity calls re-enter
                // this method and remove entries from the same set; the Contains check skips
                // entries already taken that way.
                var deferredEntities = new EntityKey[entities.Count];
                entities.CopyTo(deferredEntities);

                foreach (var key in deferredEntities)
                {
                    // Entities missing from the store stay deferred.
                    if (!entities.Contains(key) || !TryGetModelEntity(key, out var entity))
                    {
                        continue;
                    }

                    if (!IsCrossModelEntityNeeded(key, entity))
                    {
                        continue;
                    }

                    // The key is removed before scheduling so the nested call cannot pick it up
                    // again.
                    entities.Remove(key);
                    ScheduleEntity(key, cancellationToken);
                    scheduled = true;
                }
            }
        }

        private void AddDependencies(ScheduledWork work, ImportComponents components, CancellationToken cancellationToken)
        {
            var model = work.Key.Model;
            if (!work.Key.Equals(hostSentinelKey))
            {
                work.AddDependency(hostSentinelKey);
            }

            if (components.HasMember)
            {
                // A foreign entity whose member-of is the sentinel gets no member dependency,
                // because no sentinel is ever scheduled for a foreign model and the entity would
                // wait forever. In the host model that key equals hostSentinelKey, and the HashSet
                // keeps a single copy.
                var hasSentinelMemberOf = IsCrossModel(model) && components.MemberOfId == PersistenceModelIdHelper.SentinelEntityId;
                if (!hasSentinelMemberOf)
                {
                    work.AddDependency(new EntityKey(model, components.MemberOfId));
                }
            }

            // Level, host surface and join ids are resolved within the entity's own model.
            // GetEntityId turns references into other models into Guid.Empty, and AddDependency
            // drops those.
            foreach (var levelId in components.LevelIds)
            {
                work.AddDependency(new EntityKey(model, levelId));
            }

            work.AddDependency(new EntityKey(model, components.HostSurfaceId));

            foreach (var participantId in components.JoinParticipantIds)
            {
                work.AddDependency(new EntityKey(model, participantId));
            }

            if (components.IsInstance)
            {
                AddInstanceDependency(work, components, cancellationToken);
            }
        }

        private void AddInstanceDependency(ScheduledWork work, ImportComponents components, CancellationToken cancellationToken)
        {
            var entityId = components.InstanceEntityId;
            var modelId  = components.InstanceModelId;

            // An empty instance model id, or the work's own model id (compared by id only, not by
            // version), places the target in the work's own model key.
            if (modelId == System.Guid.Empty || modelId == work.Key.ModelId)
            {
                work.AddDependency(new EntityKey(work.Key.Model, entityId));
                return;
            }

            // A foreign model with no entity id adds no dependency and starts no load.
            if (entityId == System.Guid.Empty)
            {
                return;
            }

            var target = new ModelKey(modelId, components.InstanceModelVersion);
            work.AddDependency(new EntityKey(target, entityId));

            // The target is marked as needed before its load starts. Deferred entities are then
            // re-checked, because the target may already have arrived and been parked.
            NeedCrossModelEntity(target, entityId);
            StartModelLoad(target, cancellationToken);
            ScheduleDeferredCrossModelEntities(target, cancellationToken);
        }

        private void StartModelLoad(ModelKey key, CancellationToken cancellationToken)
        {
            // HashSet.Add returns false for a model that is already loading, so each model key
            // starts at most one pair of tasks.
            if (!loading.Add(key))
            {
                return;
            }

            var modelStore = models.Get(key);
            activeLoads++;
            // Both tasks are fire-and-forget and each catches its own exceptions. Only the Watch
            // task reports completion, so activeLoads drops when the watch stream ends or throws.
            _ = QueueArrivingEntities(modelStore, cancellationToken);
            _ = LoadEntitiesIntoStore(modelStore, cancellationToken);
        }

        private async Task QueueArrivingEntities(ModelStore modelStore, CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var entity in modelStore.Watch(cancellationToken).ConfigureAwait(false))
                {
                    // Only the id travels through the channel; Run looks the entity up in the
                    // store again when it schedules it.
                    modelEvents.Writer.TryWrite(ModelEvent.Added(modelStore.Key, ComponentsParser.ParseGuid(entity.EntityId)));
                }

                modelEvents.Writer.TryWrite(ModelEvent.Completed(modelStore.Key, null));
            }
            catch (System.Exception ex)
            {
                // Any failure, cancellation included, becomes a completion event carrying the
                // exception, which OnModelLoadCompleted rethrows inside Run.
                modelEvents.Writer.TryWrite(ModelEvent.Completed(modelStore.Key, ex));
            }
        }

        private async Task LoadEntitiesIntoStore(ModelStore modelStore, CancellationToken cancellationToken)
        {
            try
            {
                await foreach (var entity in loader.Load(modelStore.Key, cancellationToken).ConfigureAwait(false))
                {
                    modelStore.Add(entity);
                }

                modelStore.Complete();
            }
            catch (System.Exception ex)
            {
                // A loader failure is handed to the store rather than written to the channel.
                modelStore.Complete(ex);
            }
        }

        private async Task ProcessReadyEntities(CancellationToken cancellationToken)
        {
            // The outer loop repeats because importing a batch can enqueue dependents into ready.
            while (ready.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var works = new List<ScheduledWork>(ready.Count);
                var requests = new List<EntityImportRequest>(ready.Count);
                while (ready.Count > 0)
                {
                    var work = ready.Dequeue();
                    // An entity no longer in the store is dropped from pending without being
                    // marked failed or skipped, so any work waiting on it ends up skipped.
                    if (!TryGetModelEntity(work.Key, out var entity))
                    {
                        pending.Remove(work.Key);
                        continue;
                    }

                    works.Add(work);
                    requests.Add(new EntityImportRequest(work.Key, entity, work.Kind, context));
                }

                // One bridge call is made per batch, and results are read by index: the i-th
                // result belongs to works[i].
                var imported = await Import(requests, cancellationToken).ConfigureAwait(false);

                for (int i = 0; i < works.Count; i++)
                {
                    var work = works[i];
                    var reference = imported[i];
                    pending.Remove(work.Key);
                    // The store copy is removed after the attempt, whether it succeeded or failed.
                    RemoveModelEntity(work.Key);

                    // A null result marks failure. Work depending on this key is never released
                    // and ends up skipped, possibly with this key recorded as its missing
                    // dependency.
                    if (reference is null)
                    {
                        failed.Add(work.Key);
                    }
                    else
                    {
                        // Mesh components are stripped from the returned entity before the
                        // reference is kept.
                        RemoveMeshComponentFromEntity(reference.Entity);
                        references[work.Key] = reference;
                        Interlocked.Increment(ref importedCount);
                        ScheduleReadyDependents(work.Key);
                    }
                }
            }
        }

        private async Task<IReadOnlyList<DesignAppEntityReference>> Import(List<EntityImportRequest> requests, CancellationToken cancellationToken)
        {
            // Starting and stopping the stopwatch around each call makes it sum bridge time only.
            designAppStopwatch.Start();
            try
            {
                return await bridge.ImportEntities(requests, cancellationToken).ConfigureAwait(false);
            }
            catch (System.Exception) when (!cancellationToken.IsCancellationRequested)
            {
                return new DesignAppEntityReference[requests.Count];
            }
            finally
            {
                designAppStopwatch.Stop();
            }
        }

        private void ScheduleReadyDependents(EntityKey dependency)
        {
            if (!dependents.TryGetValue(dependency, out var workDependents))
            {
                return;
            }

            // The entry can be removed because this dependency is now in references, and
            // ScheduleEntity registers nothing under imported keys.
            dependents.Remove(dependency);
            foreach (var dependentWork in workDependents)
            {
                // A work item is queued exactly when its last missing dependency clears.
                if (dependentWork.MissingDependencies.Remove(dependency) && dependentWork.MissingDependencies.Count == 0)
                {
                    ready.Enqueue(dependentWork);
                }
            }
        }

        private void MarkPendingAsSkipped()
        {
            foreach (var work in pending.Values)
            {
                // MissingDependencies is a HashSet, so "first" means whichever element enumeration
                // yields first; an empty set leaves default(EntityKey).
                var firstMissingDependency = default(EntityKey);
                foreach (var dependency in work.MissingDependencies)
                {
                    firstMissingDependency = dependency;
                    break;
                }

                skipped[work.Key] = firstMissingDependency;
                // The store copy of each skipped entity is dropped, just as for imported and
                // failed ones.
                RemoveModelEntity(work.Key);
            }

            pending.Clear();
            dependents.Clear();
        }
        
        private bool TryGetModelEntity(EntityKey key, out Zalsavex.Api.V1.Entity entity)
        {
            return models.Get(key.Model).TryGet(key.EntityId, out entity);
        }

        private void RemoveModelEntity(EntityKey key)
        {
            models.Get(key.Model).Remove(key.EntityId);
        }

        /// <summary>
        /// Channel message carrying either an entity id that appeared in a model's store, or that
        /// model's completion with an optional error; completion events use Guid.Empty as their id.
        /// </summary>
        private readonly struct ModelEvent
        {
            public ModelKey Model { get; }
            public System.Guid EntityId { get; }
            public bool IsLoadCompleted { get; }
            public System.Exception Error { get; }

            private ModelEvent(
                ModelKey model,
                System.Guid entityId,
                bool isLoadCompleted,
                System.Exception error)
            {
                Model = model;
                EntityId = entityId;
                IsLoadCompleted = isLoadCompleted;
                Error = error;
            }

            public static ModelEvent Added(ModelKey model, System.Guid entityId) =>
                new ModelEvent(model, entityId, false, null);

            public static ModelEvent Completed(ModelKey model, System.Exception error) =>
                new ModelEvent(model, System.Guid.Empty, true, error);
        }
        
        /// <summary>
        /// Dependencies is fixed once scheduling finishes. MissingDependencies starts as the subset
        /// not yet imported and shrinks as ScheduleReadyDependents clears keys.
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
                // Empty ids come from absent references, and a self-dependency could never be
                // satisfied, so both are ignored.
                if (key.EntityId == System.Guid.Empty || key.Equals(Key))
                {
                    return;
                }

                Dependencies.Add(key);
            }
        }

        private static void RemoveMeshComponentFromEntity(Zalsavex.Api.V1.Entity entity)
        {
            // Walking backwards keeps RemoveAt from shifting entries not yet visited.
            for (var i = entity.Components.Count - 1; i >= 0; i--)
            {
                if (entity.Components[i].TypeTag == ComponentTypeTags.Mesh)
                {
                    entity.Components.RemoveAt(i);
                }
            }
        }
    }
}
