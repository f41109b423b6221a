/*
 * Converts Rhino 2D points to System.Drawing points and judges whether a color is light from its
 * relative luminance over linearized sRGB channels.
 */
using System;
using System.Drawing;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Extensions
{
    static class SystemDrawingExtensions
    {
        public static System.Drawing.Point ToSdPoint(this Point2d point)
        {
            return new System.Drawing.Point((int) point.X, (int) point.Y);
        }

        public static bool IsLightColor(this Color color)
        {
            return IsLightColor(color.R / 255.0d, color.G / 255.0d, color.B / 255.0d);
        }

        #region Private Methods

        private static bool IsLightColor(double r, double g, double b)
        {
            r = GetLinearComponent(r);
            g = GetLinearComponent(g);
            b = GetLinearComponent(b);

            // The luminance weights are the Rec. 709 coefficients. For example, mid-grey 128
            // linearizes to about 0.216 per channel, which gives a luminance of 0.216 and so is
            // not light.
            return (0.2126 * r + 0.7152 * g + 0.0722 * b) > 0.5;
        }

        private static double GetLinearComponent(double component)
        {
            return component <= 0.04045 ? component / 12.92 : Math.Pow((component + 0.055) / 1.055, 2.4);
        }

        #endregion
    }
}
