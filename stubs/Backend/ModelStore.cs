// Stand-in for the product's backend: backend 2's models. A model is a versioned set of entities; every applied
// changeset is one version that merges the entities it carries into the model (components set by type tag, a deleted
// component or entity removed). Any version can be read back, which Query (as of a version) and GetChanges (between
// two versions) use. Guarded by BackendState.Gate.
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;

namespace Backend.StandIn;

public sealed class VersionRecord
{
    public int Version { get; init; }
    public Guid Author { get; init; }
    public DateTime CreatedAt { get; init; }

    /// <summary>The state of each entity this version touched, after the version.</summary>
    public Dictionary<Guid, Entity> Entities { get; } = new();
}

public sealed class ModelRecord
{
    public Guid Id { get; init; }
    public Guid ProjectId { get; init; }
    public List<VersionRecord> Versions { get; } = new();
    public int Version => Versions.Count == 0 ? 0 : Versions[^1].Version;

    /// <summary>Completed when a new version arrives, for GetChanges callers that wait.</summary>
    public TaskCompletionSource Changed { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Each entity's state as of a version (deleted ones included), with the version that last touched it.</summary>
    public Dictionary<Guid, (Entity Entity, VersionRecord Version)> StateAt(int version)
    {
        var state = new Dictionary<Guid, (Entity, VersionRecord)>();
        foreach (var record in Versions.TakeWhile(v => v.Version <= version))
        {
            foreach (var (id, entity) in record.Entities)
            {
                state[id] = (entity, record);
            }
        }

        return state;
    }
}

public sealed class ModelStore
{
    public Dictionary<Guid, ModelRecord> Models { get; } = new();

    public static Guid ToGuid(ByteString bytes) => bytes.Length == 16 ? new Guid(bytes.Span, bigEndian: true) : Guid.Empty;

    public static ByteString ToBytes(Guid id) => ByteString.CopyFrom(id.ToByteArray(bigEndian: true));

    /// <summary>Merges a change into an entity's previous state; null means the entity did not exist.</summary>
    public static Entity Merge(Entity? previous, Entity change)
    {
        if (change.Deleted != null)
        {
            return new Entity { EntityId = change.EntityId, Deleted = new Empty() };
        }

        var merged = new Entity { EntityId = change.EntityId };
        var components = new SortedDictionary<int, Component>();
        if (previous is { Deleted: null })
        {
            foreach (var component in previous.Components)
            {
                components[component.TypeTag] = component;
            }
        }

        foreach (var component in change.Components)
        {
            if (component.Deleted != null)
            {
                components.Remove(component.TypeTag);
            }
            else
            {
                components[component.TypeTag] = component.Clone();
            }
        }

        merged.Components.Add(components.Values);
        return merged;
    }

    /// <summary>Applies a changeset. Returns the new version, or the entities that changed since
    /// <paramref name="maxKnownVersion"/> when the changeset touches any of them.</summary>
    public (int Version, List<Guid> Conflicts) Apply(ModelRecord model, int maxKnownVersion, IEnumerable<Entity> changes,
        IEnumerable<Entity> derivedChanges, Guid author)
    {
        var changeList = changes.ToList();
        var derivedList = derivedChanges.ToList();
        var touchedAfter = model.Versions.Where(v => v.Version > maxKnownVersion).SelectMany(v => v.Entities.Keys).ToHashSet();
        var conflicts = changeList.Concat(derivedList).Select(e => ToGuid(e.EntityId)).Where(touchedAfter.Contains).Distinct().ToList();
        if (conflicts.Count > 0)
        {
            return (model.Version, conflicts);
        }

        var current = model.StateAt(model.Version);
        var record = new VersionRecord
        {
            Version = model.Version + 1,
            Author = author,
            CreatedAt = DateTime.UtcNow,
        };
        foreach (var change in changeList.Concat(derivedList))
        {
            var id = ToGuid(change.EntityId);
            var previous = record.Entities.TryGetValue(id, out var pending) ? pending
                : current.TryGetValue(id, out var known) ? known.Entity : null;
            record.Entities[id] = Merge(previous, change);
        }

        model.Versions.Add(record);
        var changed = model.Changed;
        model.Changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        changed.TrySetResult();
        return (record.Version, []);
    }

    public static bool Matches(Entity entity, ICollection<int> whereAll, ICollection<int> whereAny, ICollection<int>? whereNone = null)
    {
        var tags = entity.Components.Select(c => c.TypeTag).ToHashSet();
        return whereAll.All(tags.Contains)
               && (whereAny.Count == 0 || whereAny.Any(tags.Contains))
               && (whereNone == null || !whereNone.Any(tags.Contains));
    }

    /// <summary>The entity with only the selected components (all when none are selected).</summary>
    public static Entity Select(Entity entity, ICollection<int> select)
    {
        if (select.Count == 0)
        {
            return entity;
        }

        var selected = new Entity { EntityId = entity.EntityId };
        selected.Components.Add(entity.Components.Where(c => select.Contains(c.TypeTag)));
        return selected;
    }

    public static Timestamp Time(DateTime time) => Timestamp.FromDateTime(DateTime.SpecifyKind(time, DateTimeKind.Utc));
}
