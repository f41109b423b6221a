/*
 * Plain node wrapping one Revit element, or none, whose copy constructor shares the same element.
 */
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public sealed class RevitElementNode : RevitNodeBase
	{
		public RevitElementNode()
			: base((Element)null)
		{
		}

		public RevitElementNode(Element element)
			: base(element)
		{
		}

		public RevitElementNode(RevitElementNode source)
			: base(source)
		{
		}
	}
}
