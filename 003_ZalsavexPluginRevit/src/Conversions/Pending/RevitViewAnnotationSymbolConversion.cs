/*
 * Pending conversion for an annotation symbol in a sheet view, linking it to a container object
 * and an optional view reference. Unlike the conversions that derive their external id from an
 * element id, this one uses the caller-supplied externalId, which must not be null. Its type label
 * is always "ViewAnnotationSymbol".
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models.Domain;
using System;

namespace Zalsavex.Plugin.Revit.Conversions.Pending {
  internal class RevitViewAnnotationSymbolConversion : PendingConversionBase {
    public ElementId AnnotationSymbolElementId { get; }

    public RevitSheetConversionOptions ConversionOptions { get; }

    public Guid AnnotationSymbolZalsavexId { get; }

    public Guid ContainerZalsavexId { get; }

    public Guid? ViewReferenceId { get; }

    public string AnnotationSymbolName { get; }

    public Element AnnotationSymbolElement { get; }

    public override bool IsDesignAppObject => false;

    public RevitViewAnnotationSymbolConversion (
      ElementId annotationSymbolElementId,
      DomainChangeType changeType,
      RevitSheetConversionOptions conversionOptions,
      Guid annotationSymbolZalsavexId,
      Guid containerZalsavexId,
      Guid? viewReferenceId,
      string annotationSymbolName,
      string externalId
    )
      : base(externalId.ThrowIfNull(nameof(externalId)), "ViewAnnotationSymbol", changeType) {
      this.AnnotationSymbolElementId = annotationSymbolElementId.ThrowIfNull(nameof(annotationSymbolElementId));
      this.ConversionOptions = conversionOptions.ThrowIfNull(nameof(conversionOptions));
      this.AnnotationSymbolZalsavexId = annotationSymbolZalsavexId;
      this.ContainerZalsavexId = containerZalsavexId;
      this.ViewReferenceId = viewReferenceId;
      // A null name is stored as an empty string.
      this.AnnotationSymbolName = annotationSymbolName ?? string.Empty;
      // Looked up without a type check, so any kind of element is accepted here.
      this.AnnotationSymbolElement = conversionOptions.Document.GetElement(annotationSymbolElementId);
    }
  }
}
