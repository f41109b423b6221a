/*
 * Instance node for a placed Revit link, pairing the RevitLinkInstance with its RevitLinkType,
 * which the base also keeps as Instance and ElementType; neither is null-checked.
 */
using Autodesk.Revit.DB;
using static Zalsavex.Plugin.Core.ValidationExtensions;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public sealed class RevitLinkInstanceNode : RevitInstanceNodeBase
	{
		public RevitLinkInstance RevitLinkInstance { get; set; }

		public RevitLinkType RevitLinkType { get; }

		public RevitLinkInstanceNode(RevitLinkInstance revitLinkInstance, RevitLinkType revitLinkType)
			: base(revitLinkInstance, revitLinkType)
		{
			RevitLinkInstance = revitLinkInstance;
			RevitLinkType = revitLinkType;
		}

		public RevitLinkInstanceNode(RevitLinkInstanceNode source)
			: base(source)
		{
			RevitLinkInstance = source.RevitLinkInstance;
			RevitLinkType = source.RevitLinkType;
		}
	}
}
