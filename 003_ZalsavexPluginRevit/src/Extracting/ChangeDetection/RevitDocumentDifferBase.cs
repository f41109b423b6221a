/*
 * Decides, for each current Revit element or instance node, whether it is created, modified or
 * left alone, by looking it up in a published index keyed by ElementId. VisitInstances and
 * VisitElements walk a node map, send each entry through VisitInstancePair or VisitElementPair
 * into VisitPair or Check, and collect the results in one Difference's Created and Modified lists
 * before handing the same map to VisitDeletedObjects. An instance must first have its referenced
 * asset resolved from symbol, link or CAD link type nodes, or from an owning link document; an
 * instance whose asset cannot be resolved is skipped. Check writes the published DomainObject, and
 * sometimes a new VersionGuid, back onto the node. Static helpers compare cropping, versions,
 * subcategory visibility, unit settings and orientation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Extracting.ChangeDetection;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Helpers;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

public abstract partial class RevitDocumentDifferBase
{
    private readonly ILogger logger;
    private readonly PerfTracer perfTracer;

    /// <summary>
    /// When true, an element listed in CurrentModifiedElements gets a fresh VersionGuid and is
    /// reported as modified even while a forced update is active. When false, that branch runs only
    /// when no update is forced.
    /// </summary>
    protected abstract bool UpdateVersionGuidForModifiedElements { get; }

    protected RevitDocumentDifferBase(ILogger logger, PerfTracer? perfTracer = null)
    {
        this.perfTracer = perfTracer;
        this.logger = logger;
    }

    protected PerfTracer? PerfTracer => perfTracer;

    protected ILogger Logger => logger;

    protected void VisitInstances<TDataNode>(
       Dictionary<ElementId, RevitInstanceNodeBase> instanceNodes,
       Difference<RevitInstanceNodeBase> instancesDiff,
       Dictionary<ElementId, RevitFamilySymbolNode> symbolNodes,
       Dictionary<ElementId, RevitLinkDocumentNode> linkNodes,
       Dictionary<ElementId, RevitCADLinkTypeNode> cadLinkNodes,
       IReadOnlyDictionary<ElementId, TDataNode> instancesIndex,
       ChangesDetectionContext context,
       Guid? parentAssetId)
       where TDataNode : IDataNode
    {
        // A missing or empty parent stops the whole pass, so no instance is created or modified
        // and VisitDeletedObjects is not reached either.
        if (!parentAssetId.HasValue || parentAssetId.Value == Guid.Empty)
        {
            logger.LogError("No parent for elements.");

            return;
        }

        // Each pair resolves its asset before comparison. Created instances get parentAssetId as
        // their parent.
        instanceNodes.ForEach(
            x => VisitInstancePair(
                x,
                instancesDiff,
                symbolNodes,
                linkNodes,
                cadLinkNodes,
                instancesIndex,
                parentAssetId.Value,
                context));

        VisitDeletedObjects(
            instanceNodes,
            instancesDiff,
            instancesIndex,
            d => new DeletedRevitInstanceNode(d));
    }

    protected void VisitElements<TRevitNode, TDataNode>(
        Dictionary<ElementId, TRevitNode> elementNodes,
        Difference<TRevitNode> elementsDiff,
        IReadOnlyDictionary<ElementId, TDataNode> objectsIndex,
        ChangesDetectionContext context,
        RevitDocumentNodeBase documentNode,
        Func<DomainObject, TRevitNode> createDeleted)
        where TRevitNode : RevitNodeBase
    where TDataNode : IDataNode
    {
        // The parent comes from the document node's published domain object. Without a non-empty
        // id the pass is abandoned before any element or deletion is visited.
        if (documentNode.DomainObject?.ObjectId is not { } parentAssetId || parentAssetId == Guid.Empty)
        {
            logger.LogError("No parent for elements.");
            return;
        }

        elementNodes.ForEach(x =>
            VisitElementPair(
                x, elementsDiff, objectsIndex, context, documentNode));

        VisitDeletedObjects(elementNodes, elementsDiff, objectsIndex, createDeleted);
    }

    protected void VisitInstancePair<TRevitNode, TDataNode>(
        KeyValuePair<ElementId, TRevitNode> pair,
        Difference<TRevitNode> elementsDiff,
        Dictionary<ElementId, RevitFamilySymbolNode> symbolNodes,
        Dictionary<ElementId, RevitLinkDocumentNode> linkNodes,
        Dictionary<ElementId, RevitCADLinkTypeNode> cadLinkNodes,
        IReadOnlyDictionary<ElementId, TDataNode> index,
        Guid parentAssetId,
        ChangesDetectionContext context)
        where TRevitNode : RevitInstanceNodeBase
        where TDataNode : IDataNode
    {
        // An instance whose asset cannot be resolved, including any element type the switch does
        // not handle, is neither created nor modified in this pass.
        if (!TryPopulateInstanceAsset(
                symbolNodes,
                linkNodes,
                cadLinkNodes,
                pair.Value,
                pair.Value.Element,
                context))
        {
            return;
        }

        // The reference-asset comparison is evaluated only in Zalsavex2 mode; otherwise the &&
        // short-circuits to false.
        VisitPair(
            pair,
            elementsDiff,
            index,
            parentAssetId,
            context,
            context.IsZalsavex2 && ReferenceAssetChanged(pair.Value, index, pair.Key));
    }

    protected void VisitElementPair<TRevitNode, TDataNode>(
        KeyValuePair<ElementId, TRevitNode> pair,
        Difference<TRevitNode> elementsDiff,
        IReadOnlyDictionary<ElementId, TDataNode> index,
        ChangesDetectionContext context,
        RevitDocumentNodeBase documentNode)
        where TRevitNode : RevitNodeBase
        where TDataNode : IDataNode
    {
        if (index.TryGetValue(
            pair.Key,
            out var objectIndex))
        {
            // An entry that exists in the index but fails IsValid is ignored. It is not treated as
            // new.
            if (!IsValid(
                objectIndex))
            {
                return;
            }

            // This overload also checks subcategory visibility against the document, which
            // VisitPair does not.
            if (Check(
                pair.Value,
                objectIndex,
                documentNode,
                context))
            {
                elementsDiff.Modified.Add(pair.Value);
            }
        }
        else
        {
            // Only new elements reach here. Their parent is the document's object id, which
            // VisitElements has already checked is non-empty.
            AddToCreate(
                elementsDiff,
                documentNode.DomainObject.ObjectId,
                pair.Value);
        }
    }
    protected void VisitPair<TRevitNode, TDataNode>(
        KeyValuePair<ElementId, TRevitNode> pair,
        Difference<TRevitNode> elementsDiff,
        IReadOnlyDictionary<ElementId, TDataNode> index,
        Guid parentAssetId,
        ChangesDetectionContext context,
        bool referenceAssetChanged = false)
        where TRevitNode : RevitNodeBase
        where TDataNode : IDataNode
    {
        if (index.TryGetValue(
            pair.Key,
            out var objectIndex))
        {
            if (!IsValid(
                objectIndex))
            {
                return;
            }

            // A changed reference asset forces Modified even when Check finds nothing. Check still
            // runs first, so the node's DomainObject is always copied from the published entry.
            if (Check(
                pair.Value,
                objectIndex,
                context) || referenceAssetChanged)
            {
                elementsDiff.Modified.Add(pair.Value);
            }
        }
        else
        {
            AddToCreate(
                elementsDiff,
                parentAssetId,
                pair.Value);
        }
    }

    protected bool Check<TRevitNode>(
        TRevitNode node,
        IDataNode objectIndex,
        RevitDocumentNodeBase documentNode,
        ChangesDetectionContext context,
        bool? forceUpdate = null)
        where TRevitNode : RevitNodeBase => Check(node, objectIndex, context, forceUpdate) ||
        ElementSubcategoryChanged(node.Element, context.CategoriesStateDiff, documentNode);

    protected bool Check<TRevitNode>(
        TRevitNode node,
        IDataNode objectIndex,
        ChangesDetectionContext context,
        bool? forceUpdate = null)
        where TRevitNode : RevitNodeBase
    {
        // The node takes over the published identity, so a modified node is written back under its
        // existing object.
        node.DomainObject = objectIndex.DomainObject;
        // A per-call forceUpdate overrides the context setting, including an explicit false.
        var update = forceUpdate ?? context.ForceUpdate;

        // Cropping changes win over every other test. Only a node that is now cropped gets a new
        // VersionGuid; one that became uncropped keeps its version.
        if (CroppedChanged(node.IsCropped, objectIndex.IsCropped, context.SectionBoxChanged))
        {
            if (node.IsCropped == true)
            {
                node.VersionGuid = Guid.NewGuid();
            }

            return true;
        }

        // Example: with the flag false and no forced update, a listed element returns true and
        // keeps its VersionGuid. With the flag true it returns true with a new VersionGuid,
        // whatever the update value.
        if ((UpdateVersionGuidForModifiedElements || !update) &&
            context.CurrentModifiedElements.Contains(node.ElementId))
        {
            if (UpdateVersionGuidForModifiedElements)
            {
                node.VersionGuid = Guid.NewGuid();
            }

            return true;
        }

        // With nothing else triggered, a forced update or any version mismatch marks the node
        // modified.
        return update || AreVersionsNotEqual(node, objectIndex);
    }

    protected static void AddToCreate<TRevitNode>(
        Difference<TRevitNode> elementsDiff,
        Guid parentAssetId,
        TRevitNode elementNode)
    where TRevitNode : RevitNodeBase
    {
        // A created node gets a freshly generated object id under the given parent, and no
        // published data is consulted.
        elementNode.DomainObject = CreatePendingDomainObject(Guid.NewGuid(), parentAssetId);

        elementsDiff.Created.Add(elementNode);
    }

    protected bool TryPopulateInstanceAsset(
        Dictionary<ElementId, RevitFamilySymbolNode> symbolNodes,
        Dictionary<ElementId, RevitLinkDocumentNode> linkNodes,
        Dictionary<ElementId, RevitCADLinkTypeNode> cadLinkNodes,
        RevitInstanceNodeBase instanceNode,
        Element element,
        ChangesDetectionContext context)
    {
        // Link instances use the owner-aware lookup only in Zalsavex2 mode; otherwise they resolve
        // like family and CAD instances through their type node.
        return element switch
        {
            FamilyInstance => TryPopulateFromAssetNodes(
                symbolNodes,
                instanceNode,
                "FamilySymbol"),
            RevitLinkInstance linkInstance => context.IsZalsavex2
                ? TryPopulateLinkInstanceAsset(linkNodes, instanceNode, linkInstance, context)
                : TryPopulateFromAssetNodes(linkNodes, instanceNode, "RevitLinkType"),
            ImportInstance => TryPopulateFromAssetNodes(
                cadLinkNodes,
                instanceNode,
                "CADLinkType"),
            _ => false
        };
    }

    protected bool TryPopulateLinkInstanceAsset(
        Dictionary<ElementId, RevitLinkDocumentNode> linkNodes,
        RevitInstanceNodeBase instanceNode,
        RevitLinkInstance linkInstance,
        ChangesDetectionContext context)
    {
        // localLinkNode is the link type node found under the instance's type id, or null when
        // none is in the map.
        var linkNode = ResolveLinkOwner(linkNodes, instanceNode, linkInstance, context, out var localLinkNode);
        if (linkNode == null)
        {
            logger.LogWarning(
                "Link instance {InstanceId} has no loaded linked document in the tree. The instance keeps its published state.",
                instanceNode.ElementId.ToLong());

            return false;
        }

        if (linkNode.ZalsavexObjectId is not { } zalsavexObjectId || zalsavexObjectId == Guid.Empty)
        {
            logger.LogWarning(
                "The owner link of instance {InstanceId} has no model ID. The instance keeps its published state.",
                instanceNode.ElementId.ToLong());

            return false;
        }

        // When the owner is the instance's own local link node, the asset comes from the type
        // node's id. A link owned by another document's node points at that owner's id instead.
        if (ReferenceEquals(linkNode, localLinkNode))
        {
            return TryPopulateFromAssetNodes(linkNodes, instanceNode, "RevitLinkType");
        }

        instanceNode.Asset = new(zalsavexObjectId);

        return true;
    }

    private static RevitLinkDocumentNode? ResolveLinkOwner(
        Dictionary<ElementId, RevitLinkDocumentNode> linkNodes,
        RevitInstanceNodeBase instanceNode,
        RevitLinkInstance linkInstance,
        ChangesDetectionContext context,
        out RevitLinkDocumentNode localLinkNode)
    {
        // The type node is used as the lookup key when it exists. Otherwise the owner is found by
        // a key built from the link instance itself.
        return linkNodes.TryGetValue(instanceNode.ElementType.Id, out localLinkNode)
            ? context.LinkOwners.GetOwner(localLinkNode)
            : context.LinkOwners.GetOwner(RevitLinkedDocumentKey.Create(linkInstance));
    }

    protected static bool ReferenceAssetChanged<TRevitNode, TDataNode>(
        TRevitNode instanceNode,
        IReadOnlyDictionary<ElementId, TDataNode> index,
        ElementId elementId)
        where TRevitNode : RevitInstanceNodeBase
        where TDataNode : IDataNode
    {
        // Example: published ReferenceAssetId A and current asset id B gives true. An empty
        // published reference, a non-instance published object or no published entry gives false.
        return instanceNode.Asset != null &&
            index.TryGetValue(elementId, out var objectIndex) &&
            objectIndex.DomainObject is DomainAssetInstance published &&
            published.ReferenceAssetId != Guid.Empty &&
            published.ReferenceAssetId != instanceNode.Asset.ObjectId;
    }

    protected bool TryPopulateFromAssetNodes<TAsset, U>(
        Dictionary<ElementId, TAsset> assetNodes,
        U instanceNode,
        string assetFromTypeName)
        where TAsset : RevitNodeBase
        where U : RevitInstanceNodeBase
    {
        // The lookup goes through the instance's element type, so the map must be keyed by type
        // ids.
        if (!assetNodes.TryGetValue(instanceNode.ElementType.Id, out var asset))
        {
            logger.LogError("No symbol for the FamilyInstance");

            return false;
        }

        // A type node that has not been given a non-empty Zalsavex id cannot serve as an asset,
        // and the instance is rejected.
        if (asset.ZalsavexObjectId is not { } zalsavexObjectId || zalsavexObjectId == Guid.Empty)
        {
            logger.LogError("Referenced asset of {Type} in scene state invalid or no IDs.", assetFromTypeName);

            return false;
        }

        instanceNode.Asset = new(zalsavexObjectId);

        return true;
    }

    /// <summary>
    /// An empty Guid on either side counts as a difference, so nodes without a recorded version are
    /// always reported as changed.
    /// </summary>
    protected static bool AreVersionsNotEqual(IRevitNode node, IDataNode dataNode) =>
        node.VersionGuid == Guid.Empty || dataNode.VersionGuid == Guid.Empty || node.VersionGuid != dataNode.VersionGuid;

    protected static bool ElementSubcategoryChanged(
        Element element,
        CategoriesStateDiff diff,
        RevitDocumentNodeBase document) =>
        diff is { Count: > 0 } &&
        VisibilityHelper.CategoryChanged(element, diff, document.GeometryElementCache, document.Document);

    protected static bool CroppedChanged(bool? newCropped, bool? oldCropped, bool sectionBoxChanged)
    {
        // With no current crop state there is nothing to compare. A first recorded state counts as
        // a change only when it is cropped.
        if (newCropped is null)
        {
            return false;
        }

        if (oldCropped is null)
        {
            return (bool)newCropped;
        }

        if (oldCropped.Value != newCropped.Value)
        {
            return true;
        }

        // Example: old true and new true give true only if the section box changed; old false and
        // new false always give false.
        return oldCropped.Value && sectionBoxChanged;
    }

    protected static DomainObject CreatePendingDomainObject(Guid objectId, Guid parentAssetId)
    {
        return new()
        {
            ObjectId = objectId,
            ParentObjectId = parentAssetId
        };
    }

    protected static bool ModelUnitSettingsDiffer(
        RevitDocumentNodeBase current,
        RevitDocumentNodeBase previous,
        ChangesDetectionContext context)
    {
        // Outside Zalsavex2 this is always false. A previous document with null settings makes the
        // ?. yield null, which is not true, so it counts as differing.
        return context.IsZalsavex2 &&
            previous.ModelUnitSettings?.Equals(current.ModelUnitSettings) != true;
    }

    protected static bool ModelUnitSettingsDiffer(
        RevitDocumentNodeBase current,
        DomainModelUnitSettings? published,
        ChangesDetectionContext context)
    {
        if (!context.IsZalsavex2)
        {
            return false;
        }

        // A missing published value counts as a change in Zalsavex2 mode.
        if (published == null)
        {
            return true;
        }

        return !published.Equals(current.ModelUnitSettings);
    }

    /// <summary>
    /// Orientation is compared only in Zalsavex2 mode, using the tolerance of IsEqualTo.
    /// </summary>
    protected static bool ModelOrientationDiffer(
        RevitDocumentNodeBase current,
        RevitDocumentNodeBase previous,
        ChangesDetectionOptions options) =>
        options.IsZalsavex2 && !previous.AngleToTrueNorth.IsEqualTo(current.AngleToTrueNorth);

    /// <summary>
    /// Same rule as the document overload, except the angle comes from published data as a nullable
    /// value. Outside Zalsavex2 the result is always false.
    /// </summary>
    protected static bool ModelOrientationDiffer(
        RevitDocumentNodeBase current,
        double? published,
        ChangesDetectionOptions options) =>
        options.IsZalsavex2 && !published.IsEqualTo(current.AngleToTrueNorth);
}
