using System.Drawing;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Models.Domain;
using Color = System.Drawing.Color;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

/// <summary>
/// Exports Revit materials to domain color and alpha pairs.
/// </summary>
internal static class MaterialExporter
{
    /// <summary>
    /// Name assigned to geometry whose material cannot be resolved.
    /// </summary>
    public const string InvalidMaterialName = "Invalid Material";

    /// <summary>
    /// Revit transparency runs from 0 (opaque) to 100 (fully clear), so alpha is derived from it as
    /// (100 - transparency) / 100.
    /// </summary>
    private const double MaxTransparency = 100.0;

    /// <summary>
    /// Gets the default white opaque material appearance.
    /// </summary>
    public static (DomainBaseColor Color, double Alpha) EmptyAppearance { get; } =
        (DomainMeshFactory.ToBaseColor(Color.FromArgb(255, 255, 255)), 1.0);

    /// <summary>
    /// Exports a Revit material to a domain color and alpha pair.
    /// </summary>
    /// <param name="material">Revit material to export.</param>
    public static (DomainBaseColor Color, double Alpha) Export(Material material)
    {
        material.ThrowIfNull(nameof(material));

        Autodesk.Revit.DB.Color color = material.Color;
        Color systemColor = Color.FromArgb(color.Red, color.Green, color.Blue);
        // For example, a transparency of 30 gives alpha 0.7, and 0 gives a fully opaque 1.0.
        double alpha = (MaxTransparency - material.Transparency) / MaxTransparency;

        return (DomainMeshFactory.ToBaseColor(systemColor), alpha);
    }

    /// <summary>
    /// Exports a Revit material by material id in the active document.
    /// </summary>
    /// <param name="materialId">Revit material element id.</param>
    /// <param name="document">Revit document containing the material.</param>
    public static (DomainBaseColor Color, double Alpha) Export(ElementId materialId, Document document)
    {
        document.ThrowIfNull(nameof(document));

        // An invalid id or an element that is not a Material falls back to opaque white rather
        // than failing the export.
        if (materialId == ElementId.InvalidElementId ||
            document.GetElement(materialId) is not Material material)
        {
            return EmptyAppearance;
        }

        return Export(material);
    }
}
