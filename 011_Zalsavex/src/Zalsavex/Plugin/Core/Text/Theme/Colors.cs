/*
 * Holds the hex color string used for warning red.
 */
namespace Zalsavex.Plugin.Core.Text.Theme;

public static class Colors
{
    public const string WarningRed = "#C20000";
}
