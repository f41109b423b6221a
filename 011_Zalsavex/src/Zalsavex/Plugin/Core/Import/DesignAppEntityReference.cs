/*
 * Base type for the result the design app returns for each imported entity; it carries the entity
 * it was built from.
 */
namespace Zalsavex.Plugin.Core.Import
{
    public abstract class DesignAppEntityReference
    {
        public Zalsavex.Api.V1.Entity Entity { get; }

        protected DesignAppEntityReference(Zalsavex.Api.V1.Entity entity)
        {
            Entity = entity.ThrowIfNull(nameof(entity));
        }
    }
}
