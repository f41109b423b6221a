/*
 * Pending conversion for an element instance that also records the referenced asset id and the
 * linked model version. It always passes null section-box and model-scope options to
 * RevitElementConversion, so these instances carry neither cropping nor scope options.
 */
using A = Autodesk.Revit.DB;
using System;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Conversions.Pending {
  public class RevitInstanceConversion : RevitElementConversion {
    public Guid ReferenceAssetId { get; }
    public int LinkedModelVersion { get; }

    public RevitInstanceConversion (
      A.ElementId elementId,
      DomainChangeType changeType,
      Revit3DConversionOptions conversionOptions,
      Guid referenceAssetId,
      Guid zalsavexId,
      Guid parentZalsavexId,
      Guid? version,
      int linkedModelVersion
    )
      : base(
        elementId,
        changeType,
        conversionOptions,
        zalsavexId,
        parentZalsavexId,
        version,
        null,     // sectionBox
        null      // modelScopeOptions
      ) {
      ReferenceAssetId = referenceAssetId;
      LinkedModelVersion = linkedModelVersion;
    }
  }
}
