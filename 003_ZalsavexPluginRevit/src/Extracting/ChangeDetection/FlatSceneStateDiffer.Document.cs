using System;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting.ChangeDetection;

/// <summary>
/// The document level of the flat-scene diff: a document node (main or link) against the published state of its asset.
/// </summary>
public sealed partial class FlatSceneStateDiffer
{
  /// <summary>
  /// Gives the document node the domain object of its published asset (a new id when nothing was published) and
  /// diffs its links, CAD links, symbols, instances, element types and elements under that asset. Unit or orientation
  /// changes mark the host document as changed.
  /// </summary>
  private RevitDocumentDifference VisitDocumentNode(
      RevitDocumentNodeBase documentNode,
      FlatSceneStateIndex flatSceneStateIndex,
      ChangesDetectionContext context,
      Guid hostScopeGuid)
  {
    var topLevelAsset = flatSceneStateIndex.TopLevelAsset;
    var documentAssetObjectId = topLevelAsset == null || topLevelAsset.ObjectId == Guid.Empty
        ? Guid.NewGuid()
        : topLevelAsset.ObjectId;
    var persistedDocumentAssetId = PersistenceModelIdHelper.ForModelAsset(documentAssetObjectId, context.IsZalsavex2);

    documentNode.DomainObject = new DomainThreeDModelDynamicAsset
    {
      ObjectId = persistedDocumentAssetId,
      ChangesetVersion = topLevelAsset?.ChangesetVersion ?? 0,
    };

    var diff = new RevitDocumentDifference(documentNode);

    // Links of a link keep the host's scope; links of the main document are scoped by its asset.
    var childHostScopeGuid = documentNode is RevitLinkDocumentNode ? hostScopeGuid : documentAssetObjectId;

    VisitLinks(documentNode.Links, diff.Links, flatSceneStateIndex.Links, context.ForLinks(), documentAssetObjectId, childHostScopeGuid);
    VisitCADLinks(documentNode.CADLinks, diff.CADLinks, flatSceneStateIndex.CADLinks, context, persistedDocumentAssetId);
    VisitSymbols(documentNode.Symbols, diff.Symbols, flatSceneStateIndex.Symbols, new(), context, documentNode);
    VisitInstances(documentNode.Instances, diff.Instances, documentNode.Symbols, documentNode.Links, documentNode.CADLinks,
        flatSceneStateIndex.Components, context, persistedDocumentAssetId);
    VisitElementTypes(documentNode, diff.ElementTypes, flatSceneStateIndex.ElementTypes, context);
    VisitElements(documentNode.Elements, diff.Elements, flatSceneStateIndex.Objects, context, documentNode,
        domainObject => new RevitElementNode { DomainObject = domainObject });
    RemoveUnpublishedWallOpenings(documentNode, diff.Elements, context);

    if (ModelUnitSettingsDiffer(documentNode, topLevelAsset?.ModelUnitSettings, context) ||
        ModelOrientationDiffer(documentNode, topLevelAsset?.AngleToTrueNorth, context.Options))
    {
      diff.MarkHostDocumentChanged();
    }

    return diff;
  }
}
