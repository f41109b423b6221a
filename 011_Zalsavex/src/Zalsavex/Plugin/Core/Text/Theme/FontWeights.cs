/*
 * Provides font weight role keys. The first five match FontSizes keys, and Heavy is the same
 * string as StandardFontWeights.Heavy.
 */
namespace Zalsavex.Plugin.Core.Text.Theme;

public static class FontWeights
{
    public const string Heading = "heading";
    public const string Title = "title";
    public const string Body = "body";
    public const string Label = "label";
    public const string Button = "button";
    public const string Regular = "regular";
    public const string Heavy = "heavy";
}
