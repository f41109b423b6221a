/*
 * Node for a CAD link type that keeps the import instance it came from and a list of geometry
 * element nodes.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using static Zalsavex.Plugin.Core.ValidationExtensions;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public sealed class RevitCADLinkTypeNode : RevitNodeBase, IGeometryContainerNode
	{
		public CADLinkType CADLinkType { get; }

		public ImportInstance RelatedInstance { get; set; }

		public List<RevitElementNode> GeometryNodes { get; set; } = new List<RevitElementNode>();

		public RevitCADLinkTypeNode(CADLinkType cadLinkType, ImportInstance relatedInstance)
			: base(cadLinkType)
		{
			// Both the type and the instance are required, and a null argument throws.
			CADLinkType = cadLinkType.ThrowIfNull(nameof(cadLinkType));
			RelatedInstance = relatedInstance.ThrowIfNull(nameof(relatedInstance));
		}

		public RevitCADLinkTypeNode(RevitCADLinkTypeNode source)
			: base(source)
		{
			CADLinkType = source.CADLinkType;
			RelatedInstance = source.RelatedInstance;
			// The copy gets new geometry node objects, so editing its list leaves the source
			// untouched, while the wrapped Revit elements are still the same references.
			foreach (RevitElementNode geometryNode in source.GeometryNodes)
			{
				GeometryNodes.Add(new RevitElementNode(geometryNode));
			}
		}
	}
}
