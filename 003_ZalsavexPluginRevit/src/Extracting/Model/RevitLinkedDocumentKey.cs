using System;
using System.IO;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Extensions;
using static Autodesk.Revit.DB.ModelPathUtils;
using static Zalsavex.Plugin.Revit.Extensions.RevitDocumentExtensions;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	/// <summary>
	/// Represents the key that can be used to look up a linked document once availabe.
	/// Supports looking up both Revit and AutoCAD links.
	/// </summary>
	public sealed record RevitLinkedDocumentKey
	{
		private readonly Guid cloudProjectGuid;
		private readonly Guid cloudModelGuid;
		private readonly string path;

		/// <summary>
		/// Either both GUIDs are set and path is null (cloud), or both GUIDs are Guid.Empty and
		/// path holds an upper-case path.
		/// </summary>
		private RevitLinkedDocumentKey(Guid cloudProjectGuid, Guid cloudModelGuid, string path)
		{
			this.cloudProjectGuid = cloudProjectGuid;
			this.cloudModelGuid = cloudModelGuid;
			this.path = path;
		}

		public Guid CloudProjectGuid => cloudProjectGuid;

		/// <summary>
		/// Gets the cloud model associated with the linked document.
		/// </summary>
		/// <remarks>
		/// For linked documents which are not in the cloud, this will be <see cref="Guid.Empty"/>.
		/// </remarks>
		public Guid CloudModelGuid => cloudModelGuid;

		/// <summary>
		/// Gets the file path of the linked document.
		/// </summary>
		/// <remarks>
		/// For linked "local" documents which are not in the cloud, this will contain the path to the local file.
		/// For linked cloud documents, this will be <see langword="null"/>.
		/// </remarks>
		public string Path => path;

		/// <summary>
		/// Gets a value indicating whether the document is a from the cloud.
		/// </summary>
		public bool IsCloud => CloudModelGuid != Guid.Empty;

		/// <summary>
		/// Creates a new linked document key using the provided document.
		/// </summary>
		public static RevitLinkedDocumentKey Create(Document document)
		{
			// Cloud models are tried first; a cloud model without a model GUID falls back to the
			// path.
			if (document is null)
				return null;

			// If the document is from the cloud, use the GUIDs.
			if (CreateForCloud(document) is RevitLinkedDocumentKey cloudKey)
				return cloudKey;

			// Otherwise, get the actual path of the local model.
			string path = GetCentralModelPath(document)
						  // For a document that is not workshared, this will be the file path.
					   ?? document.PathName;

			return CreateForPath(path);
		}

		/// <summary>
		/// Creates a new linked document key using the provided link type.
		/// </summary>
		public static RevitLinkedDocumentKey Create(RevitLinkType linkType)
		{
			if (linkType is null)
				return null;

			// Any Revit exception, such as a missing external reference, gives a null key instead
			// of an error.
			try
			{
				var linkReference = linkType.GetExternalFileReference();

				if (linkReference is null)
					return null;

				// Paths are upper-cased by CreateForPath, so keys made from a link type and from
				// the loaded document match even when letter case differs.
				string path = ConvertModelPathToUserVisiblePath(linkReference.GetAbsolutePath());

				return CreateForPath(path);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Creates a new linked document key using the provided link instance.
		/// </summary>
		public static RevitLinkedDocumentKey Create(RevitLinkInstance linkInstance)
			// First try and look up the loaded document. If it's not available, look up the link type.
			=> Create(linkInstance.GetLinkDocument())
				?? Create(linkInstance.Document.GetElement(linkInstance.GetTypeId()) as RevitLinkType);

		/// <summary>
		/// Gives the same GUID for the same key and project, because it is derived from the key
		/// text.
		/// </summary>
		public Guid GetDocumentId(Guid projectGuid) => GetStableGuid(projectGuid);

		/// <summary>
		/// Gets a stable GUID from the given <paramref name="scopeGuid"/> and this instance's string form.
		/// </summary>
		public Guid GetStableGuid(Guid scopeGuid) => GetStableGuidFromPath(ToString(), scopeGuid);

		/// <inheritdoc />
		public override string ToString()
		{
			// If the data isn't cloud backed, there's no GUIDs and the path is used.
			if (!IsCloud)
			{
				return path;
			}

			// The GUIDs are always rendered in upper case.
			return $"cloud:{cloudProjectGuid}:{cloudModelGuid}".ToUpperInvariant();
		}

		/// <summary>
		/// A null, empty or blank path gives no key at all.
		/// </summary>
		private static RevitLinkedDocumentKey CreateForPath(string path) => !string.IsNullOrWhiteSpace(path)
			? new RevitLinkedDocumentKey(Guid.Empty, Guid.Empty, path.ToUpperInvariant())
			: null;

		private static RevitLinkedDocumentKey CreateForCloud(Document document)
		{
			if (!document.IsModelInCloud)
				return null;

			try
			{
				var modelPath = document.GetCloudModelPath();

				// If this cloud model does not contain a model GUID, let the key fall back to the path.
				var cloudModelGuid = modelPath.GetModelGUID();
				if (cloudModelGuid == Guid.Empty)
					return null;

				return new RevitLinkedDocumentKey(modelPath.GetProjectGUID(), cloudModelGuid, null);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns null when the document is not workshared or when Revit throws, so the caller
		/// falls back to PathName.
		/// </summary>
		private static string GetCentralModelPath(Document document)
		{
			// A central model will always be workshared.
			if (!document.IsWorkshared)
				return null;

			try
			{
				var modelPath = document.GetWorksharingCentralModelPath();

				return modelPath is not null
					? ConvertModelPathToUserVisiblePath(modelPath)
					: null;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
