using System;
using System.Collections.Generic;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Serialization.Json.Model.External;

namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// Board is a top-level container: child objects sit in AlmetiaObjects, placed asset copies in
    /// AssetInstances. Its type code is fixed by the class, so deserialization can pick this type
    /// from the numeric AlmetiaObjectType.
    /// </summary>
    public class Board : IAlmetiaObject, IRepresentable, IArtifactable, IDisplayable
    {
        public string Name { get; set; }
        public List<IAlmetiaObject> AlmetiaObjects { get; set; }
        public List<IAlmetiaObject> AssetInstances { get; set; }

        /// <summary>
        /// Read-only and computed, so an incoming payload cannot change it; a renamed or reordered
        /// AlmetiaObjectTypes member changes the number sent.
        /// </summary>
        public uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.Board;
        public Guid? AlmetiaObjectId { get; set; }
        public int? ObjectState { get; set; }
        public string ExternalId { get; set; }
        public uint? ExternalIdType { get; set; }
        public Guid? ParentObjectId { get; set;}
        /// <summary>
        /// Nullable double, so a sibling can be ordered between two others without renumbering;
        /// null means no order is set.
        /// </summary>
        public double? ChildOrder { get; set; }
        public Representation Thumbnail { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<double> TransformationMatrix { get; set; }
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
        /// <summary>
        /// Guid of the view used as the board's home view; null leaves it unset.
        /// </summary>
        public Guid? HomeViewId { get; set; }
        public SourceProperties SourceProperties { get; set; }
        public int? Dimensionality { get; set; }
    }
}
