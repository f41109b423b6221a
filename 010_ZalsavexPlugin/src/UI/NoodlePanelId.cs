/*
 * Panel identifier strings. Most values are the member name in camel case, but AccessBlocked is
 * "subscriptionNotValid", so search for ids by value rather than by member name.
 */
namespace Zalsavex.Plugin.UI;

public static class NoodlePanelId
{
    public const string None = "none";
    public const string SignIn = "signIn";
    public const string Share = "share";
    public const string History = "history";
    public const string Comments = "comments";
    public const string Search = "search";
    public const string UpdateRequired = "updateRequired";
    public const string EditViewSheetSetsHelp = "editViewSheetSetsHelp";
    public const string Streaming = "streaming";
    public const string AccessBlocked = "subscriptionNotValid";
    public const string RevitEditModeBlocked = "revitEditModeBlocked";
}
