/*
 * An object that refers to one view through ViewReference, as an IViewReferrer, and carries the
 * common identity, parent, ordering, property and audit fields. It has no camera, visibility or
 * display settings of its own, unlike View, Viewport and Comment, which also implement the viewer
 * interfaces. Its type code is computed from the class.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Serialization.Json.Model.External;

namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class ViewAnnotationSymbol : IAlmetiaObject, IViewReferrer
    {
        public uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.ViewAnnotationSymbol;
        public Guid? AlmetiaObjectId { get; set; }
        public int? ObjectState { get; set; }
        public string ExternalId { get; set; }
        public uint? ExternalIdType { get; set; }

        public IAlmetiaObject ViewReference { get; set; }
        public Guid? ParentObjectId { get; set; }
        public double? ChildOrder { get; set; }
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
