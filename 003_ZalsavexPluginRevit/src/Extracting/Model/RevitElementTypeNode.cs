/*
 * Node wrapping an ElementType; the typed constructor rejects null, while the parameterless one
 * leaves the type and element null.
 */
using Autodesk.Revit.DB;
using static Zalsavex.Plugin.Core.ValidationExtensions;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public sealed class RevitElementTypeNode : RevitNodeBase
	{
		public ElementType ElementType { get; }

		/// <summary>
		/// Always reads null and ignores writes, including the value the base copy constructor
		/// assigns.
		/// </summary>
		public override bool? IsCropped
		{
			get => null; set { }
		}

		public RevitElementTypeNode()
			: base((Element)null)
		{
		}

		public RevitElementTypeNode(ElementType elementType)
			: base(elementType)
		{
			ElementType = elementType.ThrowIfNull(nameof(elementType));
		}

		public RevitElementTypeNode(RevitElementTypeNode source)
			: base(source)
		{
			ElementType = source.ElementType;
		}
	}
}
