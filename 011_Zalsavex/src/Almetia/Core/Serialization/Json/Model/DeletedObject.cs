/*
 * Tombstone record sent in place of an object that was removed. It carries the same identity,
 * parent, ordering and audit fields as live objects, so a reader can locate the removed object by
 * AlmetiaObjectId or ExternalId and find its parent by ParentObjectId. Unlike Board, Frame or
 * View, it has no representations, thumbnail or bounding box.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model.External;


namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// Tombstone for a removed object; its own type code is Delete, so the removed object's type
    /// goes in DeletedAlmetiaObjectType.
    /// </summary>
    public sealed class DeletedObject : IAlmetiaObject
    {
        public uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.Delete;

        /// <summary>
        /// Nullable, so a tombstone may arrive without the removed object's type.
        /// </summary>
        public uint? DeletedAlmetiaObjectType { get; set; }
        public Guid? ParentObjectId { get; set;}
        public double? ChildOrder { get; set; }
        public int? ObjectState { get; set; }
        public Guid? AlmetiaObjectId { get; set; }
        public string ExternalId { get; set; }
        public uint? ExternalIdType { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<double> TransformationMatrix { get; set; }
        public string Author { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public Guid? CreatedByUuid { get; set; }
        public Guid? ModifiedByUuid { get; set; }
        public DateTime? CreatedTimestamp { get; set; }
        public DateTime? ModifiedTimestamp { get; set; }
        public ExternalProperties ExternalProperties { get; set; }
        public SourceProperties SourceProperties { get; set; }
    }
}
