/*
 * Defines View, which holds one saved viewpoint: a camera with an optional target, clipping
 * planes, visibility and display-mode settings, plus representable, artifactable and displayable
 * data such as a thumbnail, bounding box, representations and a snapshot. Four small rule types
 * come with it. TypeVisibility and TypeDisplayMode key a setting by integer object type, while
 * ObjectChainVisibility and ObjectChainDisplayMode key it by a chain of object Guids. View,
 * Viewport and Comment implement the same viewer, visibility and display interfaces, so a change
 * to one of those interfaces touches all three classes.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Serialization.Json.Model.External;

namespace Almetia.Core.Serialization.Json.Model
{
    /* To support View types, Filter conditions */
    public class TypeVisibility
    {
        /// <summary>
        /// Rule for all objects of one integer type; VisibilityOption is a required bool, so an
        /// omitted value reads as false.
        /// </summary>
        public int ObjectType {get;set;}
        public bool VisibilityOption {get;set;}
    }

    public class ObjectChainVisibility
    {
        /// <summary>
        /// Identifies objects by a sequence of Guids rather than a single id; an omitted
        /// VisibilityOption reads as false.
        /// </summary>
        public IEnumerable<Guid> ObjectChain {get;set;}
        public bool VisibilityOption {get;set;}
    }

    public class TypeDisplayMode
    {
        public int ObjectType {get;set;}
        /// <summary>
        /// An int like View.DisplayMode but non-nullable, so an omitted value reads as 0.
        /// </summary>
        public int DisplayMode {get;set;}
    }

    public class ObjectChainDisplayMode
    {
        public IEnumerable<Guid> ObjectChain {get;set;}
        public int DisplayMode {get;set;}
    }

    /*
    * View class stores information of a single view attached to a Comment/Whiteboard
    */
    public sealed class View : IAlmetiaObject, IRepresentable, IArtifactable, IDisplayable, IViewReferrer, IViewer, ISceneObjectVisibility, ISceneObjectDisplay
    {
        public uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.View;
        public Guid? AlmetiaObjectId { get; set; }
        public int? ObjectState { get; set; }
        public string ExternalId { get; set; }
        public uint? ExternalIdType { get; set; }

        // because this is also a ViewerObject implementation, it must also have the Camera object properties
        public Camera Camera { get; set; }
        public IAlmetiaObject CameraTarget { get; set; }
        /// <summary>
        /// Nullable, so an absent value stays null rather than becoming false.
        /// </summary>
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

        public string Name { get; set; }
        /// <summary>
        /// The origin object
        /// </summary>
        public IAlmetiaObject Target { get; set; }
        // keep these to be compliant with viewports
        public IAlmetiaObject ViewReference { get; set; }
        public Guid? ParentObjectId { get; set;}
        public double? ChildOrder { get; set; }
        /// <summary>
        /// GalleryOrder is a string, unlike ChildOrder, which is a double.
        /// </summary>
        public string GalleryOrder { get; set; }

        public Dictionary<string, string> Properties { get; set; }
        public List<double> TransformationMatrix { get; set; }
        public Representation Thumbnail { get; set; }
        public Artifact BoundingBox { get; set; }
        public List<Representation> Representations { get; set; }
        /// <summary>
        /// Snapshot is a plain string, kept apart from Thumbnail and the Representations list.
        /// </summary>
        public string Snapshot { get; set; }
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
