using System;
using Rhino.Geometry;
using SDColor = System.Drawing.Color;
using SDPoint = System.Drawing.Point;

namespace Zalsavex.Plugin.Rhino.Extensions;

internal static class SystemDrawingExtensions
{
  /// <summary>
  /// Casting truncates toward zero, e.g. 2.9 becomes 2 and -2.9 becomes -2.
  /// </summary>
  public static SDPoint ToSdPoint(this Point2d point)
    => new SDPoint((int)point.X, (int)point.Y);

  // https://stackoverflow.com/questions/7552910/what-is-the-best-way-to-distinguish-between-light-and-dark-colors
  public static bool IsLightColor(this SDColor color)
  {
    const double divisor = 255.0;
    // Scales 0..255 channels to 0..1, e.g. 128 becomes about 0.502. Alpha is ignored.
    return IsLightColor(color.R / divisor, color.G / divisor, color.B / divisor);
  }

  /// <returns>
  /// Whether or not a color is light.
  /// </returns>
  /// <param name="r">Red componet where 0.0 == 0 and 1.0 == 255.</param>
  /// <param name="g">Green componet where 0.0 == 0 and 1.0 == 255.</param>
  /// <param name="b">Blue componet where 0.0 == 0 and 1.0 == 255.</param>
  private static bool IsLightColor(double r, double g, double b)
  {
    r = GetLinearComponent(r);
    g = GetLinearComponent(g);
    b = GetLinearComponent(b);

    // Calculate relative luminance where
    // perceived brightness where 0.0 = black and 1.0 = white
    var p = 0.2126 * r + 0.7152 * g + 0.0722 * b;
    // adjust as desired 0.5 is default.
    return p > 0.5;
  }

  private static double GetLinearComponent(double component)
  {
    // See http://www.w3.org/TR/2008/REC-WCAG20-20081211/#relativeluminancedef
    const double gamma = 2.4;
    // Near-black values are on the linear segment of the sRGB curve. Above the cutoff the power
    // curve applies, e.g. 0.5 gives about 0.214.
    if (component <= 0.04045) return component / 12.92;
    return Math.Pow((component + 0.055) / 1.055, gamma);
  }
}
