/*
 * Shared state for every extracted node: the wrapped element, its id and version GUID, an attached
 * domain object and a crop flag.
 */
using System;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public abstract class RevitNodeBase : IRevitNode
	{
		protected Guid? versionGuid;
		protected ElementId elementId;

		public virtual string Name => Element?.Name ?? string.Empty;

		public ElementId ElementId
		{
			// A stored id wins, then the element's id, then InvalidElementId; VersionGuid falls
			// back the same way to Guid.Empty.
			get => elementId ?? Element?.Id ?? ElementId.InvalidElementId;
			set => elementId = value;
		}

		public Guid VersionGuid
		{
			get => versionGuid ?? Element?.VersionGuid ?? Guid.Empty;
			set => versionGuid = value;
		}

		public Element Element { get; set; }

		public DomainObject DomainObject { get; set; }

		/// <summary>
		/// This and ZalsavexParentObjectId stay null until a DomainObject is attached.
		/// </summary>
		public Guid? ZalsavexObjectId => DomainObject?.ObjectId;

		public Guid? ZalsavexParentObjectId => DomainObject?.ParentObjectId;

		public virtual bool? IsCropped { get; set; }

		protected RevitNodeBase(Element element)
		{
			Element = element;
			// Id and version are captured here, so replacing Element later only changes them when
			// the captured values are null.
			elementId = element?.Id;
			versionGuid = element?.VersionGuid;
		}

		/// <summary>
		/// Creates a copy of this object for extracting an already processed instance of a specific family.
		/// </summary>
		protected RevitNodeBase(RevitNodeBase source)
		{
			versionGuid = source.versionGuid;
			elementId = source.elementId;
			Element = source.Element;
			DomainObject = source.DomainObject;
			IsCropped = source.IsCropped;
		}
	}
}
