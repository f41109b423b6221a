using Almetia.Core.Model;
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
using ElementId = Autodesk.Revit.DB.ElementId;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

/// <summary>
/// Core class for differ logic, holding main structures that could be reused and, LEX extraction methods.
/// </summary>
public abstract class RevitDocumentDifferBase
{
    private readonly PerfTracer perfTracer;

    private readonly ILogger logger;

    protected PerfTracer PerfTracer => perfTracer;
    protected ILogger Logger => logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitDocumentDifferBase"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="perfTracer">Optional performance tracer.</param>
    protected RevitDocumentDifferBase(ILogger logger, PerfTracer? perfTracer = null)
    {
        // The tracer may be null despite the non-null type; derived classes reading PerfTracer
        // must allow for that.
        this.perfTracer = perfTracer!;
        this.logger = logger;
    }

    /// <summary>
    /// Gets a value indicating whether the version GUID should be updated for modified elements.
    /// </summary>
    protected abstract bool UpdateVersionGuidForModifiedElements { get; }

    /// <summary>
    /// Processes instance nodes comparing them with stored revisions and populating difference.
    /// </summary>
    /// <param name="instanceNodes">Collection of extracted instance nodes keyed by element id.</param>
    /// <param name="instancesDiff">Output difference to fill.</param>
    /// <param name="symbolNodes">Collection of family symbol asset nodes.</param>
    /// <param name="linkNodes">Collection of link document asset nodes.</param>
    /// <param name="cadLinkNodes">Collection of CAD link document asset nodes.</param>
    /// <param name="instancesIndex">Index of instances from stored state (data nodes).</param>
    /// <param name="parentAssetId">Id of parent asset (resolved from comparison context).</param>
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
        // An empty parent id is treated as missing; nothing is compared, so no deletions are
        // reported either.
        if (parentAssetId is null || parentAssetId == Guid.Empty)
        {
            logger.LogError("No parent for elements.");
            return;
        }
        // Instances are visited before deletions are collected. Deletion looks only at the keys of
        // instanceNodes, so the order does not change the deleted set.
        instanceNodes.ForEach(x => VisitInstancePair(x, instancesDiff, symbolNodes, linkNodes, cadLinkNodes, instancesIndex, parentAssetId.Value, context));
        VisitDeletedObjects(instanceNodes, instancesDiff, instancesIndex, d => new DeletedRevitInstanceNode(d));
    }

    /// <summary>
    /// Processes non-instance element nodes comparing them with stored revisions and populating difference.
    /// Parent asset id is resolved from the document node being processed.
    /// </summary>
    /// <param name="elementNodes">Collection of extracted element nodes keyed by element id.</param>
    /// <param name="elementsDiff">Output difference to fill.</param>
    /// <param name="objectsIndex">Index of objects from stored state (data nodes).</param>
    /// <param name="context">Comparison context.</param>
    /// <param name="documentNode">Document node being processed, the parent is resolved from its domain object.</param>
    /// <param name="createDeleted">Factory creating a deleted node for a removed object.</param>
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
        // Elements are parented to the document's domain object, not to a passed-in asset.
        var parentAssetId = documentNode.DomainObject?.ObjectId;
        if (parentAssetId is null || parentAssetId.Value == Guid.Empty)
        {
            logger.LogError("No parent for elements.");
            return;
        }
        // Every element node is visited, so the created, modified and deleted lists are filled in
        // one pass per collection.
        elementNodes.ForEach(x => VisitElementPair(x, elementsDiff, objectsIndex, context, documentNode));
        VisitDeletedObjects(elementNodes, elementsDiff, objectsIndex, createDeleted);
    }

    /// <summary>
    /// Adds deleted domain objects for all ids present in the stored state but missing from the current document.
    /// </summary>
    /// <param name="instanceNodes">Collection of extracted nodes keyed by element id.</param>
    /// <param name="instancesDiff">Output difference to add deleted objects to.</param>
    /// <param name="instancesIndex">Index of objects from stored state (data nodes).</param>
    /// <param name="createDeleted">Factory creating a deleted node for a removed object.</param>
    protected void VisitDeletedObjects<TRevitNode, TDataNode>(
        Dictionary<ElementId, TRevitNode> instanceNodes,
        Difference<TRevitNode> instancesDiff,
        IReadOnlyDictionary<ElementId, TDataNode> instancesIndex,
        Func<DomainObject, TRevitNode> createDeleted)
        where TRevitNode : RevitNodeBase
        where TDataNode : IDataNode
    {
        // Deleted means stored ids with no current node. Current nodes that were skipped still
        // count as present.
        var deletedInstances = instancesIndex
            .Keys
            .Except(instanceNodes.Keys);

        foreach (var deletedInstanceKey in deletedInstances)
        {
            var deletedInstance = instancesIndex[deletedInstanceKey];
            var parentObjectId = deletedInstance.DomainObject?.ParentObjectId;
            // Stored objects without a container id are logged and left out of Deleted, matching
            // IsValid for existing ones.
            if (parentObjectId is null || parentObjectId.Value == Guid.Empty)
            {
                logger.LogError("State deleted object is invalid and doesn't have container ID.");
                continue;
            }
            instancesDiff.Deleted.Add(createDeleted(deletedInstance.DomainObject!));
        }
    }

    /// <summary>
    /// Resolves the asset node of the instance being processed and sets the asset reference on the instance node.
    /// </summary>
    /// <param name="element">Element being extracted, its type selects the asset collection.</param>
    protected bool TryPopulateInstanceAsset(
        Dictionary<ElementId, RevitFamilySymbolNode> symbolNodes,
        Dictionary<ElementId, RevitLinkDocumentNode> linkNodes,
        Dictionary<ElementId, RevitCADLinkTypeNode> cadLinkNodes,
        RevitInstanceNodeBase instanceNode,
        Element element,
        ChangesDetectionContext context)
    {
        return element switch
        {
            FamilyInstance => TryPopulateFromAssetNodes(symbolNodes, instanceNode, "FamilySymbol"),
            RevitLinkInstance linkInstance => context.IsZalsavex2
                ? TryPopulateLinkInstanceAsset(linkNodes, instanceNode, linkInstance, context)
                : TryPopulateFromAssetNodes(linkNodes, instanceNode, "RevitLinkType"),
            ImportInstance => TryPopulateFromAssetNodes(cadLinkNodes, instanceNode, "CADLinkType"),
            _ => false
        };
    }

    /// <summary>
    /// Resolves a link instance asset against its owner.
    /// Plain instances keep the asset of their link node, instances of a nested link point to the owner asset.
    /// </summary>
    /// <param name="linkNodes">Collection of link document asset nodes.</param>
    /// <param name="instanceNode">Instance node being extracted.</param>
    /// <param name="linkInstance">Link instance being extracted.</param>
    /// <param name="context">Comparison context carrying the resolved link owners.</param>
    protected bool TryPopulateLinkInstanceAsset(
        Dictionary<ElementId, RevitLinkDocumentNode> linkNodes,
        RevitInstanceNodeBase instanceNode,
        RevitLinkInstance linkInstance,
        ChangesDetectionContext context)
    {
        var owner = ResolveLinkOwner(linkNodes, instanceNode, linkInstance, context, out var localLinkNode);
        if (owner is null)
        {
            logger.LogWarning("Link instance {InstanceId} has no loaded linked document in the tree. The instance keeps its published state.", instanceNode.ElementId.ToLong());
            return false;
        }
        if (owner.ZalsavexObjectId is null || owner.ZalsavexObjectId.Value == Guid.Empty)
        {
            logger.LogWarning("The owner link of instance {InstanceId} has no model ID. The instance keeps its published state.", instanceNode.ElementId.ToLong());
            return false;
        }
        // When the owner is the link node of the instance's own type, the ordinary type lookup
        // sets the asset; otherwise the instance is pointed at the owner's asset.
        if (ReferenceEquals(owner, localLinkNode))
            return TryPopulateFromAssetNodes(linkNodes, instanceNode, "RevitLinkType");
        instanceNode.Asset = new AlmetiaReference(owner.ZalsavexObjectId.Value);
        return true;
    }

    /// <summary>
    /// Resolves the owner link asset of a link instance.
    /// Instances of a nested link live in the file of their own link node, they don't match it and resolve through the opened document key.
    /// </summary>
    /// <param name="linkNodes">Collection of link document asset nodes.</param>
    /// <param name="instanceNode">Instance node being extracted.</param>
    /// <param name="linkInstance">Link instance being extracted.</param>
    /// <param name="context">Comparison context carrying the resolved link owners.</param>
    /// <param name="localLinkNode">Link node with the file of the instance, null if not loaded.</param>
    private static RevitLinkDocumentNode? ResolveLinkOwner(
        Dictionary<ElementId, RevitLinkDocumentNode> linkNodes,
        RevitInstanceNodeBase instanceNode,
        RevitLinkInstance linkInstance,
        ChangesDetectionContext context,
        out RevitLinkDocumentNode? localLinkNode)
    {
        // The type id lookup finds the local link node for plain links; a nested link has no such
        // entry, so the owner is resolved through the key built from the link instance.
        return linkNodes.TryGetValue(instanceNode.ElementType.Id, out localLinkNode)
            ? context.LinkOwners.GetOwner(localLinkNode)
            : context.LinkOwners.GetOwner(RevitLinkedDocumentKey.Create(linkInstance));
    }

    /// <summary>
    /// Checks whether the stored state points the instance at a different asset than the current one.
    /// </summary>
    /// <param name="instanceNode">Instance node being extracted.</param>
    /// <param name="index">Index of objects from stored state.</param>
    /// <param name="elementId">Element id of the instance.</param>
    protected static bool ReferenceAssetChanged<TRevitNode, TDataNode>(
        TRevitNode instanceNode,
        IReadOnlyDictionary<ElementId, TDataNode> index,
        ElementId elementId)
        where TRevitNode : RevitInstanceNodeBase
        where TDataNode : IDataNode
    {
        // Without a resolved asset or a stored record there is nothing to compare, so a new
        // instance is never reported as re-pointed.
        if (instanceNode.Asset is null || !index.TryGetValue(elementId, out var previous))
            return false;
        // Only stored asset instances with a non-empty reference are compared; an empty stored
        // reference is treated as unknown, not as a change.
        return previous.DomainObject is DomainAssetInstance assetInstance
               && assetInstance.ReferenceAssetId != Guid.Empty
               && assetInstance.ReferenceAssetId != instanceNode.Asset.ObjectId;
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
        // An instance whose asset cannot be resolved is skipped entirely: it is neither created
        // nor modified. Since it is still in instanceNodes, it is also not reported deleted and
        // keeps its published state.
        if (!TryPopulateInstanceAsset(symbolNodes, linkNodes, cadLinkNodes, pair.Value, pair.Value.Element, context))
            return;
        // The re-pointed asset check applies only when IsZalsavex2 is set.
        VisitPair(pair, elementsDiff, index, parentAssetId, context, context.IsZalsavex2 && ReferenceAssetChanged(pair.Value, index, pair.Key));
    }

    /// <summary>
    /// Visits unique instance of data Node, when parent is taken from the document holding the element.
    /// It compares retrieved node with its analog stored in DB and adds to <param name="objectsDiff"> only if they differ.
    /// An element without a version in the stored state has no visibility info, it is reported as modified.
    /// </summary>
    /// <param name="pair">Element dictionary pair of <see cref="TDataNode"/> provided by database.</param>
    /// <param name="elementsDiff">Differences of the dataset, which is under the visit.</param>
    /// <param name="index">readable-only index of the previous dataset.</param>
    /// <param name="context">Comparison context.</param>
    /// <param name="documentNode">Document node being processed, the parent is resolved from its domain object.</param>
    protected void VisitElementPair<TRevitNode, TDataNode>(
        KeyValuePair<ElementId, TRevitNode> pair,
        Difference<TRevitNode> elementsDiff,
        IReadOnlyDictionary<ElementId, TDataNode> index,
        ChangesDetectionContext context,
        RevitDocumentNodeBase documentNode)
        where TRevitNode : RevitNodeBase
        where TDataNode : IDataNode
    {
        // A stored record that fails IsValid is neither modified nor recreated; the node stays out
        // of the diff.
        if (index.TryGetValue(pair.Key, out var previousNode))
        {
            if (IsValid(previousNode))
            {
                if (Check(pair.Value, previousNode, documentNode, context))
                {
                    elementsDiff.Modified.Add(pair.Value);
                }
            }
            return;
        }
        // The null check in VisitElements guarantees the document's domain object is present here.
        AddToCreate(elementsDiff, documentNode.DomainObject!.ObjectId, pair.Value);
    }

    /// <summary>
    /// Visits unique instance of data Node.
    /// It compares retrieved node with its analog stored in DB and adds to <param name="objectsDiff"> only if they differ.
    /// An element without a version in the stored state has no visibility info, it is reported as modified.
    /// </summary>
    /// <param name="pair">Element dictionary pair of <see cref="TDataNode"/> provided by database.</param>
    /// <param name="elementsDiff">Differences of the dataset, which is under the visit.</param>
    /// <param name="index">readable-only index of the previous dataset.</param>
    /// <param name="parentAssetId">I.D. of the parent asset of the node.</param>
    /// <param name="referenceAssetChanged">True when the instance now points at a different asset than in the stored state.</param>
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
        // The id from the store decides create versus compare. A missing entry gets a fresh object
        // id under parentAssetId.
        if (index.TryGetValue(pair.Key, out var previousNode))
        {
            if (IsValid(previousNode))
            {
                // Non-short-circuit '|' so Check always runs; it assigns the stored DomainObject
                // to the node, which a Modified node must carry even when only the referenced
                // asset changed.
                if (Check(pair.Value, previousNode, context) | referenceAssetChanged)
                {
                    elementsDiff.Modified.Add(pair.Value);
                }
            }
            return;
        }
        AddToCreate(elementsDiff, parentAssetId, pair.Value);
    }

    /// <summary>
    /// Checks whether loaded node is valid, containing necessary step property and reports errors if it is.
    /// </summary>
    /// <param name="objectIndex">Node from the store for comparison.</param>
    protected bool IsValid(IDataNode objectIndex)
    {
        var parentObjectId = objectIndex.DomainObject?.ParentObjectId;
        if (parentObjectId is null || parentObjectId.Value == Guid.Empty)
        {
            logger.LogError("State object is invalid and doesn't have container ID.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks if extracted revit node differs from the data node from store.
    /// </summary>
    /// <param name="node">Extracted revit node.</param>
    /// <param name="objectIndex">Node from the store for comparison.</param>
    /// <param name="forceUpdate">Indicates that comparison result would be set as different.</param>
    protected bool Check<TRevitNode>(
        TRevitNode node,
        IDataNode objectIndex,
        RevitDocumentNodeBase documentNode,
        ChangesDetectionContext context,
        bool? forceUpdate = null)
        where TRevitNode : RevitNodeBase
    {
        // The subcategory test runs only when the base Check finds no change, so it does not
        // overwrite a new version already set.
        return Check(node, objectIndex, context, forceUpdate) ||
               ElementSubcategoryChanged(node.Element, context.CategoriesStateDiff, documentNode);
    }

    /// <summary>
    /// Checks if extracted revit node differs from the data node from store.
    /// </summary>
    /// <param name="node">Extracted revit node.</param>
    /// <param name="objectIndex">Node from the store for comparison.</param>
    /// <param name="forceUpdate">Indicates that comparison result would be set as different.</param>
    protected bool Check<TRevitNode>(TRevitNode node, IDataNode objectIndex, ChangesDetectionContext context, bool? forceUpdate = null)
        where TRevitNode : RevitNodeBase
    {
        // The stored domain object is attached before any early return, so every path that reports
        // Modified leaves the node bound to its published identity.
        node.DomainObject = objectIndex.DomainObject;
        var forceUpdateActual = forceUpdate ?? context.ForceUpdate;
        // The crop test comes first and wins over the modified-set and version tests. A node
        // entering or staying in a shifted cropped box is always reported changed.
        if (CroppedChanged(node.IsCropped, objectIndex.IsCropped, context.SectionBoxChanged))
        {
            // A new version is minted only when the node is cropped now; a node leaving the crop
            // keeps its version and is still reported changed.
            if (node.IsCropped == true)
                node.VersionGuid = Guid.NewGuid();
            return true;
        }
        // With ForceUpdate set and UpdateVersionGuidForModifiedElements false this branch is
        // skipped, and the final return reports the node changed without a new version. With the
        // flag true, modified elements get a new version regardless of ForceUpdate.
        if ((UpdateVersionGuidForModifiedElements || !forceUpdateActual) &&
            context.CurrentModifiedElements.Contains(node.ElementId))
        {
            if (UpdateVersionGuidForModifiedElements)
                node.VersionGuid = Guid.NewGuid();
            return true;
        }
        // forceUpdate passed in overrides the context value; null falls back to
        // context.ForceUpdate.
        return forceUpdateActual || AreVersionsNotEqual(node, objectIndex);
    }

    /// <summary>
    /// Gives the node a new pending domain object under the parent asset and adds it to the created nodes.
    /// </summary>
    /// <param name="elementsDiff">Output difference to add the created node to.</param>
    /// <param name="parentAssetId">Id of the parent asset.</param>
    /// <param name="elementNode">Extracted node to be created.</param>
    protected static void AddToCreate<TRevitNode>(Difference<TRevitNode> elementsDiff, Guid parentAssetId, TRevitNode elementNode)
        where TRevitNode : RevitNodeBase
    {
        // Every created node gets a new random object id, so a node recreated after deletion never
        // reuses its old id.
        elementNode.DomainObject = CreatePendingDomainObject(Guid.NewGuid(), parentAssetId);
        elementsDiff.Created.Add(elementNode);
    }

    /// <summary>
    /// Looks up the asset node of the instance type and sets the asset reference on the instance node.
    /// </summary>
    /// <param name="assetNodes">Collection of asset nodes keyed by element type id.</param>
    /// <param name="instanceNode">Instance node being extracted.</param>
    /// <param name="assetFromTypeName">Name of the asset type used in the log.</param>
    protected bool TryPopulateFromAssetNodes<TAsset, U>(
        Dictionary<ElementId, TAsset> assetNodes,
        U instanceNode,
        string assetFromTypeName)
        where TAsset : RevitNodeBase
        where U : RevitInstanceNodeBase
    {
        // Assets are keyed by the instance's type id, so the dictionaries must be keyed by type
        // ids.
        if (!assetNodes.TryGetValue(instanceNode.ElementType.Id, out var assetNode))
        {
            logger.LogError("No symbol for the FamilyInstance");
            return false;
        }
        // An asset node without a model id cannot be referenced, so the instance is left
        // unresolved.
        if (assetNode.ZalsavexObjectId is null || assetNode.ZalsavexObjectId.Value == Guid.Empty)
        {
            logger.LogError("Referenced asset of {Type} in scene state invalid or no IDs.", assetFromTypeName);
            return false;
        }
        instanceNode.Asset = new AlmetiaReference(assetNode.ZalsavexObjectId.Value);
        return true;
    }

    /// <summary>
    /// Checks if two nodes represent elements with different versions.
    /// Unregistered or unknown elements have no version and are reported as modified,
    /// so that the visibility is evaluated against the current state.
    /// </summary>
    /// <param name="node">Extracted revit node.</param>
    /// <param name="dataNode">Node from the store.</param>
    protected static bool AreVersionsNotEqual(IRevitNode node, IDataNode dataNode)
    {
        // An empty version on either side counts as different, so elements never versioned are
        // always reported changed. For example, node Guid.Empty against a stored version returns
        // true.
        return node.VersionGuid == Guid.Empty ||
               dataNode.VersionGuid == Guid.Empty ||
               node.VersionGuid != dataNode.VersionGuid;
    }

    /// <summary>
    /// Checks whether visibility state of the element might have changed and its version could be updated.
    /// </summary>
    /// <param name="element">Element which might have changed.</param>
    /// <param name="diff">Visibility state difference.</param>
    /// <param name="document">Document, which contains the element.</param>
    protected static bool ElementSubcategoryChanged(Element element, CategoriesStateDiff? diff, RevitDocumentNodeBase document)
    {
        // A null or empty category diff never reports change, so visibility lookups run only when
        // categories changed.
        return diff != null &&
               diff.Count != 0 &&
               VisibilityHelper.CategoryChanged(element, diff, document.GeometryElementCache, document.Document);
    }

    /// <summary>
    /// Indicates a change of a document section box overcropping state.
    /// Becoming cropped and the offset shift of an already cropped box both change the sent mesh.
    /// </summary>
    /// <param name="newCropped">Actual overcropping state of the document.</param>
    /// <param name="oldCropped">Previously published overcropping state of the document.</param>
    /// <param name="sectionBoxChanged">Indicates the overcropping offset vector has changed too.</param>
    protected static bool CroppedChanged(bool? newCropped, bool? oldCropped, bool sectionBoxChanged)
    {
        // Unknown current crop state reports no change, even if the stored state was cropped.
        if (newCropped is null)
            return false;
        // No stored crop state: only a cropped node counts as changed, so null to false is no
        // change.
        if (oldCropped is null)
            return newCropped.Value;
        if (oldCropped.Value != newCropped.Value)
            return true;
        // Same state: only a box that is still cropped and whose offset moved counts as changed.
        // false to false never does.
        return oldCropped.Value && sectionBoxChanged;
    }

    /// <summary>
    /// Inserting a pending record of <see cref="DomainObject"/> type in collection of changes objects.
    /// </summary>
    /// <param name="objectId">The ID of the new object.</param>
    /// <param name="parentAssetId">Id of the parent <see cref="DomainAsset"/>.</param>
    protected static DomainObject CreatePendingDomainObject(Guid objectId, Guid parentAssetId)
    {
        return new DomainObject { ObjectId = objectId, ParentObjectId = parentAssetId };
    }

    /// <summary>
    /// Checks if model unit settings have changed between revisions.
    /// </summary>
    /// <param name="current">Current document node.</param>
    /// <param name="previous">Previous (reference) document node.</param>
    /// <param name="context">Comparison context.</param>
    protected static bool ModelUnitSettingsDiffer(RevitDocumentNodeBase current, RevitDocumentNodeBase previous, ChangesDetectionContext context)
    {
        // With IsZalsavex2 set, missing previous settings count as changed; a null current against
        // non-null previous also differs.
        return context.IsZalsavex2 && previous.ModelUnitSettings?.Equals(current.ModelUnitSettings) != true;
    }

    /// <summary>
    /// Checks if model unit settings have changed compared to published (domain) revision.
    /// </summary>
    /// <param name="current">Current document node.</param>
    /// <param name="published">Published domain model unit settings.</param>
    /// <param name="context">Comparison context.</param>
    protected static bool ModelUnitSettingsDiffer(RevitDocumentNodeBase current, DomainModelUnitSettings? published, ChangesDetectionContext context)
    {
        if (!context.IsZalsavex2)
            return false;
        // No published settings under IsZalsavex2 always counts as changed, so the first publish
        // sends units.
        if (published == null)
            return true;
        return !Equals(published, current.ModelUnitSettings);
    }

    /// <summary>
    /// Checks if model orientation has changed between revisions.
    /// </summary>
    /// <param name="current">Current document node.</param>
    /// <param name="previous">Previous (reference) document node.</param>
    protected static bool ModelOrientationDiffer(RevitDocumentNodeBase current, RevitDocumentNodeBase previous, ChangesDetectionOptions options)
    {
        // Angles are compared within 1e-10, so rounding noise in the stored angle does not cause a
        // change.
        return options.IsZalsavex2 && !previous.AngleToTrueNorth.IsEqualTo(current.AngleToTrueNorth, 1e-10);
    }

    /// <summary>
    /// Checks if model orientation has changed compared to published (domain) revision.
    /// </summary>
    /// <param name="current">Current document node.</param>
    /// <param name="published">Published angle to true north.</param>
    protected static bool ModelOrientationDiffer(RevitDocumentNodeBase current, double? published, ChangesDetectionOptions options)
    {
        // The published angle may be null; comparison goes through the nullable IsEqualTo
        // extension.
        return options.IsZalsavex2 && !published.IsEqualTo(current.AngleToTrueNorth, 1e-10);
    }
}
