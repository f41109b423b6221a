using System;
using Almetia.Core.Serialization.Json.Model;
using Almetia.Core.Serialization.Json.Model.External;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.Model.Assets
{
    /// <summary>
    ///  Object from which exists one or many Asset Instances
    /// </summary>
    [Serializable()]
    public class ThreeDModelDynamicAsset: IAlmetiaObject, IRepresentable, IDisplayable
    {
        /// <summary>
        /// Asset type for Almetia platform
        /// </summary>
        public uint AlmetiaObjectType { get {return 11;}  }

        /// <summary>
        /// Almetia GUID (Only retrieved after an object is submitted)
        /// <br/> This ID is managed by the server and ignored when passed to the API
        /// </summary>
        public Guid? AlmetiaObjectId {get; set;}

        /// <summary>
        /// (Optional) Original ID (ex: GUID of Rhino geometry)
        /// </summary>        
        public string ExternalId { get; set; }

        /// <summary>
        /// (Optional) Enum identifying ExternalId type (ex: RhinoId)
        /// </summary>  
        public uint? ExternalIdType { get; set; }

        /// <summary>
        /// Array of child Almetia objects.
        /// </summary>
        public List<IAlmetiaObject> AlmetiaObjects { get; set; }

        /// <summary>
        /// Optional name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The GUID of the object that the object is nested inside of. For example, this may be the Asset ID which the Asset Instance is based on.
        /// <br/> This ID is managed by the server and ignored when passed to the API
        /// </summary>        
        public Guid? ParentObjectId { get; set; }

        /// <summary>
        /// The collection of arbitrary properties which have been applied to the object.
        /// </summary>           
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// The transformation matrix which, when applied to the object, will return the object to its location and rotation in the Rhino Model Space.
        /// </summary>  
        public List<double> TransformationMatrix { get; set; }

        /// <summary>
        /// Represents a representation of this asset that will be used when it appears in a list view.
        /// <br/> This property is managed by the server and ignored when passed to the API
        /// </summary>
        public Representation Thumbnail { get; set; }

        /// <summary>
        /// Representations should correspond to the representations of the asset this instance is nested inside, with the same Name parameter.
        /// <br/> This collection is managed by the server and ignored when passed to the API
        /// </summary>        
        public List<Representation> Representations { get; set; }

        /// <summary>
        /// Author Name and User Email.
        /// </summary>          
        public string Author { get; set; }

        /// <summary>
        /// Created By User Name and Email.
        /// </summary>          
        public string CreatedBy { get; set; }

        /// <summary>
        /// Modified By User Name and Email.
        /// </summary>          
        public string ModifiedBy { get; set; }

        /// <summary>
        /// UTC DateTime of created timestamp in Almetia.
        /// </summary>          
        public DateTime? CreatedTimestamp { get; set; }

        /// <summary>
        /// UTC DateTime of modified timestamp in Almetia.
        /// </summary>          
        public DateTime? ModifiedTimestamp { get; set; }

        /// <summary>
        /// Source properties of a Project and/or Asset
        /// </summary>
        /// <returns>The data of Project/Asset source</returns>
        public ExternalProperties ExternalProperties { get; set; }

        /// <summary>
        /// Source properties of a Project and/or Asset
        /// </summary>
        /// <returns>The data of Project/Asset source</returns>
        public SourceProperties SourceProperties {get; set;}
    }
}
