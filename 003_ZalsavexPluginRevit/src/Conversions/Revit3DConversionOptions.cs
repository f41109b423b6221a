/*
 * Holds the settings for one 3D conversion run of a Revit document. Mesh quality, view, filters,
 * caches and plugin options are fixed at construction, while room-boundary, native-geometry and
 * project settings are set afterwards. A second constructor derives a linked document's options
 * from its host's. For parent-model tracking, the caller sets OwningModel and ParentModelScope.
 * EnsureOwningModelTarget or RegisterOwningModelAsset then fills the owning reference's target,
 * and AssignParentModel stamps each converted object. All three methods do nothing unless the
 * backend is Zalsavex2.
 */
using System;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Options;

namespace Zalsavex.Plugin.Revit.Conversions;

/// <summary>
/// Per-run settings for 3D conversion. Parent-model wiring only applies on the Zalsavex2 backend.
/// </summary>
public class Revit3DConversionOptions : RevitConversionOptionsBase
{
    public View PublishingView { get; }
    public double MeshQuality { get; }
    public string DocumentAssetName { get; }
    public GeometryElementCache GeometryCache { get; }
    public ElementFilter? ElementFilter { get; }
    public CategoriesState? CategoriesState { get; }
    public ImageResolution? ImageResolution { get; }
    public CorePluginOptions CorePluginOptions { get; }
    public ZalsavexBackendVersion Backend => CorePluginOptions.Backend;
    public bool IsZalsavex2 => CorePluginOptions.IsZalsavex2;
    public bool UseGltf { get; }

    public DomainDocumentAssetReference? OwningModel { get; set; }
    public DomainDocumentAssetReference? ParentModelScope { get; set; }
    /// <summary>
    /// Null on any backend but Zalsavex2, even when OwningModel is set.
    /// </summary>
    public DomainDocumentAssetReference? OwningModelReference => IsZalsavex2 ? OwningModel : null;

    public RoomBoundaryOptions RoomBoundaryOptions { get; set; }
    public bool NativeGeometryExport { get; set; }
    public RevitSpatialBoundingElementResolver? RoomBoundingElementResolver { get; set; }

    public RevitFamilySymbolReferenceCache FamilySymbolReferenceCache { get; }

    public Guid ProjectGuid { get; set; }

    /// <summary>
    /// Defaults to <see cref="NativeGeometryIndex.Empty"/>.
    /// </summary>
    public NativeGeometryIndex NativeGeometry { get; set; } = NativeGeometryIndex.Empty;

    public Revit3DConversionOptions(Document document, Guid documentId, Guid documentAssetId, GeometryElementCache cache, UnitSettings unitSettings, double meshQuality, bool useGltf,
        View publishingView, string geometryAssetName, ElementFilter? elementFilter, CategoriesState? categoriesState, ImageResolution? imageResolution, CorePluginOptions corePluginOptions,
        RevitFamilySymbolReferenceCache? familySymbolReferenceCache = null)
        : base(document, documentId, documentAssetId, unitSettings)
    {
        // Only these two are checked; the document, cache, view and nullable filters are stored as
        // given.
        geometryAssetName.ThrowIfNull(nameof(geometryAssetName));
        corePluginOptions.ThrowIfNull(nameof(corePluginOptions));

        GeometryCache = cache;
        // Without a cache from the caller, each options object gets its own empty symbol reference
        // cache.
        FamilySymbolReferenceCache = familySymbolReferenceCache ?? new RevitFamilySymbolReferenceCache();
        MeshQuality = meshQuality;
        UseGltf = useGltf;
        PublishingView = publishingView;
        DocumentAssetName = geometryAssetName;
        ElementFilter = elementFilter;
        CategoriesState = categoriesState;
        ImageResolution = imageResolution;
        CorePluginOptions = corePluginOptions;
    }

    /// <summary>
    /// The options of a linked document, derived from its host's: the link's document, asset, geometry cache and
    /// symbol references, with the host's units, quality, view, filters and settings. Owning models are set by the caller.
    /// </summary>
    public Revit3DConversionOptions(Extracting.Model.RevitDocumentNodeBase linkNode, Revit3DConversionOptions hostOptions)
        : this(linkNode.Document, hostOptions.DocumentId, linkNode.ZalsavexObjectId ?? Guid.Empty, linkNode.GeometryElementCache, hostOptions.Units,
            hostOptions.MeshQuality, hostOptions.UseGltf, hostOptions.PublishingView, hostOptions.DocumentAssetName, hostOptions.ElementFilter,
            hostOptions.CategoriesState, hostOptions.ImageResolution, hostOptions.CorePluginOptions, linkNode.FamilySymbolReferenceCache)
    {
        // The chained constructor leaves these settable members at their defaults, so they are
        // copied from the host here. The link's asset id becomes Guid.Empty when its node has no
        // Zalsavex id.
        RoomBoundaryOptions = hostOptions.RoomBoundaryOptions;
        NativeGeometryExport = hostOptions.NativeGeometryExport;
        RoomBoundingElementResolver = hostOptions.RoomBoundingElementResolver;
        ProjectGuid = hostOptions.ProjectGuid;
        NativeGeometry = hostOptions.NativeGeometry;
    }

    public void AssignParentModel(DomainObject domainObject)
    {
        if (!IsZalsavex2)
        {
            return;
        }

        // A model asset takes ParentModelScope instead of OwningModel. When the chosen reference
        // is null, ParentModel is left as it was, not cleared.
        if (domainObject is DomainThreeDModelDynamicAsset { IsModel: true })
        {
            if (ParentModelScope is not null)
            {
                domainObject.ParentModel = ParentModelScope;
            }

            return;
        }

        if (OwningModel is not null)
        {
            domainObject.ParentModel = OwningModel;
        }
    }

    /// <summary>
    /// Only replaces the target of an OwningModel reference the caller has already set.
    /// </summary>
    public void RegisterOwningModelAsset(DomainThreeDModelDynamicAsset modelAsset)
    {
        if (!IsZalsavex2 || OwningModel is null)
        {
            return;
        }

        if (OwningModel.HasValue)
        {
            var existing = OwningModel.Target;
            // Re-registering the same asset with ChangesetVersion 0 inherits the replaced target's
            // version. With an existing target at 5, a new asset at 0 becomes 5. A new asset at 3
            // keeps 3, as does one with another ObjectId.
            if (existing.ObjectId == modelAsset.ObjectId && modelAsset.ChangesetVersion == 0)
            {
                modelAsset.ChangesetVersion = existing.ChangesetVersion;
            }
        }

        OwningModel.Target = modelAsset;
    }

    /// <summary>
    /// Lazily materialises <see cref="OwningModel"/>'s target the first time it is needed.
    /// </summary>
    public void EnsureOwningModelTarget(Guid? parentModelObjectId = null)
    {
        // Once a target exists, repeated calls keep it. The created model asset uses the document
        // asset id and name. With no target yet, RegisterOwningModelAsset sets it without copying
        // a version.
        if (!IsZalsavex2 || OwningModel is null || OwningModel.HasValue)
        {
            return;
        }

        RegisterOwningModelAsset(new DomainThreeDModelDynamicAsset
        {
            ObjectId = DocumentAssetId,
            IsModel = true,
            Name = DocumentAssetName,
            ParentObjectId = parentModelObjectId
        });
    }
}
