/*
 * Maps the simple class name of each listed node type to its Type, for example "RevitElementNode"
 * to typeof(RevitElementNode).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public class RevitNodeTypesMap
	{
		public Dictionary<string, Type> NameTypeMap { get; }

		public RevitNodeTypesMap()
		{
			var types = new Type[]
			{
				typeof(RevitMainDocumentNode),
				typeof(RevitLinkDocumentNode),
				typeof(RevitLinkInstanceNode),
				typeof(RevitCADLinkTypeNode),
				typeof(RevitImportInstanceNode),
				typeof(RevitFamilySymbolNode),
				typeof(RevitFamilyInstanceNode),
				typeof(RevitElementNode),
				typeof(RevitElementTypeNode)
			};

			// ToDictionary throws on a repeated key, so every listed type needs a distinct Name.
			NameTypeMap = types.ToDictionary(e => e.Name, e => e);
		}
	}
}
