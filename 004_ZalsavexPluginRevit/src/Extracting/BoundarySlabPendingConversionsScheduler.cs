/*
 * Decides whether floors, ceilings and roofs, and their slab types, are queued for publishing as
 * native boundary slabs, by filling in the hooks of a base scheduler. For each slab element,
 * TryScheduleNative looks up the published entity id of the slab's level. It then passes that id,
 * with the type entity id, to the pending list's BoundarySlab call. Returning false leaves the
 * slab to the mesh path. Slab type nodes are queued through BoundarySlabType. The logging hooks
 * report which path each slab took.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Routes floors, ceilings and roofs and their slab types.
/// Slabs with a level entity publish as <c>DomainBoundarySlab</c>; all others stay meshed.
/// </summary>
internal sealed class BoundarySlabPendingConversionsScheduler : NativePendingConversionsScheduler
{
    #region NativePendingConversionsScheduler — categories

    protected override bool CanSchedule(Element element) =>
        element is Floor or Ceiling or RoofBase;

    /// <summary>
    /// Either a published boundary slab or a published asset instance counts as the native form
    /// here.
    /// </summary>
    protected override bool WasPublishedAsNative(DomainObject domainObject) =>
        domainObject is DomainBoundarySlab or DomainAssetInstance;

    protected override bool TryScheduleNative(
        RevitPendingConversionsList pendingConversions,
        Revit3DConversionOptions options,
        RevitDocumentNodeBase documentNode,
        RevitElementNode node,
        DomainChangeType changeType,
        Guid typeEntityId,
        RevitSectionBoxInfo sectionBoxInfo,
        ILogger logger)
    {
        // Floor, Ceiling and RoofBase all derive from HostObject, which supplies the LevelId read
        // below.
        HostObject slab = (HostObject)node.Element;

        if (TryResolveLevelEntityId(slab.LevelId, documentNode, out Guid levelEntityId))
        {
            // The bool that BoundarySlab returns is passed on. False is reported when the slab
            // node lacks ids and nothing is queued, so the mesh fallback applies.
            return pendingConversions.BoundarySlab(options, node, changeType, typeEntityId, levelEntityId,
                sectionBoxInfo);
        }

        logger.LogWarning(
            "Slab {ElementId} has no level entity. The slab publishes as a mesh.",
            slab.Id.ToLong());

        return false;
    }

    protected override void LogStaysNative(ILogger logger, Element element) =>
        logger.LogDebug(
            "Slab {ElementId} stays a native slab. This publish does not update it as a mesh.",
            element.Id.ToLong());

    protected override void LogStaysMesh(ILogger logger, Element element) =>
        logger.LogDebug(
            "Slab {ElementId} stays a mesh. This publish does not update it as a native slab.",
            element.Id.ToLong());

    protected override void LogMissingType(ILogger logger, Element element) =>
        logger.LogWarning(
            "Slab {ElementId} has no slab type entity. The slab publishes as a mesh.",
            element.Id.ToLong());

    /// <summary>
    /// Mesh tracing depends only on the NativeGeometryExport option, not on the element.
    /// </summary>
    protected override bool ShouldTraceMesh(Revit3DConversionOptions options, Element element) =>
        options.NativeGeometryExport;

    protected override void LogPublishesAsMesh(ILogger logger, Element element) =>
        logger.LogTrace("Slab {ElementId} publishes as a mesh.", element.Id.ToLong());

    #endregion
    #region NativePendingConversionsScheduler — types

    protected override bool CanScheduleType(RevitElementTypeNode node) =>
        NativeElementTypes.IsSlabType(node.ElementType);

    protected override void ScheduleNativeType(
        RevitPendingConversionsList pendingConversions,
        Revit3DConversionOptions options,
        RevitElementTypeNode node,
        DomainChangeType changeType)
    {
        // The bool from BoundarySlabType is not used, so a type node without ids is simply left
        // out of the queue.
        pendingConversions.BoundarySlabType(options, node, changeType);
    }

    #endregion

    /// <summary>
    /// Succeeds only when the level id is valid, is present in the document node's element map, and
    /// that level node has a published id. For example, a slab on a level missing from Elements
    /// yields false and Guid.Empty.
    /// </summary>
    private static bool TryResolveLevelEntityId(
        ElementId levelId,
        RevitDocumentNodeBase documentNode,
        out Guid entityId)
    {
        entityId = Guid.Empty;

        if (levelId != ElementId.InvalidElementId
            && documentNode.Elements.TryGetValue(levelId, out RevitElementNode levelNode)
            && levelNode.ZalsavexObjectId.HasValue)
        {
            // Only HasValue is checked, so a level whose id is Guid.Empty still resolves and is
            // passed on as is.
            entityId = levelNode.ZalsavexObjectId.Value;
            return true;
        }

        return false;
    }
}
