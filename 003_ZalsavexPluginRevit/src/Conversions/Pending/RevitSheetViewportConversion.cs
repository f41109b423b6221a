/*
 * Pending conversion for a viewport placed on a sheet, pairing the viewport and sheet ids with the
 * identifiers assigned to the viewport and the sheet image. Its external id combines the viewport
 * id with the document asset id, and its type label is always "Viewport".
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using System;

namespace Zalsavex.Plugin.Revit.Conversions.Pending {
  internal class RevitSheetViewportConversion : PendingConversionBase {
    public ElementId ViewportId { get; }

    public ElementId SheetId { get; }

    public RevitSheetConversionOptions ConversionOptions { get; }

    public Guid ViewportZalsavexId { get; }

    public Guid SheetImageZalsavexId { get; }

    public Guid? ReferenceViewAssetId { get; }

    public Viewport Viewport { get; }

    /// <summary>
    /// Reported as not a design-application object, unlike the element and view conversions.
    /// </summary>
    public override bool IsDesignAppObject => false;

    public RevitSheetViewportConversion (
      ElementId viewportId,
      ElementId sheetId,
      DomainChangeType changeType,
      RevitSheetConversionOptions conversionOptions,
      Guid viewportZalsavexId,
      Guid sheetImageZalsavexId,
      Guid? referenceViewAssetId
    )
      : base(ConversionExtensions.ToExternalId(viewportId, conversionOptions.DocumentAssetId), typeof(Viewport).Name, changeType) {
      this.ViewportId = viewportId.ThrowIfNull(nameof(viewportId));
      this.SheetId = sheetId.ThrowIfNull(nameof(sheetId));
      this.ConversionOptions = conversionOptions.ThrowIfNull(nameof(conversionOptions));
      this.ViewportZalsavexId = viewportZalsavexId;
      this.SheetImageZalsavexId = sheetImageZalsavexId;
      this.ReferenceViewAssetId = referenceViewAssetId;
      // Resolved by a cast, so this is null when the id does not name a Viewport in the options'
      // document.
      this.Viewport = conversionOptions.Document.GetElement(viewportId) as Viewport;
    }
  }
}
