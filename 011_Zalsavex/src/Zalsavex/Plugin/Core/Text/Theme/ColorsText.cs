/*
 * Maps text color roles to string keys, each the lowercase form of its constant name.
 */
namespace Zalsavex.Plugin.Core.Text.Theme;

public static class ColorsText
{
    public const string Primary = "primary";
    public const string Supplementary = "supplementary";
    public const string Title = "title";
    public const string Subtext = "subtext";
    public const string Disabled = "disabled";
}
