using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Serialization.Json.Model.External;


namespace Almetia.Core.Serialization.Json.Model
{
    /* This class extends IViewReferrer as well as IViewer */
    public sealed class Viewport : IAlmetiaObject, IViewReferrer, IViewContentReferrer, IViewer, ISceneObjectVisibility, ISceneObjectDisplay
    {
        /// <summary>
        /// A viewport shows a referenced view within Bounds at Scale and can carry its own camera
        /// and scene settings.
        /// </summary>
        public uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.Viewport;
        public Guid? AlmetiaObjectId { get; set; }
        public int? ObjectState { get; set; }
        public string ExternalId { get; set; }
        public uint? ExternalIdType { get; set; }

        public string Name { get; set; }
        public Guid? ParentObjectId { get; set;}
        public double? ChildOrder { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<double> TransformationMatrix { get; set; }
        /// <summary>
        /// Viewport extent in 2D.
        /// </summary>
        public Outline2 Bounds { get; set; }
        public Scale Scale { get; set; }

        /* For IViewReferrer membership - Anything which interacts with the view object as a REFERRER should
         * implement this. It is ONE object definition which contains the view and it can only be ONE view */
        public IAlmetiaObject ViewReference { get; set; }

        /* Used by Viewport - a viewport contains a ref to view and possibly other contents */
        public List<IAlmetiaObject> ViewContentReferences { get; set; }

        /* This is the IViewer interface - any object that has a camera becomes a Viewer */
        public Camera Camera { get; set; }
        public IAlmetiaObject CameraTarget { get; set; }
        public bool? IsConstrained { get; set; }

        // for ISceneObjectVisibility membership
        public IAlmetiaObject ViewerReference { get; set; }
        public List<double[]> ClippingPlanes { get; set; }
        public List<Plane> ClippingPlanesWithTransforms { get; set; }
        public bool? ClippingPlanesVisibility { get; set; }
        public bool? ClippedObjectsVisibility { get; set; }
        public bool? ShadowsVisibility { get; set; }
        public bool? EdgesVisibility { get; set; }
        public IEnumerable<TypeVisibility> TypeVisibility {get;set;}
        public IEnumerable<ObjectChainVisibility> ObjectVisibility {get;set;}
        public System.Text.Json.JsonDocument CustomSceneVisibility {get;set;}

        // for ISceneObjectDisplay membership
        public IAlmetiaObject VisibilityReference { get; set; }
        public int? DisplayMode { get; set; }
        public bool? AmbientOcclusionDisplayModifier { get; set; }
        public IEnumerable<TypeDisplayMode> TypeDisplayMode {get;set;}
        public IEnumerable<ObjectChainDisplayMode> ObjectDisplayMode {get;set;}
        public System.Text.Json.JsonDocument CustomSceneDisplay {get;set;}
        public IAlmetiaObject DisplayReference { get; set; }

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
