using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model.External;
using System;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// Shared base for drawing objects; concrete classes give AlmetiaObjectType, which
    /// AlmetiaObjectConverter reads back to pick the class.
    /// </summary>
    public abstract class BaseObject : IAlmetiaObject
    {
        public System.Guid? AlmetiaObjectId { get; set; }
        /// <summary>
        /// When not set, the object belongs to the current board.
        /// </summary>
        public System.Guid? ParentObjectId { get; set; } //Defaults to the current board if not set
        /// <summary>
        /// Sort key among siblings; a double lets an object be placed between two others without
        /// renumbering.
        /// </summary>
        public double? ChildOrder { get; set; } //Can be used to order objects themselves. 

        /// <summary> Matches which state that changes this object, can be null</summary>
        public int? ObjectState { get; set; }
        public string? ExternalId { get; set; }//New in v2.2.3
        public uint? ExternalIdType { get; set; }//New in v2.2.3
        public Dictionary<string, string>? Properties { get; set; }
        /// <summary>
        /// Flat list of matrix values; its length and order are set by the consumers, not checked
        /// here.
        /// </summary>
        public List<double>? TransformationMatrix { get; set; }
        public string? Author { get; set; }
        public string? CreatedBy { get; set; }
        public string? ModifiedBy { get; set; }
        public Guid? CreatedByUuid { get; set; }
        public Guid? ModifiedByUuid { get; set; }
        public DateTime? CreatedTimestamp { get; set; }
        public DateTime? ModifiedTimestamp { get; set; }

        public ExternalProperties? ExternalProperties { get; set; }
        public SourceProperties? SourceProperties { get; set; }

        /// <summary>
        /// Written as "almetiaObjectType" and must match a case in AlmetiaObjectConverter, or the
        /// object cannot be read back.
        /// </summary>
        public abstract uint AlmetiaObjectType { get; }

    }
}
