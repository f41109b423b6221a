using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Import;

/// <summary>
/// Abstract type to use as a pointer to a host object in a design app such as Revit.
/// The type-specific object is stored in the below dictionary.
/// </summary>
public abstract class DesignAppEntityReference
{
	public Api.V1.Entity Entity { get; }

	protected DesignAppEntityReference(Api.V1.Entity entity)
	{
		Entity = entity.ThrowIfNull();
	}
}

/// <summary>
/// Per-import state shared by all entity requests of one import.
/// </summary>
public class DesignAppImportContext
{
	// The following sets are accessed from the Revit document worker task.
	// Can just keep a non-concurrent collection because they're single-reader/single-writer.
	//
	// Still want to avoid doing UI work during the import, so UI elements are not created on the worker task.
	//
	// Keep track of which ModelLevels and 3D assets we're importing (we have per-label controls), so we can perform application type-specific
	// tasks once to import all entities of a certain type.
	public ISet<Guid> ImportedLevelIds { get; } = new HashSet<Guid>();
	/// <summary>
	/// Because these are sets, adding an id that is already present is a no-op. That lets
	/// type-specific work run once per level or asset.
	/// </summary>
	public ISet<Guid> ImportedAssetIds { get; } = new HashSet<Guid>();

	// The following is a mapping from our ModelEntityId to any objects which are baked into a host document and need to be reused across entities, so each
	// parent concept can take the reference and parent that import type object. Since imported entities are modified in parent/child dependence order,
	// will differentiate levels and 3D levels in Model generation.
	public IDictionary<Guid, DesignAppEntityReference> HostObjects { get; } = new Dictionary<Guid, DesignAppEntityReference>();
}

public sealed class EntityImportRequest
{
	public EntityKey Key { get; }
	public Guid ModelId => Key.ModelId;
	public Api.V1.Entity Entity { get; }
	public EntityImportKind Kind { get;  }
	public DesignAppImportContext Context { get; }
	
	/// <summary>
	/// The entity and context must not be null. The key is a struct and needs no such check.
	/// </summary>
	public EntityImportRequest(EntityKey key, Api.V1.Entity entity, EntityImportKind kind, DesignAppImportContext context)
	{
		Key = key;
		Entity = entity.ThrowIfNull();
		Kind = kind;
		Context = context.ThrowIfNull();
	}
}

/// <summary>
/// Two keys are equal only when both the model key and the entity id match. The same entity id
/// under different models gives distinct keys.
/// </summary>
public readonly struct EntityKey(ModelKey model, Guid entityId) : IEquatable<EntityKey>
{
	public ModelKey Model { get; } = model;

	public Guid ModelId => Model.ModelId;

	public Guid EntityId { get; } = entityId;

	public bool Equals(EntityKey other) => Model.Equals(other.Model) && EntityId == other.EntityId;
	public override bool Equals(object? obj) => obj is EntityKey other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(Model, EntityId);
	public override string ToString() => $"{Model}/{EntityId}";
	public static bool operator ==(EntityKey left, EntityKey right) => left.Equals(right);
	public static bool operator !=(EntityKey left, EntityKey right) => !(left == right);
}
