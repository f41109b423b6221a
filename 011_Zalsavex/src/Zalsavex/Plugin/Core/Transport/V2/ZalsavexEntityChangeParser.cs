/*
 * Turns one API Entity into a DomainObject for a model and returns null when no usable id exists.
 * A deleted entity with no components becomes a bare tombstone holding only its id and the Deleted
 * state. Any other entity is parsed, converted, and then forced to Deleted if it was marked
 * deleted.
 */
using System;
using Google.Protobuf;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport.V2
{
    internal static class ZalsavexEntityChangeParser
    {
        public static DomainObject ToDomainObject(Zalsavex.Api.V1.Entity entity, Guid modelId)
        {
            // Skip entities with no ID
            if (entity.EntityId == null || entity.EntityId.IsEmpty)
            {
                return null;
            }

            // Deletion is signalled by the Deleted message being present, not by its contents.
            var deleted = entity.Deleted != null;

            // Lightweight tombstone path: only entity_id + deleted.
            if (deleted && entity.Components.Count == 0)
            {
                // The id bytes are read as a big-endian Guid; a result of Guid.Empty is rejected
                // in the same way as a missing id.
                var tombstoneId = GuidSerializationHelper.FromBigEndianBytes(entity.EntityId);
                if (tombstoneId == Guid.Empty)
                {
                    return null;
                }

                return new DomainObject
                {
                    ObjectId = tombstoneId,
                    State = DomainObjectState.Deleted,
                };
            }

            var parsed = ComponentsParser.Parse(entity);
            var domainObject = EntityToDomainConverter.ToDomain(entity, parsed, modelId);

            if (domainObject.ObjectId == Guid.Empty)
            {
                return null;
            }

            // This runs after conversion, so it overrides any State the converter set.
            if (deleted)
            {
                domainObject.State = DomainObjectState.Deleted;
            }

            return domainObject;
        }

        public static bool IsPluginOwned(DomainObject domainObject)
        {
            // The null-conditional operators make a null ExternalProperties count as not owned
            // instead of throwing.
            return domainObject.ExternalProperties?.RevitObjectBase != null
                   || domainObject.ExternalProperties?.RhinoObjectBase != null;
        }
    }
}
