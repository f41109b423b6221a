using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Extracting;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// List of pending conversions to be published
/// </summary>
public class RevitPendingConversionsList : PendingConversionsList
{
    #region Public 

    /// <summary>
    /// The final flag is true only for a create, which marks the document asset as new.
    /// </summary>
    public void DocumentAsset(Revit3DConversionOptions revitConversionOptions, DomainChangeType changeType)
    {
        Add(new RevitDocumentAssetConversion(
            revitConversionOptions.Document,
            revitConversionOptions.DocumentAssetName,
            revitConversionOptions.PublishingView,
            revitConversionOptions.DocumentAssetId,
            revitConversionOptions.DocumentId,
            revitConversionOptions,
            "Document",
            changeType,
            changeType == DomainChangeType.Create));
    }

    /// <summary>
    /// Add Revit Link to conversion list
    /// </summary>
    /// <param name="options"></param>
    /// <param name="parentDocumentNode"></param>
    /// <param name="changeType"></param>
    /// <param name="linkDocumentNode"></param>
    /// <returns>Success</returns>
    public bool RevitLink(
        Revit3DConversionOptions options,
        RevitDocumentNodeBase parentDocumentNode,
        DomainChangeType changeType,
        RevitDocumentNodeBase linkDocumentNode,
        Revit3DConversionOptions modelScopeOptions = null)
    {
        // Guard
        if (!linkDocumentNode.ZalsavexObjectId.HasValue || linkDocumentNode.ZalsavexObjectId.Value == Guid.Empty ||
            !parentDocumentNode.ZalsavexObjectId.HasValue || parentDocumentNode.ZalsavexObjectId.Value == Guid.Empty)
        {
            // Both the link and its parent document need a real, non-empty entity id. Otherwise
            // the link would be queued with no parent to attach to.
            return false;
        }

        // The link publishes as a plain element conversion with no section box. modelScopeOptions
        // is passed through so the linked model can use its own scope.
        Add(new RevitElementConversion(
            linkDocumentNode.ElementId,
            changeType,
            options,
            linkDocumentNode.ZalsavexObjectId.Value,
            parentDocumentNode.ZalsavexObjectId.Value,
            linkDocumentNode.VersionGuid,
            null,
            modelScopeOptions));

        return true;
    }

    /// <summary>
    /// Add CAD Link to conversion list
    /// </summary>
    /// <param name="options"></param>
    /// <param name="parentDocumentNode"></param>
    /// <param name="changeType"></param>
    /// <param name="cadLinkDiff"></param>
    /// <returns>Success</returns>
    public bool CADLink(
        Revit3DConversionOptions options,
        RevitDocumentNodeBase parentDocumentNode,
        DomainChangeType changeType,
        RevitCADLinkDifference cadLinkDiff)
    {
        RevitCADLinkTypeNode node = cadLinkDiff.CADLinkTypeNode;

        // Guard
        if (!node.ZalsavexObjectId.HasValue || node.ZalsavexObjectId.Value == Guid.Empty ||
            !parentDocumentNode.ZalsavexObjectId.HasValue || parentDocumentNode.ZalsavexObjectId.Value == Guid.Empty)
        {
            // CAD link types follow the same rule as Revit links: both ids must be present and
            // non-empty.
            return false;
        }

        Add(new RevitCADLinkTypeConversion(
            node, changeType, options, parentDocumentNode.ZalsavexObjectId.Value));

        return true;
    }

    /// <summary>
    /// Add Family Symbol to conversion list
    /// </summary>
    /// <param name="options"></param>
    /// <param name="documentNode"></param>
    /// <param name="changeType"></param>
    /// <param name="symbol"></param>
    /// <returns>Success</returns>
    public bool FamilySymbol(
        Revit3DConversionOptions options,
        RevitDocumentNodeBase documentNode,
        DomainChangeType changeType,
        RevitFamilySymbolNode symbol)
    {
        // Guard
        if (!symbol.ZalsavexObjectId.HasValue || !documentNode.ZalsavexObjectId.HasValue)
        {
            // Unlike the link guards, this check does not reject Guid.Empty. It only requires that
            // both ids have values.
            return false;
        }

        Add(new RevitFamilySymbolConversion(symbol, changeType, options, documentNode.ZalsavexObjectId.Value));
        return true;
    }

