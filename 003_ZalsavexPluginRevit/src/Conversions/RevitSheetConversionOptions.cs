/*
 * Carries the settings for Revit conversions. A base class holds the Revit document, two
 * identifiers and unit settings, and the sheet variant adds an image resolution. Every value is
 * set once in a constructor and is read-only afterwards.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models;
using System;

namespace Zalsavex.Plugin.Revit.Conversions
{
    public abstract class RevitConversionOptionsBase
    {
        public Document Document { get; }
        public Guid DocumentId { get; }
        public Guid DocumentAssetId { get; }
        public UnitSettings Units { get; }

        protected RevitConversionOptionsBase(Document document, Guid documentId, Guid documentAssetId, UnitSettings units)
        {
            // Only the document goes through ThrowIfNull; the other arguments are stored as given,
            // without checks.
            Document = document.ThrowIfNull(nameof(document));
            DocumentId = documentId;
            DocumentAssetId = documentAssetId;
            Units = units;
        }
    }

    public class RevitSheetConversionOptions : RevitConversionOptionsBase
    {
        public SheetResolution ImageResolution { get; }

        public RevitSheetConversionOptions(Document document, Guid documentId, Guid documentAssetId, UnitSettings units,
            SheetResolution imageResolution)
            : base(document, documentId, documentAssetId, units)
        {
            // The resolution is kept as passed and is not validated here.
            ImageResolution = imageResolution;
        }
    }
}
