/*
 * Immutable bundle the scheduler hands to the design-app bridge for one entity: its key, the
 * entity from the model store, the kind chosen by ImportComponents and the shared context. ModelId
 * only forwards from the key.
 */
namespace Zalsavex.Plugin.Core.Import
{
    public sealed class EntityImportRequest
    {
        public EntityKey Key { get; }
        public System.Guid ModelId => Key.ModelId;
        public Zalsavex.Api.V1.Entity Entity { get; }
        public EntityImportKind Kind { get; }
        public DesignAppImportContext Context { get; }

        public EntityImportRequest(
            EntityKey key,
            Zalsavex.Api.V1.Entity entity,
            EntityImportKind kind,
            DesignAppImportContext context)
        {
            Key = key;
            Entity = entity.ThrowIfNull(nameof(entity));
            Kind = kind;
            Context = context.ThrowIfNull(nameof(context));
        }
    }
}