    /// <summary>
    /// Add Instance to conversion list
    /// </summary>
    /// <param name="options"></param>
    /// <param name="node"></param>
    /// <param name="changeType"></param>
    /// <returns>Success</returns>
    public bool Instance(
        Revit3DConversionOptions options,
        RevitInstanceNodeBase node,
        DomainChangeType changeType,
        int? linkedModelVersion = null)
    {
        // Guard
        if (node.Asset is null || !node.ZalsavexObjectId.HasValue || !node.ZalsavexParentObjectId.HasValue)
        {
            // An instance needs its asset, which supplies the object id, plus both entity ids.
            // Without any of them the instance cannot reference its type or parent.
            return false;
        }

        // Version precedence is the linked model version first, then the version from the last
        // published asset instance, then 1. For example, a first publish of an unlinked instance
        // uses 1.
        Add(new RevitInstanceConversion(
            node.ElementId,
            changeType,
            options,
            node.Asset.ObjectId,
            node.ZalsavexObjectId.Value,
            node.ZalsavexParentObjectId.Value,
            node.VersionGuid,
            linkedModelVersion
                ?? (node.DomainObject as DomainAssetInstance)?.Version
                ?? 1));

        return true;
    }

    public bool CroppedInstance(
        Revit3DConversionOptions options,
        RevitInstanceNodeBase node,
        DomainChangeType changeType,
        RevitSectionBoxInfo sectionBoxInfo,
        IReadOnlyDictionary<(Guid, AssetLookupKind, long), Guid> assetIdLookup)
    {
        // The type id comes from the node kind: the symbol for families, the link type for Revit
        // links, the CAD type for imports, and otherwise the element type.
        ElementId typeElementId = node switch
        {
            RevitFamilyInstanceNode fi => fi.FamilySymbol.Id,
            RevitLinkInstanceNode li => li.RevitLinkType.Id,
            RevitImportInstanceNode ii => ii.CADLinkType.Id, 
            _ => node.ElementType.Id
        };

        // This path has no id guard and always reports success. The cropped conversion resolves
        // its asset ids through assetIdLookup.
        Add(new RevitCroppedInstanceConversion(
            node.ElementId,
            typeElementId,
            sectionBoxInfo,
            assetIdLookup,
            changeType,
            options,
            node.VersionGuid));

        return true;
    }

    public void VoidCutInstance(VoidCutScheduledInstance scheduledInstance, DomainChangeType changeType)
    {
        RevitFamilyInstanceNode instance = scheduledInstance.Node;

        // Void-cut instances carry their own conversion options and world transform from the
        // scheduled instance, not shared options.
        Add(new RevitVoidCutInstanceConversion(
            instance.ElementId,
            instance.FamilySymbol.Id,
            scheduledInstance.SectionBox,
            scheduledInstance.MeshParentAssetId,
            scheduledInstance.WorldTransform,
            changeType,
            scheduledInstance.ConversionOptions,
            instance.VersionGuid));
    }

    /// <summary>
    /// Add Spatial element to conversion list
    /// </summary>
    /// <param name="options"></param>
    /// <param name="node"></param>
    /// <param name="changeType"></param>
    /// <returns>Success</returns>
    public bool SpatialElement(
        Revit3DConversionOptions options,
        RevitElementNode node,
        DomainChangeType changeType,
        Guid levelEntityId,
        RevitSectionBoxInfo sectionBoxInfo = null)
    {
        // Node must be already published
        if (!node.ZalsavexObjectId.HasValue || !node.ZalsavexParentObjectId.HasValue)
        {
            return false;
        }

        // In multiuser we must have a parent
        if (options.IsZalsavex2 && levelEntityId == Guid.Empty)
        {
            // When IsZalsavex2 is set, a spatial element with no level is dropped instead of being
            // published without a parent.
            return false;
        }

        Add(new RevitSpatialElementConversion(
            node.ElementId,
            changeType,
            options,
            node.ZalsavexObjectId.Value,
            node.ZalsavexParentObjectId.Value,
            levelEntityId,
            node.VersionGuid,
            sectionBoxInfo));

        return true;
    }

