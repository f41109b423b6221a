using Almetia.Core.Model;
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public abstract class RevitInstanceNodeBase : RevitNodeBase
	{
		public ElementType ElementType { get; }

		public Instance Instance { get; }

		public AlmetiaReference Asset { get; set; }

		/// <summary>
		/// The element type may be null; no argument is checked.
		/// </summary>
		protected RevitInstanceNodeBase(Instance instance, ElementType type)
			: base(instance)
		{
			Instance = instance;
			ElementType = type;
		}

		/// <summary>
		/// Creates a copy of this object for extracting an already processed instance of a specific family.
		/// </summary>
		protected RevitInstanceNodeBase(RevitInstanceNodeBase source)
			: base(source)
		{
			// These repeat what the base copy constructor already sets; the order does not matter
			// because both copy the same values.
			versionGuid = source.versionGuid;
			elementId = source.elementId;
			Element = source.Element;
			Instance = source.Instance;
			ElementType = source.ElementType;
			DomainObject = source.DomainObject;
			// The asset reference is shared with the source, not cloned.
			Asset = source.Asset;
		}
	}
}
