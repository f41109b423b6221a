/*
 * Maps a normalized RGB-and-opacity color to the index of a physically based Rhino material in the
 * document, adding the material on first request and returning the stored index afterward.
 * Channels are quantized to bytes and transparency to whole percent before lookup, so nearly equal
 * colors share one material.
 */
namespace Zalsavex.Plugin.Rhino.Import;

using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using global::Rhino;
using global::Rhino.Display;
using System;
using System.Collections.Generic;
using System.Drawing;
using global::Rhino.DocObjects;

/// <summary>
/// Caches Rhino render materials by color and opacity within a single import/update.
/// </summary>
internal sealed class MaterialCache
{
    internal static readonly DomainBaseColor DefaultBaseColor = new DomainBaseColor
    {
        R = 128.0 / 255.0,
        G = 128.0 / 255.0,
        B = 128.0 / 255.0,
        Opacity = 1.0,
    };

    private readonly RhinoDoc document;
    /// <summary>
    /// Keys hold the quantized values, not the raw doubles.
    /// </summary>
    private readonly Dictionary<(byte R, byte G, byte B, int Transparency), int> cache = new();

    public MaterialCache(RhinoDoc document)
    {
        this.document = document.ThrowIfNull(nameof(document));
    }

    public int GetMaterialIndex(DomainBaseColor color)
    {
        var r = ToByte(color.R);
        var g = ToByte(color.G);
        var b = ToByte(color.B);
        // Opacity 0.25 gives transparency 75; the clamp keeps opacity values outside 0..1 within
        // 0..100.
        var transparency = (int)Math.Round((1.0 - color.Opacity) * 100.0);
        transparency = Math.Max(0, Math.Min(100, transparency));

        var key = (r, g, b, transparency);
        if (this.cache.TryGetValue(key, out var index))
        {
            return index;
        }

        var material = new Material
        {
            Name = $"Zalsavex_{r}_{g}_{b}_{transparency}",
        };

        material.ToPhysicallyBased();
        var pbrColor = material.PhysicallyBased;
        var alpha = transparency / 100.0;
        pbrColor.BaseColor = new Color4f(Color.FromArgb(r, g, b));
        // Alpha carries the opacity back, so transparency 75 gives alpha 0.25.
        pbrColor.Alpha = 1.0 - alpha;
        pbrColor.Opacity = 1.0;
        pbrColor.SynchronizeLegacyMaterial();
        material.Transparency = alpha;

        index = this.document.Materials.Add(material);
        // A failed add returns its negative index uncached, so the next call tries again.
        if (index >= 0)
        {
            this.cache[key] = index;
        }

        return index;
    }

    private static byte ToByte(double channel)
    {
        if (channel <= 0.0)
        {
            return 0;
        }

        if (channel >= 1.0)
        {
            return 255;
        }

        // For example, 0.5 gives 127.5, which rounds to 128.
        return (byte)Math.Round(channel * 255.0);
    }
}
