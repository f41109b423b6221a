/*
 * Holds the JSON form of a dynamic 3D model asset as plain settable properties, with no logic. The
 * factory fills only the id, the parent and an empty Name.
 */
using Almetia.Core.Model;
using System;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.Model.Assets
{
    /// <summary>
    /// Compared with StaticAsset, it has no detail levels, no ImageType, and no size or placement
    /// members.
    /// </summary>
    public class ThreeDModelDynamicAsset : IContainer, IRepresentable, IArtifactable, IDisplayable
    {
        /// <summary>
        /// Getter-only, so every instance reports 11 whatever was read or assigned.
        /// </summary>
        public uint AlmetiaObjectType { get { return 11;  } }
        public System.Nullable<System.Guid> AlmetiaObjectId { get; set; }

        public System.Nullable<int> ObjectState { get; set; }
        public string ExternalId { get; set; }
        public Nullable<uint> ExternalIdType { get; set; }

        /// <summary>
        /// Children are typed as the JSON model interface, so this list can hold any object type.
        /// </summary>
        public List<IAlmetiaObject> AlmetiaObjects { get; set; }
        public System.Collections.Generic.List<System.Guid> ContainedInstanceAssetIds { get; set; }
        public string Name { get; set; }
        public System.Nullable<System.Guid> ParentObjectId { get; set; }
        public System.Nullable<double> ChildOrder { get; set; }
        
        public System.Collections.Generic.Dictionary<string, string> Properties { get; set; }
        public List<double> TransformationMatrix { get; set; }

        public Representation Thumbnail { get; set; }
        public Artifact BoundingBox { get; set; }

        public List<Representation> Representations { get; set; }
        
        public string Author { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public Nullable<Guid> CreatedByUuid { get; set; }
        public Nullable<Guid> ModifiedByUuid { get; set; }
        public System.Nullable<System.DateTime> CreatedTimestamp { get; set; }
        public System.Nullable<System.DateTime> ModifiedTimestamp { get; set; }
        public Almetia.Core.Serialization.Json.Model.External.ExternalProperties ExternalProperties { get; set; }
        public SourceProperties SourceProperties { get; set; }

    }
}
