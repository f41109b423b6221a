/*
 * A comment object that carries its text plus a full viewer state: a camera, clipping and
 * visibility settings, and display-mode settings, held through its IViewer, ISceneObjectVisibility
 * and ISceneObjectDisplay members. Its type code comes from the class, not from the payload. It
 * links to other objects in two ways: as nested IAlmetiaObject values (Target, CameraTarget and
 * the reference properties) or by Guid (ParentObjectId, Mentions).
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Serialization.Json.Model.External;


namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class Comment : IAlmetiaObject, IViewReferrer, IViewer, ISceneObjectVisibility, ISceneObjectDisplay
    {
        /// <summary>
        /// Computed from the enum and read-only, so a deserialized payload cannot set it.
        /// </summary>
        public uint AlmetiaObjectType => (uint)AlmetiaObjectTypes.Comment;

        public Guid? AlmetiaObjectId { get; set; }
        public int? ObjectState { get; set; }
        public string ExternalId { get; set; }
        public uint? ExternalIdType { get; set; }

        // for IViewer membership
        public IAlmetiaObject ViewReference { get; set; }
        public Camera Camera { get; set; }
        public IAlmetiaObject CameraTarget { get; set; }
        public bool? IsConstrained { get; set; }

        // for ISceneObjectVisibility membership
        public IAlmetiaObject ViewerReference { get; set; }
        /// <summary>
        /// Clipping planes are kept in two forms side by side, raw number arrays and Plane objects,
        /// and nothing here ties one list to the other.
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
        /// JsonDocument is IDisposable and may hold pooled buffers, so the owner of a deserialized
        /// Comment is responsible for disposing it, as with CustomSceneDisplay.
        /// </summary>
        public JsonDocument CustomSceneVisibility { get; set; }

        // for ISceneObjectDisplay membership
        public IAlmetiaObject VisibilityReference { get; set; }
        /// <summary>
        /// Scene-wide mode as a plain int; per-type and per-object display modes are held
        /// separately in the two lists below.
        /// </summary>
        public int? DisplayMode { get; set; }
        public bool? AmbientOcclusionDisplayModifier { get; set; }
        public IEnumerable<TypeDisplayMode> TypeDisplayMode { get; set; }
        public IEnumerable<ObjectChainDisplayMode> ObjectDisplayMode { get; set; }
        public JsonDocument CustomSceneDisplay { get; set; }
        public IAlmetiaObject DisplayReference { get; set; }

        public string Content { get; set; }
        public IAlmetiaObject Target { get; set; }
        /// <summary>
        /// Matrix for the target, kept apart from the comment's own TransformationMatrix.
        /// </summary>
        public List<double> TargetTransformationMatrix { get; set; }
        public Guid? ParentObjectId { get; set;}
        public double? ChildOrder { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<double> TransformationMatrix { get; set; }
        public string Author { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        /// <summary>
        /// The content editor is a Guid, unlike CreatedBy and ModifiedBy, which are strings.
        /// </summary>
        public Guid? ContentEditedBy { get; set; }
        public DateTime? ContentEditedTimestamp { get; set; }
        public Guid? CreatedByUuid { get; set; }
        public Guid? ModifiedByUuid { get; set; }
        public DateTime? CreatedTimestamp { get; set; }
        public DateTime? ModifiedTimestamp { get; set; }
        public ExternalProperties ExternalProperties { get; set; }
        public SourceProperties SourceProperties { get; set; }
        public List<Guid> Mentions { get; set; }
        public int? Status { get; set; }
    }
}
