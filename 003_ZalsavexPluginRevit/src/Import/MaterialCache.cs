/*
 * Turns a colour with opacity into the id of a Revit material, keyed by 0–255 RGB channels and a
 * 0–99 transparency. It looks first in a dictionary held by this instance, then for an existing
 * document material whose name encodes the key, and only then creates a new material. Found and
 * new materials both get the key's colour and transparency before their id is cached. Creating
 * materials and setting their properties changes the document, so calls need an open Revit
 * transaction.
 */
namespace Zalsavex.Plugin.Revit.Import;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Resolves and caches colour materials for a single Revit import transaction.
/// </summary>
internal sealed class MaterialCache
{
    private readonly Document document;
    /// <summary>
    /// Only ids from this instance's own lookups are stored, so the cache is valid only for the
    /// document passed in.
    /// </summary>
    private readonly Dictionary<(byte R, byte G, byte B, int Transparency), ElementId> cache = [];

    public MaterialCache(Document document)
    {
        this.document = document.ThrowIfNull(nameof(document));
    }

    public ElementId GetMaterialId(DomainBaseColor color)
    {
        var red = ToByte(color.R);
        var green = ToByte(color.G);
        var blue = ToByte(color.B);
        // Opacity 0.25 gives transparency 75, and opacity 0 gives 100, which is clamped to 99
        // below. Opacity above 1 goes negative and is clamped to 0.
        var transparency = (int)Math.Round((1.0 - color.Opacity) * 100.0);

        if (transparency < 0)
        {
            transparency = 0;
        }

        if (transparency > 99)
        {
            transparency = 99;
        }

        var key = (red, green, blue, transparency);
        if (this.cache.TryGetValue(key, out var cachedMaterialId) && cachedMaterialId is not null)
        {
            return cachedMaterialId;
        }

        // The name encodes the whole key, so a later import finds the same material by name, e.g.
        // "Zalsavex_255_128_0_75".
        var name = $"Zalsavex_{red}_{green}_{blue}_{transparency}";
        var materialId = new FilteredElementCollector(this.document)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .FirstOrDefault(material => material.Name == name)
            ?.Id;

        if (materialId is not null)
        {
            // The shading is applied again, so a material found by name is set back to the key's
            // colour and transparency.
            if (this.document.GetElement(materialId) is Material existingMaterial)
            {
                ApplyShading(existingMaterial, red, green, blue, transparency);
                this.cache[key] = materialId;
                return materialId;
            }
        }

        // No material carries this name, so a new one is created and cached under the key.
        var newMaterialId = Material.Create(this.document, name);
        if (this.document.GetElement(newMaterialId) is Material material)
        {
            ApplyShading(material, red, green, blue, transparency);
        }

        this.cache[key] = newMaterialId;
        return newMaterialId;
    }

    private static void ApplyShading(Material material, byte red, byte green, byte blue, int transparency)
    {
        // With render appearance turned off, Revit shades the material with the solid Color and
        // Transparency set here.
        material.UseRenderAppearanceForShading = false;
        material.Color = new Autodesk.Revit.DB.Color(red, green, blue);
        material.Transparency = transparency;
    }

    private static byte ToByte(double channel)
    {
        // Inputs are treated as 0–1 fractions, and anything outside is clamped. For example, 0.5
        // becomes 127.5, which Math.Round rounds to the even value 128.
        if (channel <= 0.0)
        {
            return 0;
        }

        if (channel >= 1.0)
        {
            return 255;
        }

        return (byte)Math.Round(channel * 255.0);
    }
}
