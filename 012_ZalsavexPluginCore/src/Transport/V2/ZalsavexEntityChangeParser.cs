using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;
using System;

namespace Zalsavex.Plugin.Core.Transport.V2;

internal static class ZalsavexEntityChangeParser
{
    public static DomainObject? ToDomainObject(Entity entity, Guid modelId)
    {
        // Entities without an id cannot be matched to a domain object, so they are dropped rather
        // than converted.
        if (entity.EntityId == null || entity.EntityId.IsEmpty)
        {
            return null;
        }

        // A deleted entity without components becomes a bare removed object; a deleted
        // entity with components is converted normally and then marked as removed.
        bool isRemoval = entity.Deleted != null;
        // A deletion that carries no components has nothing to convert, so only the id is kept and
        // the state is set to Deleted.
        if (isRemoval && entity.Components.Count == 0)
        {
            var entityId = GuidSerializationHelper.FromBigEndianBytes(entity.EntityId);
            // Ids that decode to Guid.Empty are treated as unusable, the same as a missing id.
            if (entityId == Guid.Empty)
            {
                return null;
            }

            return new DomainObject
            {
                ObjectId = entityId,
                State = DomainObjectState.Deleted
            };
        }

        var components = ComponentsParser.Parse(entity);
        var converted = EntityToDomainConverter.ToDomain(entity, components, modelId);
        if (converted.ObjectId == Guid.Empty)
        {
            return null;
        }

        // Removal is applied after conversion so the converter's own state is overridden.
        if (isRemoval)
        {
            converted.State = DomainObjectState.Deleted;
        }

        return converted;
    }

    public static bool IsPluginOwned(DomainObject domainObject)
    {
        // An object counts as plugin-owned when either host-specific base is present; null
        // external properties mean not owned.
        return domainObject.ExternalProperties?.RevitObjectBase is not null
            || domainObject.ExternalProperties?.RhinoObjectBase is not null;
    }
}
