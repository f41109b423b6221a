using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Validation;
using Rhino;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Conversions;

/// <summary>
/// Options for controlling Rhino conversion operations.
/// </summary>
public class RhinoConversionOptions
{
    /// <summary>
    /// Gets the default conversion options suitable for most general purposes.
    /// </summary>
    public static readonly RhinoConversionOptions Default = new()
    {
        Units = new UnitSettings(DomainUnit.Meters, DomainUnit.Meters),
        MeshingParameters = MeshingParameters.QualityRenderMesh,
        DocumentRuntimeSerialNumber = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0,
        Backend = ZalsavexBackendVersion.Zalsavex1
    };

    /// <summary>
    /// Gets or sets the unit settings for conversion.
    /// </summary>
    public UnitSettings Units { get; set; } = null!;

    /// <summary>
    /// Gets or sets the meshing parameters used for mesh generation.
    /// </summary>
    public MeshingParameters? MeshingParameters { get; set; }

    /// <summary>
    /// Gets or sets the unique runtime serial number of the Rhino document for validation purposes.
    /// </summary>
    public uint DocumentRuntimeSerialNumber { get; set; }

    /// <summary>
    /// Gets or sets the domain document model id.
    /// </summary>
    public Guid DocumentAssetId { get; set; }

    /// <summary>
    /// Gets or sets the 'name' of Rhino's active / current document.
    /// </summary>
    public string DocumentAssetName { get; set; } = string.Empty;

    /// <summary>
    /// Designtime consumers should check this property to determine if the conversion results are tagged for Zalsavex v2 usage.
    /// </summary>
    public ZalsavexBackendVersion Backend { get; set; } = ZalsavexBackendVersion.Zalsavex1;

    /// <summary>  
    /// Gets or sets the core plugin options used to configure Zalsavex versioned backend behavior.  
    /// </summary>  
    public CorePluginOptions? CorePluginOptions { get; set; } = null;

    /// <summary>
    /// Gets the value indicating whether Zalsavex v2 conversion semantics are enabled.
    /// </summary>
    public bool IsZalsavex2 => CorePluginOptions?.IsZalsavex2 ?? Backend == ZalsavexBackendVersion.Zalsavex2;

    /// <summary>  
    /// Gets or sets the domain document asset reference representing the owning 3D model in the Zalsavex system.  
    /// </summary>  
    public DomainDocumentAssetReference? OwningModel { get; set; } = null;

    /// <summary>
    /// Gets or sets the nested model scope reference for the object currently being assigned in Zalsavex2 mode.
    /// </summary>
    /// <remarks>
    /// This is used when nested child models are converted and their model unit tree needs to be preserved.
    /// </remarks>
    public DomainDocumentAssetReference? ParentModelScope { get; set; } = null;

    /// <summary>
    /// Gets a value indicating whether the owning model reference should be attached to converted objects.
    /// </summary>
    public DomainDocumentAssetReference? OwningModelReference => IsZalsavex2 ? OwningModel : null;

    /// <summary>
    /// Ensures the Zalsavex2 owning model reference exists and optionally seeds it from flattened scene state.
    /// </summary>
    public void InitializeZalsavex2ModelReferences(IEnumerable<DomainObject>? flatSceneState = null)
    {
        // Every Zalsavex2 model-reference method returns early when IsZalsavex2 is false, so Zalsavex1
        // conversions never get a ParentModel.
        if (!IsZalsavex2)
        {
            return;
        }

        // A single reference instance is shared by all converted objects. Retargeting it later
        // updates every object that points at it.
        OwningModel ??= new DomainDocumentAssetReference();

        // Only an entry flagged as a model whose id matches DocumentAssetId counts as the owning
        // model. Any other model assets in the scene are ignored.
        DomainThreeDModelDynamicAsset? modelAsset = flatSceneState?.OfType<DomainThreeDModelDynamicAsset>()
            .FirstOrDefault(m => m.IsModel && m.ObjectId == DocumentAssetId);

        if (modelAsset is not null)
        {
            RegisterOwningModelAsset(modelAsset);
            return;
        }

        // Design app conversion paths may not provide flatSceneState.
        // In that case, lazily synthesize the implicit model node and bind the reference to it.
        EnsureOwningModelTarget();
    }

    /// <summary>
    /// Applies the Zalsavex2 <see cref="DomainObject.ParentModel"/> assignment using the current owning model or,
    /// when present, the nested parent model scope for child model nodes.
    /// </summary>
    public void AssignParentModel(DomainObject domainObject)
    {
        if (!IsZalsavex2)
        {
            return;
        }

        // Nested child models must retain their own parent scope so the JS-style
        // DomainAsset model-unit tree can attach descendants under the child model.
        if (domainObject is DomainThreeDModelDynamicAsset modelAsset && modelAsset.IsModel)
        {
            if (ParentModelScope is not null)
            {
                domainObject.ParentModel = ParentModelScope;
            }

            return;
        }

        if (OwningModel is not null)
            domainObject.ParentModel = OwningModel;
    }

    /// <summary>
    /// Registers the instantiated owning model asset as the target of the cyclic Zalsavex2 reference.
    /// </summary>
    public void RegisterOwningModelAsset(DomainThreeDModelDynamicAsset modelAsset)
    {
        // Preserve the changeset version already known on the cyclic reference.
        // This covers recursive nested-model graphs where the nested asset's
        // ChangesetVersion may still be unset at registration time.
        if (IsZalsavex2 && OwningModel is not null)
        {
            // Keeps the known changeset version only when the same object is re-registered with an
            // unset version (0); a different object id keeps its own version.
            if (OwningModel.HasValue
                && OwningModel.Target.ObjectId == modelAsset.ObjectId
                && modelAsset.ChangesetVersion == 0)
            {
                modelAsset.ChangesetVersion = OwningModel.Target.ChangesetVersion;
            }

            OwningModel.Target = modelAsset;
        }
    }

    /// <summary>
    /// Ensures the Zalsavex2 owning-model reference targets a concrete nested-model asset.
    /// </summary>
    /// <param name="parentModelObjectId">
    /// The identifier of the parent model, or <see langword="null"/> when the object is
    /// at the root level, in which case the parent is the active Rhino document.
    /// </param>
    public void EnsureOwningModelTarget(Guid? parentModelObjectId = null)
    {
        // Does nothing once the reference already has a target, so repeated calls don't replace a
        // registered asset with a thin one.
        if (!IsZalsavex2 || OwningModel is null || OwningModel.HasValue)
        {
            return;
        }

        // The thin placeholder carries only the id, name and parent; other fields stay at their
        // defaults.
        var thinModelAsset = new DomainThreeDModelDynamicAsset
        {
            ObjectId = DocumentAssetId,
            IsModel = true,
            Name = DocumentAssetName,
            ParentObjectId = parentModelObjectId
        };

        RegisterOwningModelAsset(thinModelAsset);
    }
}
