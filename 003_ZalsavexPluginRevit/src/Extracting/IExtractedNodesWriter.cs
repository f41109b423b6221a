/*
 * Extractors write their results into this sink. Links, CAD link types and family symbols are
 * exposed as dictionaries keyed by ElementId, while elements, element types and instances can only
 * be added through methods.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Abstraction for extractors to write extracted data (nodes, geometry components).
/// </summary>
public interface IExtractedNodesWriter
{
  Dictionary<ElementId, RevitLinkDocumentNode> Links { get; }
  Dictionary<ElementId, RevitCADLinkTypeNode> CADLinks { get; }
  Dictionary<ElementId, RevitFamilySymbolNode> Symbols { get; }
  /// <summary>
  /// The Is*Seen queries let an extractor test an ElementId before calling the matching Add method;
  /// there is no such query for element types.
  /// </summary>
  bool IsLinkSeen(ElementId elementId);
  bool IsCADLinkTypeSeen(ElementId elementId);
  bool IsSymbolSeen(ElementId elementId);
  bool IsElementSeen(ElementId elementId);
  bool IsInstanceSeen(ElementId elementId);
  void AddRevitLink(RevitLinkDocumentNode linkDocumentNode);
  void AddCADLinkType(RevitCADLinkTypeNode cadLinkTypeNode);
  void AddFamilySymbol(RevitFamilySymbolNode symbolNode);
  void AddElement(RevitElementNode docElementNode);
  void AddElementType(RevitElementTypeNode elementTypeNode);
  void AddInstance(RevitInstanceNodeBase revitFamilyInstanceNode);
}
