/*
 * Represents deleted objects in two forms. AlmetiaDeletedObject is identified by its Guid, while
 * ExternalDeletedObject is identified by an external id and the system it came from. Both use the
 * shared object equality and hash helpers.
 */
using System;
using System.Collections.Generic;

namespace Almetia.Core.Model
{
    public sealed class AlmetiaDeletedObject : AAlmetiaObjectBase, IDeletedObject, IKnownAlmetiaObject
    {
        /// <summary>
        /// Stored as a raw number rather than AlmetiaObjectType.
        /// </summary>
        public uint? DeletedAlmetiaObjectType { get; set; }

        public Guid ObjectId { get; set; }

        public Guid? ParentObjectId { get; set; }

        public override bool Equals(object obj)
        {
            return this.AlmetiaObjectEquals(obj);
        }

        public override int GetHashCode()
        {
            return this.AlmetiaObjectGetHashCode();
        }

        public IKnownAlmetiaObject Copy(IIdMapper mapper, IKnownAlmetiaObject template = null)
        {
            // Deleted objects are never copied; every call throws NotSupportedException.
            throw new NotSupportedException();
        }
    }

    public sealed class ExternalDeletedObject : AAlmetiaObjectBase, IDeletedObject, IExternalObject
    {
        public ExternalDeletedObject(string sourceId, ExternalIdType sourceSystem, IEnumerable<SourceTagsType> sourceTags = null)
        {
            // An id that is null, empty or only whitespace is rejected before any property is set.
            if(string.IsNullOrWhiteSpace(sourceId))
            {
                throw new ArgumentException("SourceId cannot be null or empty", nameof(sourceId));
            }

            ExternalId = sourceId;
            ExternalIdType = sourceSystem;
            // The source properties are built from the same id and system, so they match
            // ExternalId and ExternalIdType at construction.
            SourceProperties = new SourceProperties(sourceId, sourceSystem, sourceTags);
        }
        public Guid? ParentObjectId { get; set; }

        public string ExternalId { get; set; }

        public ExternalIdType ExternalIdType { get; set; }

        public override bool Equals(object obj)
        {
            return this.AlmetiaObjectEquals(obj);
        }

        public override int GetHashCode()
        {
            return this.AlmetiaObjectGetHashCode();
        }
    }
}
