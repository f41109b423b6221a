/*
 * Document node for a linked Revit document, tied to the link type that loads it.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public sealed class RevitLinkDocumentNode : RevitDocumentNodeBase
	{
		public RevitLinkType RevitLinkType { get; }

		public RevitLinkDocumentNode(RevitLinkType revitLinkType, Document document, GeometryElementCache geometryElementCache)
			: base(document, geometryElementCache)
		{
			// Assigning Element makes ElementId and VersionGuid resolve through the link type,
			// since the base left their stored values null.
			Element = revitLinkType;
			RevitLinkType = revitLinkType;
			// Unit settings and true north come from the linked document; the copy constructor
			// takes them from the source.
			ModelUnitSettings = RevitModelUnitSettingsMapper.FromDocument(document);
			AngleToTrueNorth = document.GetAngleToTrueNorth();
		}

		public RevitLinkDocumentNode(RevitLinkDocumentNode source)
			: base(source)
		{
			RevitLinkType = source.RevitLinkType;
		}
	}
}
