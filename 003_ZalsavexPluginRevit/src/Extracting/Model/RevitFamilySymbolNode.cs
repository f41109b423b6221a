/*
 * Node for a family symbol that can hold its own geometry nodes, component instances, nested
 * symbols and unused assets. The base wraps GeometrySymbol, while FamilySymbol is stored
 * separately, so the two may differ. The copy constructor either clones the contents recursively
 * or shares the source's collections outright.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using static Zalsavex.Plugin.Core.ValidationExtensions;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public sealed class RevitFamilySymbolNode : RevitNodeBase, IGeometryContainerNode, ISymbolContainerNode
	{
		public List<RevitElementNode> GeometryNodes { get; set; } = new List<RevitElementNode>();

		public Dictionary<ElementId, RevitInstanceNodeBase> Components { get; } = new Dictionary<ElementId, RevitInstanceNodeBase>();

		public Dictionary<ElementId, RevitFamilySymbolNode> Symbols { get; } = new Dictionary<ElementId, RevitFamilySymbolNode>();

		public Dictionary<ElementId, RevitNodeBase> UnusedAssets { get; } = new Dictionary<ElementId, RevitNodeBase>();

		public FamilySymbol GeometrySymbol { get; set; }

		public FamilySymbol FamilySymbol { get; }

		public RevitFamilySymbolNode(FamilySymbol geometrySymbol, FamilySymbol familySymbol)
			: base(geometrySymbol)
		{
			GeometrySymbol = geometrySymbol;
			FamilySymbol = familySymbol;
		}

		/// <summary>
		/// Creates an optionally shallow copy of the provided family symbol.
		/// If a deep copy is requested, the process is done
		/// recursively to all contained family symbols.
		/// </summary>
		public RevitFamilySymbolNode(RevitFamilySymbolNode source, bool deepCopy)
			: base(source)
		{
			GeometrySymbol = source.GeometrySymbol;
			FamilySymbol = source.FamilySymbol;
			// Deep copy clones every geometry node, component and nested symbol, passing deepCopy
			// on through all nested levels; unused asset nodes are still shared by reference.
			if (deepCopy)
			{
				foreach (RevitElementNode element in source.GeometryNodes)
				{
					GeometryNodes.Add(new RevitElementNode(element));
				}
				foreach ((ElementId key, RevitInstanceNodeBase value) in source.Components)
				{
					Components.Add(key, CopyInstanceNode(value));
				}
				foreach ((ElementId key, RevitFamilySymbolNode value) in source.Symbols)
				{
					Symbols.Add(key, new RevitFamilySymbolNode(value, deepCopy));
				}
				foreach ((ElementId key, RevitNodeBase value) in source.UnusedAssets)
				{
					UnusedAssets.Add(key, value);
				}
			}
			else
			{
				// Shallow copy shares the collection objects themselves, so adding to the copy's
				// Symbols or Components also changes the source.
				GeometryNodes = source.GeometryNodes;
				Components = source.Components;
				Symbols = source.Symbols;
				UnusedAssets = source.UnusedAssets;
			}
		}

		/// <summary>
		/// Adds the source's unused assets, then recurses into nested symbols present in both; a
		/// duplicate key makes Add throw.
		/// </summary>
		public void CopyUnusedAssets(RevitFamilySymbolNode source)
		{
			foreach ((ElementId key, RevitNodeBase value) in source.UnusedAssets)
			{
				UnusedAssets.Add(key, value);
			}
			foreach ((ElementId key, RevitFamilySymbolNode value) in source.Symbols)
			{
				if (Symbols.TryGetValue(key, out RevitFamilySymbolNode symbol))
				{
					symbol.CopyUnusedAssets(value);
				}
			}
		}

		/// <summary>
		/// Same dispatch as in RevitDocumentNodeBase; an unrecognised subtype throws
		/// NotSupportedException.
		/// </summary>
		private static RevitInstanceNodeBase CopyInstanceNode(RevitInstanceNodeBase source) => source switch
		{
			RevitFamilyInstanceNode familyInstance => new RevitFamilyInstanceNode(familyInstance),
			RevitLinkInstanceNode linkInstance => new RevitLinkInstanceNode(linkInstance),
			RevitImportInstanceNode importInstance => new RevitImportInstanceNode(importInstance),
			_ => throw new System.NotSupportedException($"Unsupported instance node type: {source.GetType()}")
		};
	}
}
