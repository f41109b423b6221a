/*
 * Holds the JSON form of a view asset: container and display data shared with the other assets,
 * plus camera, clipping, visibility and display-mode settings. Every member is a plain settable
 * property with no logic. The factory sets only the id, the parent and an empty Name, so all other
 * reference-typed members begin as null.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry2;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Scale = Almetia.Core.Model.Geometry.Scale;

namespace Almetia.Core.Serialization.Json.Model.Assets
{
    public class ViewAsset : IContainer, IRepresentable, IArtifactable, IDisplayable, IDetailLevels, IViewReferrer, IViewContentReferrer, IViewer, ISceneObjectVisibility, ISceneObjectDisplay
    {
        /// <summary>
        /// Getter-only, so every instance reports 17 whatever is assigned elsewhere.
        /// </summary>
        public uint AlmetiaObjectType { get { return 17; } }
        public System.Nullable<System.Guid> AlmetiaObjectId { get; set; }

       
        public System.Nullable<int> ObjectState { get; set; }
        public string ExternalId { get; set; }
        public Nullable<uint> ExternalIdType { get; set; }
        public System.Collections.Generic.List<IAlmetiaObject> AlmetiaObjects { get; set; }
        public System.Collections.Generic.List<System.Guid> ContainedInstanceAssetIds { get; set; }
        public System.Nullable<ushort> ImageType { get; set; }
        public string Name { get; set; }
        public System.Nullable<System.Guid> ParentObjectId { get; set; }
        public System.Nullable<double> ChildOrder { get; set; }

        public System.Collections.Generic.Dictionary<string, string> Properties { get; set; }

        public System.Collections.Generic.List<double> TransformationMatrix { get; set; }
        /// <summary>
        /// Scale is the geometry Scale type, brought in through the alias above because the bare
        /// name could otherwise resolve to another type.
        /// </summary>
        public Scale Scale { get; set; }

        public Artifact BoundingBox { get; set; }

        public System.Collections.Generic.List<Representation> Representations { get; set; }
        public Representation Thumbnail { get; set; }
        public Representation DetailLevels { get; set; }
        /// <summary>
        /// This and the other reference members are typed as the JSON model interface, so each can
        /// hold any object, including a Model.Reference that carries only an id.
        /// </summary>
        public IAlmetiaObject ViewReference { get; set; }
        public List<IAlmetiaObject> ViewContentReferences { get; set; }
        public Core.Model.Camera Camera { get; set; }
        public IAlmetiaObject CameraTarget { get; set; }
        /// <summary>
        /// Nullable flags such as this one have a third state, null, which means the value was
        /// never set. That is distinct from false.
        /// </summary>
        public bool? IsConstrained { get; set; }
        public IAlmetiaObject ViewerReference { get; set; }
        /// <summary>
        /// Clipping planes are held in two forms: raw double arrays here, and Plane values in
        /// ClippingPlanesWithTransforms. Nothing here keeps the two in step.
        /// </summary>
        public List<double[]> ClippingPlanes { get; set; }
        public List<Plane> ClippingPlanesWithTransforms { get; set; }
        public bool? ClippingPlanesVisibility { get; set; }
        public bool? ClippedObjectsVisibility { get; set; }
        public bool? ShadowsVisibility { get; set; }
        public bool? EdgesVisibility { get; set; }
        public IEnumerable<TypeVisibility> TypeVisibility { get; set; }
        public IEnumerable<ObjectChainVisibility> ObjectVisibility { get; set; }
        /// <summary>
        /// Custom scene visibility and display are kept as raw JsonDocument values, so their
        /// contents are not typed at all.
        /// </summary>
        public JsonDocument CustomSceneVisibility { get; set; }
        public IAlmetiaObject VisibilityReference { get; set; }
        public int? DisplayMode { get; set; }
        public bool? AmbientOcclusionDisplayModifier { get; set; }
        public IEnumerable<TypeDisplayMode> TypeDisplayMode { get; set; }
        public IEnumerable<ObjectChainDisplayMode> ObjectDisplayMode { get; set; }
        public JsonDocument CustomSceneDisplay { get; set; }
        public IAlmetiaObject DisplayReference { get; set; }
        public System.Nullable<System.Guid> CreatedByUuid { get; set; }
        public System.Nullable<System.Guid> ModifiedByUuid { get; set; }
        public string Author { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public System.Nullable<System.DateTime> CreatedTimestamp { get; set; }
        public System.Nullable<System.DateTime> ModifiedTimestamp { get; set; }
        public Almetia.Core.Serialization.Json.Model.External.ExternalProperties ExternalProperties { get; set; }
        public SourceProperties SourceProperties { get; set; }
        /// <summary>
        /// Height and Width are nullable here and are not assigned by the factory.
        /// </summary>
        public double? Height { get; set; }
        public double? Width { get; set; }
    }

}
