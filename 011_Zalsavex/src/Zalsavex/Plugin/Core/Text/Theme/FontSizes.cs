/*
 * Names font size roles as lowercase string keys. Heading, title, body, label and button are the
 * same strings as in FontWeights.
 */
namespace Zalsavex.Plugin.Core.Text.Theme;

public static class FontSizes
{
    public const string Heading = "heading";
    public const string Title = "title";
    public const string Body = "body";
    public const string Label = "label";
    public const string Button = "button";
    public const string Standard = "standard";
}
