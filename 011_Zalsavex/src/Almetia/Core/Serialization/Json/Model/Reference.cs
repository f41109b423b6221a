using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Serialization.Json.Model.External;


namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// The reference model is a container for objects in different units.
    /// So a complete model will be composed of:
    /// - reference = unitized coordinate system
    /// - objects in the model
    /// </summary>
    public sealed class Reference : IAlmetiaObject
    {
        /// <summary>
        /// Fixed Reference type code; a reference gives contained objects a unitized coordinate
        /// system.
        /// </summary>
        public uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.Reference;

        public Guid? AlmetiaObjectId { get; set; }
        public int? ObjectState { get; set; }
        public string ExternalId { get; set; }
        public uint? ExternalIdType { get; set; }
        /// <summary>
        /// Links this reference into the object tree; null when it has no parent.
        /// </summary>
        public Guid? ParentObjectId { get; set;}
        public double? ChildOrder { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        /// <summary>
        /// Matrix of the reference's coordinate system, as a flat list.
        /// </summary>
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
