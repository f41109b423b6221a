/*
 * Queues pending Revit conversions, one conversion object per call, on the inherited list. Most
 * methods first check that the node carries its own Zalsavex object id and a parent object id.
 * When one is missing they return false and add nothing, which lets callers such as the slab
 * scheduler fall back to a mesh. RevitLink and CADLink also reject Guid.Empty, and FamilySymbol
 * takes its parent from the document node. DocumentAsset, CroppedInstance and VoidCutInstance
 * queue without any check. The methods share no state beyond the list itself.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Extracting;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.ChangeDetection;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting
{
	public class RevitPendingConversionsList : PendingConversionsList
	{
		/// <summary>
		/// Always queues; the final flag is true only when the change is a Create.
		/// </summary>
		public void DocumentAsset(Revit3DConversionOptions revitConversionOptions, DomainChangeType changeType)
			=> this.Add(new RevitDocumentAssetConversion(
				revitConversionOptions.Document,
				revitConversionOptions.DocumentAssetName,
				revitConversionOptions.PublishingView,
				revitConversionOptions.DocumentAssetId,
				revitConversionOptions.DocumentId,
				revitConversionOptions,
				"Document",
				changeType,
				changeType == DomainChangeType.Create
			));

		public bool RevitLink(Revit3DConversionOptions options, RevitDocumentNodeBase parentDocumentNode, DomainChangeType changeType, RevitDocumentNodeBase linkDocumentNode, Revit3DConversionOptions? modelScopeOptions = null)
		{
			// Both the link and its parent document need a non-empty Zalsavex id; if either is
			// missing or Guid.Empty, nothing is queued and the caller sees false.
			if (linkDocumentNode.ZalsavexObjectId is not { } linkObjectId || linkObjectId == Guid.Empty
				|| parentDocumentNode.ZalsavexObjectId is not { } parentObjectId || parentObjectId == Guid.Empty)
			{
				return false;
			}

			// A link is queued as an ordinary element conversion keyed by the link node's element
			// id, with the link's id as object and the parent document's id as parent.
			this.Add(new RevitElementConversion(
				linkDocumentNode.ElementId,
				changeType,
				options,
				linkObjectId,
				parentObjectId,
				linkDocumentNode.VersionGuid,
				modelScopeOptions: modelScopeOptions
			));
			return true;
		}

		public bool CADLink(Revit3DConversionOptions options, RevitDocumentNodeBase parentDocumentNode, DomainChangeType changeType, RevitCADLinkDifference cadLinkDiff)
		{
			// The ids are read from the CAD link type node carried by the difference, so the
			// conversion is built from the type.
			var cadLinkNode = cadLinkDiff.CADLinkTypeNode;
			if (cadLinkNode.ZalsavexObjectId is not { } linkObjectId || linkObjectId == Guid.Empty
				|| parentDocumentNode.ZalsavexObjectId is not { } parentObjectId || parentObjectId == Guid.Empty)
			{
				return false;
			}

			this.Add(new RevitCADLinkTypeConversion(cadLinkNode, changeType, options, parentObjectId));
			return true;
		}

		public bool FamilySymbol(Revit3DConversionOptions options, RevitDocumentNodeBase documentNode, DomainChangeType changeType, RevitFamilySymbolNode symbol)
		{
			// The symbol's own id is only checked for presence; the conversion receives the symbol
			// node, and the document node's id becomes the parent. Guid.Empty is not rejected
			// here.
			if (symbol.ZalsavexObjectId is not { })
				return false;

			if (documentNode.ZalsavexObjectId is not { } documentAssetId)
				return false;

			this.Add(new RevitFamilySymbolConversion(symbol, changeType, options, documentAssetId));
			return true;
		}

		public bool Instance(Revit3DConversionOptions options, RevitInstanceNodeBase node, DomainChangeType changeType, int? linkedModelVersion = null)
		{
			// An instance needs its asset, its own id and its parent asset id; missing any one
			// skips it.
			if (node.Asset == null || node.ZalsavexObjectId is not { } instanceObjectId || node.ZalsavexParentObjectId is not { } parentAssetObjectId)
				return false;

			// The version falls back in order: with no linkedModelVersion and a previous
			// DomainObject that is not an asset instance, the version is 1.
			this.Add(new RevitInstanceConversion(
				node.ElementId,
				changeType,
				options,
				node.Asset.ObjectId,
				instanceObjectId,
				parentAssetObjectId,
				node.VersionGuid,
				linkedModelVersion ?? (node.DomainObject as DomainAssetInstance)?.Version ?? 1
			));
			return true;
		}

		public bool CroppedInstance(Revit3DConversionOptions options, RevitInstanceNodeBase node, DomainChangeType changeType, RevitSectionBoxInfo sectionBoxInfo, IReadOnlyDictionary<(Guid ParentId, AssetLookupKind Kind, long ExternalId), Guid> assetIdLookup)
		{
			// The first matching arm picks the type element: family symbol, link type or CAD link
			// type; any other node uses its ElementType.
			var typeElementId = node switch
			{
				RevitFamilyInstanceNode fi => fi.FamilySymbol.Id,
				RevitLinkInstanceNode li => li.RevitLinkType.Id,
				RevitImportInstanceNode ii => ii.CADLinkType.Id,
				_ => node.ElementType.Id,
			};
			// No id check is made and the method always returns true; ids are left to the
			// conversion, which gets the asset lookup keyed by parent id, kind and external id.
			this.Add(new RevitCroppedInstanceConversion(
				node.ElementId,
				typeElementId,
				sectionBoxInfo,
				assetIdLookup,
				changeType,
				options,
				node.VersionGuid
			));
			return true;
		}

		public void VoidCutInstance(VoidCutScheduledInstance scheduledInstance, DomainChangeType changeType)
		{
			var node = scheduledInstance.Node;
			// The options come from the scheduled instance rather than a parameter, and nothing is
			// reported back to the caller.
			this.Add(new RevitVoidCutInstanceConversion(
				node.ElementId,
				node.FamilySymbol.Id,
				scheduledInstance.SectionBox,
				scheduledInstance.MeshParentAssetId,
				scheduledInstance.WorldTransform,
				changeType,
				scheduledInstance.ConversionOptions,
				node.VersionGuid
			));
		}

		public bool SpatialElement(Revit3DConversionOptions options, RevitElementNode node, DomainChangeType changeType, Guid levelEntityId, RevitSectionBoxInfo? sectionBoxInfo = null)
		{
			if (node.ZalsavexObjectId is not { } zalsavexObjectId || node.ZalsavexParentObjectId is not { } parentAssetObjectId)
				return false;

			// Under Zalsavex2 a spatial element cannot be queued without a level, so an empty level
			// id skips it; otherwise Guid.Empty passes through.
			if (options.IsZalsavex2 && levelEntityId == Guid.Empty)
				return false;

			this.Add(new RevitSpatialElementConversion(node.ElementId, changeType, options, zalsavexObjectId, parentAssetObjectId, levelEntityId, node.VersionGuid, sectionBoxInfo));
			return true;
		}

		public bool Wall(Revit3DConversionOptions options, RevitElementNode node, DomainChangeType changeType, Guid wallTypeEntityId, Guid baseLevelEntityId, double baseLevelElevationMeters, Guid topLevelEntityId, double topLevelElevationMeters, RevitSectionBoxInfo? sectionBoxInfo = null)
		{
			if (node.ZalsavexObjectId is not { } zalsavexObjectId || node.ZalsavexParentObjectId is not { } parentAssetObjectId)
				return false;

			// Type and level ids and elevations pass through unchecked, so Guid.Empty reaches the
			// conversion; only SpatialElement rejects an empty level, and only under Zalsavex2.
			this.Add(new RevitParametricWallConversion(
				node.ElementId, changeType, options,
				zalsavexObjectId, parentAssetObjectId, node.VersionGuid,
				wallTypeEntityId,
				baseLevelEntityId, baseLevelElevationMeters,
				topLevelEntityId, topLevelElevationMeters,
				sectionBoxInfo
			));
			return true;
		}

		public bool WallType(Revit3DConversionOptions options, RevitElementTypeNode node, DomainChangeType changeType)
		{
			if (node.ZalsavexObjectId is not { } zalsavexObjectId || node.ZalsavexParentObjectId is not { } parentAssetObjectId)
				return false;

			this.Add(new RevitParametricWallTypeConversion(node.ElementId, changeType, options, zalsavexObjectId, parentAssetObjectId, node.VersionGuid));
			return true;
		}

		public bool WallOpening(Revit3DConversionOptions options, RevitElementNode node, DomainChangeType changeType, Guid wallEntityId, Guid levelEntityId)
		{
			if (node.ZalsavexObjectId is not { } zalsavexObjectId || node.ZalsavexParentObjectId is not { } parentAssetObjectId)
				return false;

			// The wall and level entity ids are passed through as given, without any empty check.
			this.Add(new RevitWallOpeningConversion(node.ElementId, changeType, options, zalsavexObjectId, parentAssetObjectId, node.VersionGuid, wallEntityId, levelEntityId));
			return true;
		}

		public bool BoundarySlab(Revit3DConversionOptions options, RevitElementNode node, DomainChangeType changeType, Guid slabTypeEntityId, Guid baseLevelEntityId, RevitSectionBoxInfo? sectionBoxInfo = null)
		{
			if (node.ZalsavexObjectId is not { } zalsavexObjectId || node.ZalsavexParentObjectId is not { } parentAssetObjectId)
				return false;

			// The type and level ids are queued as given; the slab scheduler resolves the level
			// before calling, but this method does not check either.
			this.Add(new RevitBoundarySlabConversion(
				node.ElementId, changeType, options,
				zalsavexObjectId, parentAssetObjectId, node.VersionGuid,
				slabTypeEntityId, baseLevelEntityId,
				sectionBoxInfo
			));
			return true;
		}

		public bool BoundarySlabType(Revit3DConversionOptions options, RevitElementTypeNode node, DomainChangeType changeType)
		{
			if (node.ZalsavexObjectId is not { } zalsavexObjectId || node.ZalsavexParentObjectId is not { } parentAssetObjectId)
				return false;

			// Needs the same two ids as the slab itself; a false return leaves the type unqueued.
			this.Add(new RevitBoundarySlabTypeConversion(node.ElementId, changeType, options, zalsavexObjectId, parentAssetObjectId, node.VersionGuid));
			return true;
		}

		public bool Element(Revit3DConversionOptions options, RevitElementNode node, DomainChangeType changeType, RevitSectionBoxInfo? sectionBoxInfo = null)
		{
			if (node.ZalsavexObjectId is not { } zalsavexObjectId || node.ZalsavexParentObjectId is not { } parentAssetObjectId)
				return false;

			// The generic fallback, with the same two-id requirement as the typed methods and an
			// optional section box.
			this.Add(new RevitElementConversion(node.ElementId, changeType, options, zalsavexObjectId, parentAssetObjectId, node.VersionGuid, sectionBoxInfo));
			return true;
		}
	}
}
