/*
 * Base node for a Revit document under extraction: links, CAD links, family symbols, element
 * types, elements, instances and unused assets are kept in maps keyed by ElementId, alongside unit
 * settings, the true north angle and two caches. The copy constructor rebuilds the maps with fresh
 * nodes but shares both caches with the source. CopyUnusedAssets later merges unused assets from
 * another tree into this one, following links and symbols whose keys match.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public abstract class RevitDocumentNodeBase : RevitNodeBase, ISymbolContainerNode
	{
        public Document Document { get; }

        public Core.Models.Domain.DomainModelUnitSettings ModelUnitSettings { get; set; }

        public double? AngleToTrueNorth { get; set; }

        public GeometryElementCache GeometryElementCache { get; }

        public RevitFamilySymbolReferenceCache FamilySymbolReferenceCache { get; }

        /// <summary>
        /// The name is the document path, because a document node wraps no element of its own.
        /// </summary>
        public override string Name => Document.PathName;

        public Dictionary<ElementId, RevitLinkDocumentNode> Links { get; } = new Dictionary<ElementId, RevitLinkDocumentNode>();

        public Dictionary<ElementId, RevitCADLinkTypeNode> CADLinks { get; } = new Dictionary<ElementId, RevitCADLinkTypeNode>();

        public Dictionary<ElementId, RevitFamilySymbolNode> Symbols { get; } = new Dictionary<ElementId, RevitFamilySymbolNode>();

        public Dictionary<ElementId, RevitElementTypeNode> ElementTypes { get; } = new Dictionary<ElementId, RevitElementTypeNode>();

        public Dictionary<ElementId, RevitElementNode> Elements { get; } = new Dictionary<ElementId, RevitElementNode>();

        public Dictionary<ElementId, RevitInstanceNodeBase> Instances { get; } = new Dictionary<ElementId, RevitInstanceNodeBase>();

        public Dictionary<ElementId, RevitNodeBase> UnusedAssets { get; } = new Dictionary<ElementId, RevitNodeBase>();

        protected RevitDocumentNodeBase(Document document,
                                        GeometryElementCache geometryElementCache)
            : base((Element)null)
        {
            Document = document;
            GeometryElementCache = geometryElementCache;
            // Each new document node starts an empty family symbol reference cache, while the
            // geometry cache comes from the caller.
            FamilySymbolReferenceCache = new RevitFamilySymbolReferenceCache();
        }

		/// <summary>
		/// Creates a copy of this object for extracting instance of an already processed family.
		/// </summary>
		protected RevitDocumentNodeBase(RevitDocumentNodeBase source)
			: base(source)
		{
			Document = source.Document;
			ModelUnitSettings = source.ModelUnitSettings;
			AngleToTrueNorth = source.AngleToTrueNorth;
			// Both caches are shared by reference, so clearing the geometry cache through the copy
			// also clears it for the source.
			GeometryElementCache = source.GeometryElementCache;
			FamilySymbolReferenceCache = source.FamilySymbolReferenceCache;
			foreach ((ElementId key, RevitLinkDocumentNode value) in source.Links)
			{
				Links.Add(key, new RevitLinkDocumentNode(value));
			}
			foreach ((ElementId key, RevitCADLinkTypeNode value) in source.CADLinks)
			{
				CADLinks.Add(key, new RevitCADLinkTypeNode(value));
			}
			foreach ((ElementId key, RevitFamilySymbolNode value) in source.Symbols)
			{
				// Symbols are deep-copied, which recurses into their nested symbols and
				// components.
				Symbols.Add(key, new RevitFamilySymbolNode(value, true));
			}
			foreach ((ElementId key, RevitElementTypeNode value) in source.ElementTypes)
			{
				ElementTypes.Add(key, new RevitElementTypeNode(value));
			}
			foreach ((ElementId key, RevitElementNode value) in source.Elements)
			{
				Elements.Add(key, new RevitElementNode(value));
			}
			foreach ((ElementId key, RevitInstanceNodeBase value) in source.Instances)
			{
				// CopyInstanceNode keeps the concrete instance node subtype in the copy.
				Instances.Add(key, CopyInstanceNode(value));
			}
			foreach ((ElementId key, RevitNodeBase value) in source.UnusedAssets)
			{
				// Unused asset nodes are copied by reference, not cloned.
				UnusedAssets.Add(key, value);
			}
		}

		/// <summary>
		/// Clears this document's geometry cache, then each linked document's, recursing through
		/// nested links; the family symbol cache is left as is.
		/// </summary>
		public void ClearElementCache()
		{
			GeometryElementCache.Clear();
			foreach ((ElementId _, RevitLinkDocumentNode document) in Links)
			{
				document.ClearElementCache();
			}
		}

		public void CopyUnusedAssets(RevitDocumentNodeBase source)
		{
			// Dictionary.Add throws if a key is already present, so merging the same source twice,
			// or sources with overlapping keys, fails.
			foreach ((ElementId key, RevitNodeBase value) in source.UnusedAssets)
			{
				UnusedAssets.Add(key, value);
			}
			foreach ((ElementId key, RevitLinkDocumentNode value) in source.Links)
			{
				// Links and symbols missing from this node are skipped; only matching keys
				// recurse.
				if (Links.TryGetValue(key, out RevitLinkDocumentNode linkDocument))
				{
					linkDocument.CopyUnusedAssets(value);
				}
			}
			foreach ((ElementId key, RevitFamilySymbolNode value) in source.Symbols)
			{
				if (Symbols.TryGetValue(key, out RevitFamilySymbolNode familySymbol))
				{
					familySymbol.CopyUnusedAssets(value);
				}
			}
		}

		private static RevitInstanceNodeBase CopyInstanceNode(RevitInstanceNodeBase source) => source switch
		{
			RevitFamilyInstanceNode familyInstance => new RevitFamilyInstanceNode(familyInstance),
			RevitLinkInstanceNode linkInstance => new RevitLinkInstanceNode(linkInstance),
			RevitImportInstanceNode importInstance => new RevitImportInstanceNode(importInstance),
			_ => throw new NotSupportedException($"Unsupported instance node type: {source.GetType()}")
		};
	}
}
