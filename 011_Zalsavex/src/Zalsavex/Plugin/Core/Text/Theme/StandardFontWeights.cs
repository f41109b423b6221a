/*
 * Lists ten standard font weight keys in camelCase, from thin to extraBlack. The heavy key equals
 * FontWeights.Heavy, so a string comparison cannot tell the two apart.
 */
namespace Zalsavex.Plugin.Core.Text.Theme;

public static class StandardFontWeights
{
    public const string Thin = "thin";
    public const string UltraLight = "ultraLight";
    public const string Light = "light";
    public const string Normal = "normal";
    public const string Medium = "medium";
    public const string SemiBold = "semiBold";
    public const string Bold = "bold";
    public const string ExtraBold = "extraBold";
    public const string Heavy = "heavy";
    public const string ExtraBlack = "extraBlack";
}
