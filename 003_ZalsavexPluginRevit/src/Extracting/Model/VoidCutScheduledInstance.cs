/*
 * Immutable bundle of a family instance node with the conversion options, mesh parent asset id,
 * section box and world transform that belong with it.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Conversions;
using static Zalsavex.Plugin.Core.ValidationExtensions;

namespace Zalsavex.Plugin.Revit.Extracting.Model
{
	public sealed class VoidCutScheduledInstance
	{
		public RevitFamilyInstanceNode Node { get; }

		public Revit3DConversionOptions ConversionOptions { get; }

		public System.Guid MeshParentAssetId { get; }

		public RevitSectionBoxInfo SectionBox { get; }

		public Transform WorldTransform { get; }

		public VoidCutScheduledInstance(RevitFamilyInstanceNode node,
										Revit3DConversionOptions conversionOptions,
										System.Guid meshParentAssetId,
										RevitSectionBoxInfo sectionBox,
										Transform worldTransform)
		{
			// Node, options and transform throw on null; the section box is not checked and may be
			// null, and the asset id may be Guid.Empty.
			Node = node.ThrowIfNull(nameof(node));
			ConversionOptions = conversionOptions.ThrowIfNull(nameof(conversionOptions));
			MeshParentAssetId = meshParentAssetId;
			SectionBox = sectionBox;
			WorldTransform = worldTransform.ThrowIfNull(nameof(worldTransform));
		}
	}
}
