using System;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

/// <summary>
/// The document level of the node-to-node diff: a document node (main or link) against its previous extraction.
/// </summary>
public sealed partial class DocumentNodeDiffer
{
    /// <summary>
    /// The current node takes over the asset of the previous one (a new asset when the previous node has none, as a
    /// new link has) and its links, CAD links, symbols, instances, element types and elements are diffed under it.
    /// Unit or orientation changes mark the host document as changed.
    /// </summary>
    private RevitDocumentDifference VisitDocumentNode(
        RevitDocumentNodeBase current,
        RevitDocumentNodeBase previous,
        ChangesDetectionContext context)
    {
        var documentAssetId = previous.ZalsavexObjectId is { } previousAssetId && previousAssetId != Guid.Empty
            ? previousAssetId
            : Guid.NewGuid();
        current.DomainObject = previous.DomainObject is DomainThreeDModelDynamicAsset previousAsset
            ? previousAsset
            : new DomainThreeDModelDynamicAsset { ObjectId = documentAssetId };

        var diff = new RevitDocumentDifference(current);

        VisitLinks(current, diff.Links, previous, context.ForLinks());
        VisitCADLinks(current, diff.CADLinks, previous, context, documentAssetId);
        VisitSymbols(current, diff.Symbols, previous, new(), context, current);
        VisitInstances(current.Instances, diff.Instances, current.Symbols, current.Links, current.CADLinks, previous.Instances, context, documentAssetId);
        VisitElementTypes(current, diff.ElementTypes, previous, context);
        VisitElements(current.Elements, diff.Elements, previous.Elements, context, current,
            domainObject => new RevitElementNode { DomainObject = domainObject });

        if (ModelUnitSettingsDiffer(current, previous, context) || ModelOrientationDiffer(current, previous, context.Options))
        {
            diff.MarkHostDocumentChanged();
        }

        return diff;
    }
}
