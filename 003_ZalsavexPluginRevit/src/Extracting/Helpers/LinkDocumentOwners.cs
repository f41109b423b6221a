using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Extracting.Helpers
{
	/// <summary>
	/// Maps each linked document to the link node that first reached it. Other link nodes for the same
	/// document resolve to that owner.
	/// </summary>
	public sealed class LinkDocumentOwners
	{
		/// <summary>
		/// Shared instance with no owners; every link node then owns itself.
		/// </summary>
		public static LinkDocumentOwners Empty { get; } = new([]);

		private readonly Dictionary<RevitLinkedDocumentKey, RevitLinkDocumentNode> ownersByKey;

		private LinkDocumentOwners(Dictionary<RevitLinkedDocumentKey, RevitLinkDocumentNode> ownersByKey)
		{
			this.ownersByKey = ownersByKey;
		}

		public static LinkDocumentOwners Build(RevitDocumentNodeBase rootNode, bool isZalsavex2)
		{
			// Ownership sharing only applies in Zalsavex2 mode; otherwise each link node is treated
			// as its own owner.
			if (!isZalsavex2)
				return Empty;

			Dictionary<RevitLinkedDocumentKey, RevitLinkDocumentNode> ownersByKey = [];

			CollectOwners(rootNode, ownersByKey);

			return new(ownersByKey);
		}

		public static RevitLinkedDocumentKey? GetKey(RevitLinkDocumentNode linkNode)
		{
			// A document that is no longer valid must not be used for the key, so the link type is
			// tried next.
			RevitLinkedDocumentKey? key = linkNode.Document?.IsValidObject == true ? RevitLinkedDocumentKey.Create(linkNode.Document) : null;

			if (key != null)
				return key;

			// Without a valid document, the key is taken from the link type.
			return linkNode.RevitLinkType?.IsValidObject == true ? RevitLinkedDocumentKey.Create(linkNode.RevitLinkType) : null;
		}

		public RevitLinkDocumentNode? GetOwner(RevitLinkedDocumentKey? key) => key != null && ownersByKey.TryGetValue(key, out RevitLinkDocumentNode? owner) ? owner : null;

		/// <summary>
		/// A node with no key, or one never collected, falls back to owning itself.
		/// </summary>
		public RevitLinkDocumentNode GetOwner(RevitLinkDocumentNode linkNode) => GetOwner(GetKey(linkNode)) ?? linkNode;

		public bool IsOwner(RevitLinkDocumentNode linkNode) => GetOwner(linkNode) == linkNode;

		/// <summary>
		/// Finds the owning link node whose model carries the given identity.
		/// </summary>
		public RevitLinkDocumentNode? FindByModelId(Guid modelId) => ownersByKey.Values.FirstOrDefault(owner => owner.ZalsavexObjectId == modelId);

		/// <summary>
		/// Depth-first, so a link reached through an earlier branch owns its document over later,
		/// possibly shallower, occurrences.
		/// </summary>
		private static void CollectOwners(RevitDocumentNodeBase documentNode, Dictionary<RevitLinkedDocumentKey, RevitLinkDocumentNode> ownersByKey)
		{
			foreach (RevitLinkDocumentNode linkNode in documentNode.Links.Values)
			{
				RevitLinkedDocumentKey? key = GetKey(linkNode);

				if (key != null && !ownersByKey.ContainsKey(key))
					ownersByKey.Add(key, linkNode);

				// Nested links are walked even when this node is not the owner, so their own
				// documents still get owners.
				CollectOwners(linkNode, ownersByKey);
			}
		}
	}
}
