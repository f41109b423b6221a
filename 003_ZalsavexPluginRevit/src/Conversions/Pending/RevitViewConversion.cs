/*
 * Pending conversion for a Revit view. Its external id comes from the element id and the document
 * asset id, and its type label is the view's category name.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using System;

namespace Zalsavex.Plugin.Revit.Conversions.Pending {
  public class RevitViewConversion : PendingConversionBase {
    public ElementId ElementId { get; }

    public View View { get; }

    public RevitSheetConversionOptions ConversionOptions { get; }

    public Guid Version { get; }

    public Guid ZalsavexId { get; }

    public override bool IsDesignAppObject => true;

    public RevitViewConversion (ElementId elementId, DomainChangeType changeType, RevitSheetConversionOptions conversionOptions, Guid zalsavexId)
      : base(ConversionExtensions.ToExternalId(elementId, conversionOptions.DocumentAssetId), GetViewType(elementId, conversionOptions.Document), changeType) {
      this.ElementId = elementId;
      this.ConversionOptions = conversionOptions;
      // An element that is not a View yields a null View, and Version then falls back to
      // Guid.Empty instead of throwing.
      this.View = conversionOptions.Document.GetElement(elementId) as View;
      this.Version = View?.VersionGuid ?? Guid.Empty;
      this.ZalsavexId = zalsavexId;
    }

    /// <summary>
    /// A missing element, a missing category or any exception gives an empty label.
    /// </summary>
    private static string GetViewType (ElementId id, Document document) {
      try {
        return document.GetElement(id)?.Category?.Name ?? string.Empty;
      }
      catch (Exception) {
        return string.Empty;
      }
    }
  }
}
