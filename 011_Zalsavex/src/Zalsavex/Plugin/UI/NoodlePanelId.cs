/*
 * String ids for the panels the Noodle UI can show, with None as "none".
 */
namespace Zalsavex.Plugin.UI
{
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
        /// <summary>
        /// AccessBlocked's value is subscriptionNotValid rather than its own name, so always
        /// compare against the constant and not a spelled-out string.
        /// </summary>
        public const string AccessBlocked = "subscriptionNotValid";
        public const string RevitEditModeBlocked = "revitEditModeBlocked";
    }
}
