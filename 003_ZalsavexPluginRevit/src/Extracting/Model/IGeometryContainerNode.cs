/*
 * Marks nodes that hold a mutable list of element nodes as their geometry.
 */
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extracting.Model;

public interface IGeometryContainerNode
{
  List<RevitElementNode> GeometryNodes { get; }
}