    /// <summary>
    /// Add a storable Wall to the conversion list. Walls take the <see cref="RevitParametricWallConversion"/>
    /// path so endpoints, orientation and base/top level survive the round trip; resolves entity ids via the node.
    /// </summary>
    /// <param name="options">Conversion options for the wall.</param>
    /// <param name="node">The wall node to convert. Must already be published with ids.</param>
    /// <param name="changeType">The change type (create, update, delete).</param>
    /// <param name="wallTypeEntityId">The wall type entity id.</param>
    /// <param name="baseLevelEntityId">The base constraint level entity id.</param>
    /// <param name="baseLevelElevationMeters">The base constraint level elevation in meters.</param>
    /// <param name="topLevelEntityId">The top constraint level entity id (empty when unconstrained).</param>
    /// <param name="topLevelElevationMeters">The top constraint level elevation in meters.</param>
    /// <param name="sectionBoxInfo">Optional section box for cropping at the publish step.</param>
    /// <returns>True when the conversion was queued; false when required ids are missing.</returns>
    public bool Wall(
        Revit3DConversionOptions options,
        RevitElementNode node,
        DomainChangeType changeType,
        Guid wallTypeEntityId,
        Guid baseLevelEntityId,
        double baseLevelElevationMeters,
        Guid topLevelEntityId,
        double topLevelElevationMeters,
        RevitSectionBoxInfo sectionBoxInfo = null)
    {
        // Walls, wall types, openings, slabs and slab types all require the node's own entity id
        // and its parent entity id. Level and type ids are passed through unchecked and may be
        // empty.
        if (!node.ZalsavexObjectId.HasValue || !node.ZalsavexParentObjectId.HasValue)
        {
            return false;
        }

        Add(new RevitParametricWallConversion(
            node.ElementId,
            changeType,
            options,
            node.ZalsavexObjectId.Value,
            node.ZalsavexParentObjectId.Value,
            node.VersionGuid,
            wallTypeEntityId,
            baseLevelEntityId,
            baseLevelElevationMeters,
            topLevelEntityId,
            topLevelElevationMeters,
            sectionBoxInfo));

        return true;
    }

    /// <summary>
    /// Add a storable wall type to the conversion list. Wall types take the
    /// <see cref="RevitParametricWallTypeConversion"/> path so the structure stack and the
    /// per-instance vs per-type split for wall attributes survive the round trip.
    /// </summary>
    /// <param name="options">Conversion options for the wall type.</param>
    /// <param name="node">The wall type node to convert. Must already be published with ids.</param>
    /// <param name="changeType">The change type (create, update, delete).</param>
    /// <returns>True when the conversion was queued; false when required ids are missing.</returns>
    public bool WallType(
        Revit3DConversionOptions options,
        RevitElementTypeNode node,
        DomainChangeType changeType)
    {
        if (!node.ZalsavexObjectId.HasValue || !node.ZalsavexParentObjectId.HasValue)
        {
            return false;
        }

        Add(new RevitParametricWallTypeConversion(
            node.ElementId,
            changeType,
            options,
            node.ZalsavexObjectId.Value,
            node.ZalsavexParentObjectId.Value,
            node.VersionGuid));

        return true;
    }

    /// <summary>
    /// Add a wall opening to the conversion list. The opening takes the
    /// <see cref="RevitWallOpeningConversion"/> path with its host wall id and base level.
    /// </summary>
    /// <param name="options">Conversion options for the wall opening.</param>
    /// <param name="node">The wall-opening node to convert. Must already be published with ids.</param>
    /// <param name="changeType">The change type (create, update, delete).</param>
    /// <param name="wallEntityId">The host wall entity id. Empty for a non-wall host.</param>
    /// <param name="levelEntityId">The base level entity id the rebuild registers under.</param>
    /// <returns>True when the conversion was queued; false when required ids are missing.</returns>
    public bool WallOpening(
        Revit3DConversionOptions options,
        RevitElementNode node,
        DomainChangeType changeType,
        Guid wallEntityId,
        Guid levelEntityId)
    {
        if (!node.ZalsavexObjectId.HasValue || !node.ZalsavexParentObjectId.HasValue)
        {
            return false;
        }

        // wallEntityId is empty when the host is not a wall, and the opening is still queued in
        // that case.
        Add(new RevitWallOpeningConversion(
            node.ElementId,
            changeType,
            options,
            node.ZalsavexObjectId.Value,
            node.ZalsavexParentObjectId.Value,
            node.VersionGuid,
            wallEntityId,
            levelEntityId));

        return true;
    }

