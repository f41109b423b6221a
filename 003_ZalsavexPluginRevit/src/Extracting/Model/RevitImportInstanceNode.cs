/*
 * Instance node for an imported CAD instance and its CADLinkType, which the base also keeps as
 * Instance and ElementType.
 */
using Autodesk.Revit.DB;
using static Zalsavex.Plugin.Core.ValidationExtensions;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public sealed class RevitImportInstanceNode : RevitInstanceNodeBase
	{
		public ImportInstance ImportInstance { get; set; }

		public CADLinkType CADLinkType { get; }

		public RevitImportInstanceNode(ImportInstance importInstance, CADLinkType cadLinkType)
			: base(importInstance, cadLinkType)
		{
			// Unlike the family and link instance nodes, both arguments are checked here and null
			// throws.
			ImportInstance = importInstance.ThrowIfNull(nameof(importInstance));
			CADLinkType = cadLinkType.ThrowIfNull(nameof(cadLinkType));
		}

		public RevitImportInstanceNode(RevitImportInstanceNode source)
			: base(source)
		{
			ImportInstance = source.ImportInstance;
			CADLinkType = source.CADLinkType;
		}
	}
}
