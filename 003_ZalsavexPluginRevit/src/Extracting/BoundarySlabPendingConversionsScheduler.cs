/*
 * Decides whether floors, ceilings and roofs publish as native boundary slabs or as meshes, by
 * filling in the hooks of NativePendingConversionsScheduler. TryScheduleNative first resolves the
 * slab's level to a Zalsavex id through the document node's element map, then hands the slab to
 * RevitPendingConversionsList.BoundarySlab. A false result from either step means nothing is
 * queued for the slab, and the logs say it publishes as a mesh. Slab types take a separate path,
 * filtered by NativeElementTypes.IsSlabType and queued through BoundarySlabType.
 */
using System;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions;
using Zalsavex.Plugin.Revit.Conversions.NativeGeometry;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting
{
	/// <summary>
	/// Schedules <see cref="Floor"/>, <see cref="Ceiling"/> and roof elements, with native slab types.
	/// </summary>
	internal sealed class BoundarySlabPendingConversionsScheduler
		: NativePendingConversionsScheduler
	{
		protected override bool CanSchedule(Element element)
			=> element is Floor or Ceiling or RoofBase;

		/// <summary>
		/// A previous domain object counts as native when it is either a boundary slab or an asset
		/// instance; any other type yields false.
		/// </summary>
		protected override bool WasPublishedAsNative(DomainObject domainObject)
			=> domainObject is DomainBoundarySlab or DomainAssetInstance;

		protected override bool TryScheduleNative(
			RevitPendingConversionsList pendingConversions,
			Revit3DConversionOptions options,
			RevitDocumentNodeBase documentNode,
			RevitElementNode node,
			DomainChangeType changeType,
			Guid typeEntityId,
			RevitSectionBoxInfo? sectionBoxInfo,
			ILogger logger)
		{
			// The cast holds for elements CanSchedule accepts, since Floor, Ceiling and RoofBase
			// all derive from HostObject; any other element would throw InvalidCastException here.
			var element = (HostObject) node.Element;
			// The level is resolved before anything is queued, so a slab on an unpublished level
			// returns false and leaves the list untouched.
			if (!TryResolveLevelEntityId(element.LevelId, documentNode, out var levelEntityId))
			{
				logger.LogWarning("Slab {ElementId} has no level entity. The slab publishes as a mesh.", element.Id.ToLong());
				return false;
			}

			// False when the slab node lacks ids and nothing is queued, so the mesh fallback applies.
			return pendingConversions.BoundarySlab(options, node, changeType, typeEntityId, levelEntityId, sectionBoxInfo);
		}

		protected override void LogStaysNative(ILogger logger, Element element)
			=> logger.LogDebug("Slab {ElementId} stays a native slab. This publish does not update it as a mesh.", element.Id.ToLong());

		protected override void LogStaysMesh(ILogger logger, Element element)
			=> logger.LogDebug("Slab {ElementId} stays a mesh. This publish does not update it as a native slab.", element.Id.ToLong());

		protected override void LogMissingType(ILogger logger, Element element)
			=> logger.LogWarning("Slab {ElementId} has no slab type entity. The slab publishes as a mesh.", element.Id.ToLong());

		/// <summary>
		/// The result depends only on the NativeGeometryExport flag; the element is not inspected.
		/// </summary>
		protected override bool ShouldTraceMesh(Revit3DConversionOptions options, Element element)
			=> options.NativeGeometryExport;

		protected override void LogPublishesAsMesh(ILogger logger, Element element)
			=> logger.LogTrace("Slab {ElementId} publishes as a mesh.", element.Id.ToLong());

		protected override bool CanScheduleType(RevitElementTypeNode node)
			=> NativeElementTypes.IsSlabType(node.ElementType);

		protected override void ScheduleNativeType(
			RevitPendingConversionsList pendingConversions,
			Revit3DConversionOptions options,
			RevitElementTypeNode node,
			DomainChangeType changeType)
			=> pendingConversions.BoundarySlabType(options, node, changeType);

		/// <summary>
		/// A level resolves only when its id is valid, its node exists in this document and it
		/// already has a Zalsavex object id; otherwise entityId stays Guid.Empty.
		/// </summary>
		private static bool TryResolveLevelEntityId(ElementId levelId, RevitDocumentNodeBase documentNode, out Guid entityId)
		{
			// Setting Guid.Empty first assigns the out value on every path, including the false
			// one.
			entityId = Guid.Empty;
			// Short-circuit order matters: an invalid id skips the dictionary lookup. For example,
			// a valid level whose node has a null ZalsavexObjectId still returns false.
			if (levelId != ElementId.InvalidElementId
				&& documentNode.Elements.TryGetValue(levelId, out var levelNode)
				&& levelNode.ZalsavexObjectId is { } zalsavexObjectId)
			{
				entityId = zalsavexObjectId;
				return true;
			}

			return false;
		}
	}
}
