using System;
using System.Linq;
using System.Collections.Generic;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;

namespace Zalsavex.Plugin.Rhino.Conversions
{
    using global::Rhino;
    using global::Rhino.Geometry;

    /// <summary>
    /// Options for conversions on Rhino objects to DTO types.
    /// </summary>
    public class RhinoConversionOptions
    {
        /// <summary>
        /// The default options to use for conversion.
        /// </summary>
        public static readonly RhinoConversionOptions Default = new()
        {
            Units = new(DomainUnit.Meter, DomainUnit.Meter),
            MeshingParameters = MeshingParameters.QualityRenderMesh,
            DocumentRuntimeSerialNumber = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0,
            Backend = ZalsavexBackendVersion.Zalsavex1
        };

        /// <summary>
        /// The unit settings, based on the model unit settings.
        /// </summary>
        public UnitSettings Units { get; set; }

        /// <summary>
        /// The setting for converting meshes.
        /// </summary>
        public MeshingParameters MeshingParameters { get; set; }

        /// <summary>
        /// The document runtime serial number.
        /// </summary>
        public uint DocumentRuntimeSerialNumber { get; set; }

        /// <summary>
        /// The Rhino model's document asset id.
        /// </summary>
        /// <remarks>
        /// This value will be used to create the Rhino 3D model dynamic asset.
        /// </remarks>
        public Guid DocumentAssetId { get; set; }

        /// <summary>
        /// The Rhino model's document asset name.
        /// </summary>
        public string DocumentAssetName { get; set; } = string.Empty;

        /// <summary>
        /// The ZalsavexObjectMetadata schema/backing format version for this conversion (Zalsavex1 or Zalsavex2).
        /// </summary>
        /// <remarks>
        /// Used when <see cref="CorePluginOptions"/> is not set.
        /// </remarks>
        public ZalsavexBackendVersion Backend { get; set; }

        /// <summary>
        /// Optional generic plugin option contract; takes precedence over <see cref="Backend"/> when set.
        /// </summary>
        public CorePluginOptions CorePluginOptions { get; set; }

        /// <summary>
        /// Whether this conversion should write the Zalsavex 2 metadata and tree-shaped asset references.
        /// </summary>
        public bool IsZalsavex2 => CorePluginOptions?.IsZalsavex2 ?? Backend == ZalsavexBackendVersion.Zalsavex2;

        /// <summary>
        /// The owning root model asset reference, initialized at conversion start for Zalsavex 2.
        /// </summary>
        public DomainDocumentAssetReference OwningModel { get; set; }

        /// <summary>
        /// The model reference assigned as <see cref="DomainObject.ParentModel"/> to model assets
        /// (for example a nested block's root) instead of <see cref="OwningModel"/>.
        /// </summary>
        public DomainDocumentAssetReference ParentModelScope { get; set; }

        /// <summary>
        /// Gets the document asset reference to assign as the owning model root during serialization,
        /// or <c>null</c> when the conversion is running as Zalsavex 1.
        /// </summary>
        public DomainDocumentAssetReference OwningModelReference => IsZalsavex2 ? OwningModel : null;

        /// <summary>
        /// Initializes model reference context for Zalsavex 2 conversions.
        /// When a flat scene state is supplied, its model asset for this document is reused as the owning model.
        /// </summary>
        /// <param name="flatSceneState">The shared flat scene state, when available.</param>
        public void InitializeZalsavex2ModelReferences(IEnumerable<DomainObject> flatSceneState = null)
        {
            // All Zalsavex 2 reference handling is skipped for Zalsavex 1, leaving OwningModel
            // untouched.
            if (!IsZalsavex2)
                return;

            // An existing reference object is kept, so objects already pointing at it see the new
            // target.
            OwningModel ??= new DomainDocumentAssetReference();
            // Only a model asset whose id matches DocumentAssetId is reused; the first match wins
            // if there are several.
            var existingModelAsset = flatSceneState?
                .OfType<DomainThreeDModelDynamicAsset>()
                .FirstOrDefault(m => m.IsModel && m.ObjectId == DocumentAssetId);

            if (existingModelAsset != null)
                RegisterOwningModelAsset(existingModelAsset);
            else
                EnsureOwningModelTarget();
        }

        /// <summary>
        /// Assigns a document model reference when writing descendant objects.
        /// Model assets get <see cref="ParentModelScope"/>, all other objects get <see cref="OwningModel"/>.
        /// </summary>
        /// <param name="domainObject">The descendant domain object.</param>
        public void AssignParentModel(DomainObject domainObject)
        {
            if (!IsZalsavex2)
                return;

            // Nested model assets point at the parent scope and are left unassigned when it is
            // null, never at OwningModel.
            if (domainObject is DomainThreeDModelDynamicAsset { IsModel: true })
            {
                if (ParentModelScope != null)
                    domainObject.ParentModel = ParentModelScope;
                return;
            }

            if (OwningModel != null)
                domainObject.ParentModel = OwningModel;
        }

        /// <summary>
        /// Stores or replaces the owning Rhino model asset on <see cref="OwningModel"/>.
        /// If the incoming asset matches the existing owning model by object id and the incoming asset still has a
        /// default changeset version, the existing version is carried over.
        /// </summary>
        /// <param name="modelAsset">Converted Rhino model asset.</param>
        public void RegisterOwningModelAsset(DomainThreeDModelDynamicAsset modelAsset)
        {
            // Without a reference object there is nowhere to store the asset;
            // InitializeZalsavex2ModelReferences creates one.
            if (!IsZalsavex2 || OwningModel == null)
                return;

            if (OwningModel.HasValue)
            {
                var existingModelAsset = OwningModel.Target;
                // A freshly converted asset has version 0, so the stored version is carried over
                // to avoid resetting it; a non-zero incoming version wins.
                if (existingModelAsset.ObjectId == modelAsset.ObjectId &&
                    modelAsset.ChangesetVersion == 0)
                {
                    modelAsset.ChangesetVersion = existingModelAsset.ChangesetVersion;
                }
            }

            // The reference object is kept and only its target replaced, so existing ParentModel
            // links follow the new asset.
            OwningModel.Target = modelAsset;
        }

        /// <summary>
        /// Populates <see cref="OwningModel"/> with a default root-model record when it has no target yet.
        /// </summary>
        public void EnsureOwningModelTarget(Guid? parentModelObjectId = null)
        {
            // An existing target is never overwritten by this default record.
            if (!IsZalsavex2 || OwningModel == null || OwningModel.HasValue)
                return;

            RegisterOwningModelAsset(new DomainThreeDModelDynamicAsset
            {
                ObjectId = DocumentAssetId,
                IsModel = true,
                Name = DocumentAssetName,
                ParentObjectId = parentModelObjectId
            });
        }
    }
}
