/*
 * The JSON-facing shape of an almetia object: a uint type code, nullable ids, order and state, an
 * external id and type, property maps, a list-based matrix, and user and timestamp fields.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Serialization.Json.Model.External;

namespace Almetia.Core.Serialization.Json.Model
{
    public interface IAlmetiaObject
    {
        /// <summary>
        /// Same underlying type (uint) as the AlmetiaObjectType enum.
        /// </summary>
        uint AlmetiaObjectType { get; }
        Guid? AlmetiaObjectId { get; set; }
        Guid? ParentObjectId { get; set; }
        double? ChildOrder { get; set; }
        int? ObjectState { get; set; }
        string ExternalId { get; set; }
        /// <summary>
        /// This is a uint?, although the model's ExternalIdType enum is byte-based.
        /// </summary>
        uint? ExternalIdType { get; set; }
        ExternalProperties ExternalProperties { get; set; }
        SourceProperties SourceProperties { get; set; }
        Dictionary<string, string> Properties { get; set; }
        /// <summary>
        /// This is a List&lt;double&gt;, where the model interface uses double[].
        /// </summary>
        List<double> TransformationMatrix { get; set; }
        string Author { get; set; }
        string CreatedBy { get; set; }
        string ModifiedBy { get; set; }
        Guid? CreatedByUuid { get; set; }
        Guid? ModifiedByUuid { get; set; }
        DateTime? CreatedTimestamp { get; set; }
        DateTime? ModifiedTimestamp { get; set; }
    }
}
