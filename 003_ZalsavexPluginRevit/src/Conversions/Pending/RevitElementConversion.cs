/*
 * Pending conversion record for one Revit element in a 3D export, holding its id, the resolved
 * Element, the conversion options and the identifiers assigned to it. The base class receives an
 * external id built from the element id and the document asset id, plus a type label from
 * GetElementType. The constructor then resolves the element from the options' document and fixes
 * its version.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System;
using A = Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Conversions.Pending {
  public class RevitElementConversion : PendingConversionBase {
    public A.ElementId ElementId { get; }

    public A.Element Element { get; }

    public Revit3DConversionOptions ConversionOptions { get; }

    public Guid Version { get; }

    public Guid ZalsavexId { get; }

    public Guid ZalsavexParentId { get; }

    /// <summary>
    /// The only settable member; every other property is fixed at construction.
    /// </summary>
    public bool EmptyGeometry { get; set; }

    public RevitSectionBoxInfo SectionBoxInfo { get; }

    public Revit3DConversionOptions ModelScopeOptions { get; }

    public override bool IsDesignAppObject => true;

    public RevitElementConversion (
      ElementId elementId,
      DomainChangeType changeType,
      Revit3DConversionOptions conversionOptions,
      Guid zalsavexId,
      Guid parentZalsavexId,
      Guid? version,
      RevitSectionBoxInfo sectionBoxInfo = null,
      Revit3DConversionOptions modelScopeOptions = null
    )
      : base(ConversionExtensions.ToExternalId(elementId, conversionOptions.DocumentAssetId), GetElementType(elementId, conversionOptions.Document), changeType) {
      ElementId = elementId.ThrowIfNull(nameof(elementId));
      ConversionOptions = conversionOptions.ThrowIfNull(nameof(conversionOptions));
      Element = conversionOptions.Document.GetElement(elementId);
      // An explicit version takes precedence; otherwise the element's current VersionGuid is used.
      Version = version ?? Element.VersionGuid;
      ZalsavexId = zalsavexId;
      ZalsavexParentId = parentZalsavexId;
      SectionBoxInfo = sectionBoxInfo;
      ModelScopeOptions = modelScopeOptions;
    }

    /// <summary>
    /// Returns "FamilyName-TypeName" when the element's type is an ElementType, so family Door with
    /// type 900x2100 gives "Door-900x2100". Otherwise it returns the category name. A missing
    /// element, a missing category or any exception gives an empty string.
    /// </summary>
    private static string GetElementType (ElementId id, Document document) {
      try {
        var element = document.GetElement(id);
        if (element == null)
          return string.Empty;

        // For element instances, use the element type's family name and type name
        if (document.GetElement(element.GetTypeId()) is ElementType elementType) {
          return elementType.FamilyName + "-" + elementType.Name;
        }

        // For non-instance elements (like levels, grids, etc.), use the category
        return element.Category?.Name ?? string.Empty;
      }
      catch (Exception) {
        return string.Empty;
      }
    }
  }
}
