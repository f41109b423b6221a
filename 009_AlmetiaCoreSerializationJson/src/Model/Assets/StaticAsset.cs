/*
 * Holds the JSON form of a static asset as plain settable properties with no logic of its own. The
 * factory sets only the id, the parent and an empty Name, so every other reference-typed member
 * starts as null.
 */
using Almetia.Core.Model;
using System;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.Model.Assets
{
    public class StaticAsset: IContainer, IRepresentable, IArtifactable, IDisplayable, IDetailLevels 
    {
        /// <summary>
        /// Getter-only, so every instance reports 9 and no assignment can change it.
        /// </summary>
        public uint AlmetiaObjectType { get { return 9; } }

        public System.Nullable<System.Guid> AlmetiaObjectId { get; set; }

        public System.Nullable<int> ObjectState { get; set; }
        public string ExternalId { get; set; }
        public Nullable<uint> ExternalIdType { get; set; }
        /// <summary>
        /// Holds child objects through the JSON model interface, so a list can mix any object
        /// types.
        /// </summary>
        public System.Collections.Generic.List<IAlmetiaObject> AlmetiaObjects { get; set; }
        public System.Collections.Generic.List<System.Guid> ContainedInstanceAssetIds { get; set; }
        public System.Nullable<ushort> ImageType { get; set; }
        public string Name { get; set; }

        

        public System.Nullable<System.Guid> ParentObjectId { get; set; }

        public System.Nullable<double> ChildOrder { get; set; }

        
        public System.Collections.Generic.Dictionary<string, string> Properties { get; set; }

        public System.Collections.Generic.List<double> TransformationMatrix { get; set; }
        public Artifact BoundingBox { get; set; }

        public System.Collections.Generic.List<Representation> Representations { get; set; }
        public Representation Thumbnail { get; set; }

        public Representation DetailLevels { get; set; }

        public string Author { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public Nullable<Guid> CreatedByUuid { get; set; }
        public Nullable<Guid> ModifiedByUuid { get; set; }
        public System.Nullable<System.DateTime> CreatedTimestamp { get; set; }
        public System.Nullable<System.DateTime> ModifiedTimestamp { get; set; }
        public Almetia.Core.Serialization.Json.Model.External.ExternalProperties ExternalProperties { get; set; }
        public SourceProperties SourceProperties { get; set; }
        public Nullable<double> Height { get; set; }
        public Nullable<double> Width { get; set; }
        /// <summary>
        /// X, Y and ZRotation are non-nullable, so they read as 0 when never set. Height and Width
        /// above are nullable and stay null instead.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double ZRotation { get; set; }

    }
}