    /// <summary>
    /// Add a boundary slab to the conversion list. Slabs take the
    /// <see cref="RevitBoundarySlabConversion"/> path so the native boundary, structure and
    /// base/slope constraints survive; resolves ids via the node.
    /// </summary>
    /// <param name="options">Conversion options for the slab.</param>
    /// <param name="node">The slab node to convert. Must already be published with ids.</param>
    /// <param name="changeType">The change type (create, update, delete).</param>
    /// <param name="slabTypeEntityId">The slab type entity id.</param>
    /// <param name="baseLevelEntityId">The base level entity id.</param>
    /// <param name="sectionBoxInfo">Optional section box for cropping at the publish step.</param>
    /// <returns>True when the conversion was queued; false when required ids are missing.</returns>
    public bool BoundarySlab(
        Revit3DConversionOptions options,
        RevitElementNode node,
        DomainChangeType changeType,
        Guid slabTypeEntityId,
        Guid baseLevelEntityId,
        RevitSectionBoxInfo sectionBoxInfo = null)
    {
        if (!node.ZalsavexObjectId.HasValue || !node.ZalsavexParentObjectId.HasValue)
        {
            return false;
        }

        // baseLevelEntityId is not validated here. The scheduler only passes in a level id that
        // resolved successfully.
        Add(new RevitBoundarySlabConversion(
            node.ElementId,
            changeType,
            options,
            node.ZalsavexObjectId.Value,
            node.ZalsavexParentObjectId.Value,
            node.VersionGuid,
            slabTypeEntityId,
            baseLevelEntityId,
            sectionBoxInfo));

        return true;
    }

    /// <summary>
    /// Add a storable boundary slab type to the conversion list. Slab types take the
    /// <see cref="RevitBoundarySlabTypeConversion"/> path so the structure stack and the
    /// per-instance vs per-type split for slab attributes survive the round trip.
    /// </summary>
    /// <param name="options">Conversion options for the boundary slab type.</param>
    /// <param name="node">The boundary slab type node to convert. Must already be published with ids.</param>
    /// <param name="changeType">The change type (create, update, delete).</param>
    /// <returns>True when the conversion was queued; false when required ids are missing.</returns>
    public bool BoundarySlabType(
        Revit3DConversionOptions options,
        RevitElementTypeNode node,
        DomainChangeType changeType)
    {
        if (!node.ZalsavexObjectId.HasValue || !node.ZalsavexParentObjectId.HasValue)
        {
            return false;
        }

        Add(new RevitBoundarySlabTypeConversion(
            node.ElementId,
            changeType,
            options,
            node.ZalsavexObjectId.Value,
            node.ZalsavexParentObjectId.Value,
            node.VersionGuid));

        return true;
    }

    /// <summary>
    /// Add Element to conversion list
    /// </summary>
    /// <param name="options"></param>
    /// <param name="node"></param>
    /// <param name="changeType"></param>
    /// <returns>Success</returns>
    public bool Element(
        Revit3DConversionOptions options,
        RevitElementNode node,
        DomainChangeType changeType,
        RevitSectionBoxInfo sectionBoxInfo = null)
    {
        // Node must be already published
        if (!node.ZalsavexObjectId.HasValue || !node.ZalsavexParentObjectId.HasValue)
        {
            return false;
        }

        // This is the generic fallback. It has the same published-node requirement, and an
        // optional section box is applied at the publish step.
        Add(new RevitElementConversion(
            node.ElementId,
            changeType,
            options,
            node.ZalsavexObjectId.Value,
            node.ZalsavexParentObjectId.Value,
            node.VersionGuid,
            sectionBoxInfo));

        return true;
    }
    #endregion
}
