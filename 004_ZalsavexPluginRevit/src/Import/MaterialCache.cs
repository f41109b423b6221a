/*
 * Maps domain colours to Revit materials so that each distinct colour and transparency gets one
 * material. A lookup first checks an in-memory dictionary, then looks for a document material with
 * the encoded name, and only then creates a new material. Found and new materials both get their
 * shading colour and transparency set and are then cached. Materials are created and edited in
 * place, so callers need an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Material = Autodesk.Revit.DB.Material;
using Color = Autodesk.Revit.DB.Color;
using System.Windows.Media;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Integration;
using Autodesk.Revit.UI;

namespace Zalsavex.Plugin.Revit.Import;

internal sealed class MaterialCache
{
    private readonly Document document;
    /// <summary>
    /// Keyed by the quantised colour, so colours that round to the same bytes and transparency
    /// share one material.
    /// </summary>
    private readonly Dictionary<(byte r, byte g, byte b, int transparency), ElementId> cache = new();

    public MaterialCache(Document document)
    {
        this.document = document.ThrowIfNull(nameof(document));
    }

    public ElementId GetMaterialId(Core.Models.Domain.DomainBaseColor color)
    {
        byte r = ToByte(color.R);
        byte g = ToByte(color.G);
        byte b = ToByte(color.B);
        // Opacity 0.75 gives round(25) = 25. Opacity 0 gives 100, which is clamped to 99. Opacity
        // above 1 gives a negative value, which is clamped to 0.
        int transparency = (int)Math.Round((1d - color.Opacity) * 100d);
        if (transparency < 0)
        {
            transparency = 0;
        }
        else if (transparency > 99)
        {
            transparency = 99;
        }

        var key = (r, g, b, transparency);
        if (cache.TryGetValue(key, out var materialId) && materialId != null)
        {
            return materialId;
        }

        // The name encodes the key, e.g. red 255, green 0, blue 0 at transparency 50 gives
        // "Zalsavex_255_0_0_50". That is what makes the name lookup below find earlier materials.
        string materialName = $"Zalsavex_{r}_{g}_{b}_{transparency}";

        materialId = new FilteredElementCollector(document)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .FirstOrDefault(material => material.Name == materialName)?.Id;

        if (materialId is not null)
        {
            if (document.GetElement(materialId) is Material existing)
            {
                ApplyShading(existing, r, g, b, transparency);
                cache[key] = materialId;
                return materialId;
            }
        }

        var materialIdValue = Material.Create(document, materialName);
        if (document.GetElement(materialIdValue) is Material material)
        {
            ApplyShading(material, r, g, b, transparency);
        }

        cache[key] = materialIdValue;
        return materialIdValue;
    }

    private static void ApplyShading(Material material, byte red, byte green, byte blue, int transparency)
    {
        material.UseRenderAppearanceForShading = false;
        material.Color = new Color(red, green, blue);
        material.Transparency = transparency;
    }

    /// <summary>
    /// Clamps the channel to 0..255. For example, 0.5 * 255 = 127.5, which Math.Round's default
    /// round-to-even turns into 128.
    /// </summary>
    private static byte ToByte(double channel)
    {
        if (channel <= 0)
        {
            return 0;
        }

        if (channel >= 1)
        {
            return 255;
        }

        return (byte)Math.Round(channel * 255d);
    }
}
