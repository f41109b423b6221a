using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extracting.Model;

/// <summary>
/// Interface for nodes that contain family symbols collection
/// </summary>
public interface ISymbolContainerNode
{
  /// <summary>
  /// Both maps are keyed by ElementId, one entry per id. UnusedAssets keeps assets with no users.
  /// </summary>
  Dictionary<ElementId, RevitFamilySymbolNode> Symbols { get; }
  Dictionary<ElementId, RevitNodeBase> UnusedAssets { get; }
}
