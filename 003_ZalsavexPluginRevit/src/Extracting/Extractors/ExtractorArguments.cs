/*
 * Holds the element an extractor works under, plus an optional link instance containing it; both
 * are set once in the constructor and cannot change.
 */
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors
{
	public class ExtractorArguments
	{
		/// <summary>
		/// Gets the parent <see cref="Element"/>.
		/// </summary>
		public Element ParentElement { get; }

		public RevitLinkInstance ContainingPlacement { get; }

		public ExtractorArguments(Element parent, RevitLinkInstance containingPlacement = null)
		{
			ParentElement = parent;
			ContainingPlacement = containingPlacement;
		}
	}
}
