/*
 * Value identity of an entity within one model key. Equality and hashing combine the model key and
 * the entity id, so the same entity id under two different model keys counts as two separate
 * entries. The scheduler uses it as the key of all its dictionaries and sets, and ToString yields
 * "model/entity".
 */
namespace Zalsavex.Plugin.Core.Import
{
    public readonly struct EntityKey : System.IEquatable<EntityKey>
    {
        public ModelKey Model { get; }
        public System.Guid ModelId => Model.ModelId;
        public System.Guid EntityId { get; }

        public EntityKey(ModelKey model, System.Guid entityId)
        {
            Model = model;
            EntityId = entityId;
        }

        public bool Equals(EntityKey other) => Model.Equals(other.Model) && EntityId == other.EntityId;

        public override bool Equals(object obj) => obj is EntityKey key && Equals(key);

        public override int GetHashCode() => System.HashCode.Combine(Model, EntityId);

        public override string ToString() => $"{Model}/{EntityId}";

        public static bool operator ==(EntityKey left, EntityKey right) => left.Equals(right);
        public static bool operator !=(EntityKey left, EntityKey right) => !(left == right);
    }
}
