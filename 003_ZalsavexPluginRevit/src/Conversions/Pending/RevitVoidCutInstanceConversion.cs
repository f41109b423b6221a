/*
 * Pending conversion for a family instance handled as a void cut, carrying the instance and
 * referenced symbol ids, an optional section box and the instance's world transform. Its external
 * id is built from the instance id and the mesh parent asset id rather than the document asset id.
 * As a result, the same instance can map to different external ids under different mesh parents.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using System;

namespace Zalsavex.Plugin.Revit.Conversions.Pending {
  public class RevitVoidCutInstanceConversion : PendingConversionBase {
    public ElementId InstanceElementId { get; }
    public ElementId ReferencedSymbolId { get; }
    public RevitSectionBoxInfo SectionBox { get; }
    public Guid MeshParentAssetId { get; }
    public Transform WorldTransform { get; }

    public Revit3DConversionOptions ConversionOptions { get; }
    public Element Element { get; }

    public Guid Version { get; }

    public override bool IsDesignAppObject => true;

    public RevitVoidCutInstanceConversion (
      ElementId instanceElementId,
      ElementId referencedSymbolId,
      RevitSectionBoxInfo sectionBox,
      Guid meshParentAssetId,
      Transform worldTransform,
      DomainChangeType changeType,
      Revit3DConversionOptions conversionOptions,
      Guid? version
    )
      : base(ConversionExtensions.ToExternalId(instanceElementId, meshParentAssetId), typeof(RevitVoidCutInstanceConversion).Name, changeType) {
      this.InstanceElementId = instanceElementId.ThrowIfNull(nameof(instanceElementId));
      this.ReferencedSymbolId = referencedSymbolId.ThrowIfNull(nameof(referencedSymbolId));
      this.SectionBox = sectionBox;
      this.MeshParentAssetId = meshParentAssetId;
      // The world transform is required, while the section box may be null.
      this.WorldTransform = worldTransform.ThrowIfNull(nameof(worldTransform));
      this.ConversionOptions = conversionOptions.ThrowIfNull(nameof(conversionOptions));
      this.Element = conversionOptions.Document.GetElement(instanceElementId);
      // Version takes the explicit value first, then the element's VersionGuid, and is Guid.Empty
      // when the element cannot be found.
      this.Version = version ?? Element?.VersionGuid ?? Guid.Empty;
    }
  }
}
