/*
 * Maps a material's 0–255 RGB color to a BaseColor with each channel scaled into 0–1, for example
 * 255 becomes 1.0 and 128 about 0.502; ColorSpace is fixed at 0.
 */
using System.Collections.Generic;
using Almetia.Core.Model.Geometry;

namespace Zalsavex.Plugin.Core.Extensions
{
    public static class MaterialExtensions
    {
        public static BaseColor GetBaseColor(
            this Models.Geometry.Material material)
        {
            return new()
            {
                Color = new List<double>
                    { material.Color.R / 255.0, material.Color.G / 255.0, material.Color.B / 255.0 },
                ColorSpace = 0
            };
        }
    }
}
