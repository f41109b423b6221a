/*
 * Frame is a container object with a name, a Width and Height and a Plane, and it holds its
 * children in AlmetiaObjects. Like Board, it implements the representable, artifactable and
 * displayable interfaces, so it carries a thumbnail, a bounding-box artifact and a list of
 * representations. Its type code is computed from the class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Serialization.Json.Model.External;


namespace Almetia.Core.Serialization.Json.Model
{
    public class Frame : IAlmetiaObject, IRepresentable, IArtifactable, IDisplayable
    {
        public uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.Frame;
        public Guid? AlmetiaObjectId { get; set; }
        public int? ObjectState { get; set; }
        public string ExternalId { get; set; }
        public uint? ExternalIdType { get; set; }

        /// <summary>
        /// Children are nested as whole objects rather than referred to by Guid.
        /// </summary>
        public List<IAlmetiaObject> AlmetiaObjects { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Width and Height are non-nullable doubles, so a payload that omits them deserializes as
        /// 0, not null.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public Plane Plane { get; set; }
        public Guid? ParentObjectId { get; set;}
        public double? ChildOrder { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<double> TransformationMatrix { get; set; }
        public Representation Thumbnail { get; set; }
        public Artifact BoundingBox { get; set; }
        public List<Representation> Representations { get; set; }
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
