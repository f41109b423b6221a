/*
 * Records, for each family type used in a document tree, the reference planes of one
 * representative instance, expressed in that instance's own coordinates. Collect runs the work
 * inside a transaction that is rolled back. It walks the main document and then, recursively, its
 * linked documents. Along the way it composes link transforms and reference conversions so each
 * plane can be created in the host document. The resulting lists go into each document node's
 * FamilySymbolReferenceCache.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.Revit.Transactions;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Extracting.Services
{
	internal static class RevitFamilySymbolReferenceCollector
	{
		/// <summary>
		/// Reference types are queried in this order, and each one's paired text becomes the plane
		/// label; the order therefore fixes the sequence numbers assigned later.
		/// </summary>
		private static readonly (FamilyInstanceReferenceType Type, string Text)[] ReferenceTypes =
		[
			(FamilyInstanceReferenceType.Left, "left"),
			(FamilyInstanceReferenceType.CenterLeftRight, "center_left_right"),
			(FamilyInstanceReferenceType.Right, "right"),
			(FamilyInstanceReferenceType.Front, "front"),
			(FamilyInstanceReferenceType.CenterFrontBack, "center_front_back"),
			(FamilyInstanceReferenceType.Back, "back"),
			(FamilyInstanceReferenceType.Bottom, "bottom"),
			(FamilyInstanceReferenceType.CenterElevation, "center_elevation"),
			(FamilyInstanceReferenceType.Top, "top"),
			(FamilyInstanceReferenceType.StrongReference, "strong"),
		];

		public static void Collect(RevitMainDocumentNode documentNode, RevitTransactionsService transactionsService, ILogger logger)
		{
			// The transaction is rolled back at the end because it has no other purpose than to create sketch planes -
			// no modification to the document's contents.
			transactionsService.ExecuteInTransactionWithRollback(() =>
				CollectDocument(documentNode, documentNode.Document, Transform.Identity, reference => reference, logger),
				documentNode.Document, "(Zalsavex) Read family references");
		}

		/// <summary>
		/// toHost maps this document's coordinates into the host, and toHostReference turns a
		/// reference from this document into one the host accepts; for the main document both are
		/// identity. The method always returns 0.
		/// </summary>
		private static int CollectDocument(RevitDocumentNodeBase documentNode, Document hostDocument, Transform toHost, Func<Reference, Reference> toHostReference, ILogger logger)
		{
			Dictionary<ElementId, FamilyInstance> familyInstancesBySymbolId = [];
			Dictionary<ElementId, RevitLinkInstance> linkInstancesByTypeId = [];

			foreach (RevitInstanceNodeBase instance in documentNode.Instances.Values)
			{
				switch (instance)
				{
					case RevitFamilyInstanceNode instanceNode:
						// Instances are grouped by the real symbol id obtained through the
						// geometry cache, and only the first instance seen for each id is kept, so
						// one instance stands for its type.
						ElementId realTypeId = instanceNode.FamilyInstance.GetRealSymbolId(documentNode.GeometryElementCache, logger);
						if (!familyInstancesBySymbolId.ContainsKey(realTypeId))
							familyInstancesBySymbolId.Add(realTypeId, instanceNode.FamilyInstance);
						break;
					// Only the first link instance for each link type is kept, and its transform
					// is used for the whole linked document.
					case RevitLinkInstanceNode linkInstance when !linkInstancesByTypeId.ContainsKey(linkInstance.RevitLinkType.Id):
						linkInstancesByTypeId.Add(linkInstance.RevitLinkType.Id, linkInstance.RevitLinkInstance);
						break;
				}
			}

			foreach (KeyValuePair<ElementId, FamilyInstance> pair in familyInstancesBySymbolId)
				documentNode.FamilySymbolReferenceCache.Add(pair.Key, CollectReferencesPlanes(hostDocument, pair.Value, toHost, toHostReference));

			// Recursion happens only for links whose key matches a collected link type id. Each
			// level multiplies in the link's total transform and wraps the reference with
			// CreateLinkReference before applying the outer conversion, so nested links are
			// converted innermost first.
			foreach (KeyValuePair<ElementId, RevitLinkDocumentNode> link in documentNode.Links)
				if (linkInstancesByTypeId.TryGetValue(link.Key, out var linkInstance))
					CollectDocument(link.Value, hostDocument, toHost.Multiply(linkInstance.GetTotalTransform()), reference => toHostReference(reference.CreateLinkReference(linkInstance)), logger);

			return 0;
		}

		private static List<RevitFamilySymbolReferencePlane> CollectReferencesPlanes(Document document, FamilyInstance instance, Transform toHost, Func<Reference, Reference> toHostReference)
		{
			List<RevitFamilySymbolReferencePlane> list = [];
			// toModel undoes both the link chain and the instance placement. For example, with an
			// identity toHost and an instance moved 10 along X, a plane at host X = 10 gets an
			// origin of X = 0.
			Transform toModel = toHost.Multiply(instance.GetTotalTransform()).Inverse;
			// The sequence starts at 1 and increments only when a plane is added, so numbers stay
			// contiguous across all reference types even when references are skipped.
			uint sequence = 1;

			foreach (var (referenceType, text) in ReferenceTypes)
			{
				IList<Reference> references;

				// A reference type that the instance can't report is skipped rather than stopping
				// the whole instance.
				try
				{
					references = instance.GetReferences(referenceType);
				}
				catch (Exception)
				{
					continue;
				}

				if (references is not { Count: > 0 })
					continue;

				foreach (var reference in references)
				{
					SketchPlane plane;

					try
					{
						// The sketch plane is created in the host document from the converted
						// reference, and a reference that can't form a plane is skipped. The
						// rollback in Collect discards these planes.
						plane = SketchPlane.Create(document, toHostReference(reference));
					}
					catch (Exception)
					{
						continue;
					}

					Plane geometry = plane.GetPlane();
					XYZ normal = toModel.OfVector(geometry.Normal);

					// A normal of zero length can't be normalized, so that reference is dropped.
					if (normal.IsZeroLength())
						continue;

					list.Add(new(sequence++, text, toModel.OfPoint(geometry.Origin), normal.Normalize()));
				}
			}

			return list;
		}
	}
}
