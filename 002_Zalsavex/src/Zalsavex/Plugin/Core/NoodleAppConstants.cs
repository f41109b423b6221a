/*
 * String keys for the Noodle events, tab identifiers and menu item identifiers, plus the installer
 * file name and the link targets used by menu and help actions. All are compile-time constants, so
 * code that uses them gets the value baked in at build time. Changing a value therefore needs a
 * rebuild of every assembly that references it.
 */
namespace Zalsavex.Plugin.Core
{
    public static class NoodleAppConstants
    {
        /// <summary>
        /// Event names are matched as exact strings. Some values differ from their constant names,
        /// so trace a handler by the string value, not the name.
        /// </summary>
        public const string NoodleSignOutEvent = "noodleSignOutEvent";
        public const string NoodleSignInEvent = "noodleSignInEvent";
        public const string NoodleAppReadyEvent = "noodleAppReadyEvent";
        public const string NoodleOrganizationChangeEvent = "noodleOrganizationChangeEvent";
        public const string NoodleProjectChangeEvent = "noodleProjectChangeEvent";
        public const string NoodleBoardChangeEvent = "noodleBoardChangeEvent";
        public const string NoodleStreamingChangeEvent = "noodleStreamingChangeEvent";
        /// <summary>
        /// The constant name says only publishing, but the value carries a 3d segment.
        /// </summary>
        public const string NoodlePublishingChangeEvent = "noodlePublishing3dChangeEvent";
        public const string NoodlePublishingSheetsChangeEvent = "noodlePublishingSheetsChangeEvent";
        public const string NoodleHelpRevit3dEvent = "noodleHelpRevit3dEvent";
        public const string NoodleHelpRevitSheetsEvent = "noodleHelpRevitSheetsEvent";
        public const string NoodleEdit3dViewClickedEvent = "noodleEdit3dViewClickedEvent";
        public const string NoodleEditSheetSetClickedEvent = "noodleEditSheetSetClickedEvent";
        public const string NoodleFileDisconnectEvent = "noodleFileDisconnectEvent";
        /// <summary>
        /// The name says OpenInZalsavex, but the value uses a different wording. Anything matching
        /// this event must use the value as written.
        /// </summary>
        public const string NoodleOpenInZalsavexEvent = "noodleViewInAlmetiaEvent";
        public const string NoodleTabChangeEvent = "noodleTabChangeEvent";
        public const string NoodleMenuClickedEvent = "noodleMenuClickedEvent";
        public const string NoodleCommentClickedEvent = "noodleCommentClickedEvent";
        public const string NoodleSharingPanelStatusBarRefreshClickedEvent = "noodleSharingPanelStatusBarRefreshClickedEvent";
        public const string NoodlePublishNew3DAssetEvent = "noodlePublishNew3DAssetEvent";
        public const string Noodle3DAssetChangeEvent = "noodle3DAssetChangeEvent";
        public const string NoodleNew3DAssetNameChangedEvent = "noodleNew3DAssetNameChangedEvent";
        public const string NoodlePublishNewSheetAssetEvent = "noodlePublishNewSheetAssetEvent";
        public const string NoodleSheetAssetChangeEvent = "noodleSheetAssetChangeEvent";
        public const string NoodleNewSheetAssetNameChangedEvent = "noodleNewSheetAssetNameChangedEvent";
        public const string NoodleCancelAssetNameChangedEvent = "noodleCancelAssetNameChangedEvent";
        public const string NoodleDownloadUpdateClickedEvent = "noodleDownloadUpdateClickedEvent";
        public const string NoodleBackToPublishingClickedEvent = "noodleBackToPublishingClickedEvent";

        /// <summary>
        /// Tab identifiers are compared as plain strings; NoodleTabNone is the value that stands
        /// for no tab.
        /// </summary>
        public const string NoodleTabNone = "None";
        public const string NoodleTabComments = "Comments";
        public const string NoodleTabHistory = "History";
        public const string NoodleTabBranching = "Branching";
        public const string NoodleTabShare = "Share";
        public const string NoodleTabSearch = "Search";
        public const string NoodleTabMenu = "Menu";

        /// <summary>
        /// Identifiers for menu entries. Each shares the NoodleMenuClicked prefix with
        /// NoodleMenuClickedEvent.
        /// </summary>
        public const string NoodleMenuClickedSamples = "Samples";
        public const string NoodleMenuClickedGettingStarted = "GettingStarted";
        public const string NoodleMenuClickedSlackSupport = "SlackSupport";
        public const string NoodleMenuClickedEmailSupport = "EmailSupport";
        /// <summary>
        /// The identifier for installing an update is UpdatePlugin, which does not match the
        /// constant name.
        /// </summary>
        public const string NoodleMenuClickedInstallUpdate = "UpdatePlugin";
        public const string NoodleMenuClickedAbout = "About";
        /// <summary>
        /// Executable file name of the installer tied to the update menu entry.
        /// </summary>
        public const string NoodleMenuClickedInstallerName = "ZalsavexPluginsSetup.exe";
        /// <summary>
        /// Link targets for menu and help actions. The email support value uses a mailto scheme, so
        /// it opens a mail client rather than a web page.
        /// </summary>
        public const string NoodleMenuClickedLearningZalsavexURL = "https://docs.vendor.example/learning";
        public const string NoodleMenuClickedSampleModelsURL = "https://app.vendor.example/resources/samples.zip";
        public const string NoodleMenuClickedEmailSupportURL = "mailto:support@vendor.example";
        public const string NoodleMenuClickedAboutURL = "https://vendor.example/legal";
        /// <summary>
        /// The two help links are fixed strings per help topic; changing a topic means editing the
        /// literal here.
        /// </summary>
        public const string NoodleHelpRevit3dURL = "https://help.autodesk.com/view/RVT/2024/ENU/?guid=GUID-B3354433-8ED8-4DA7-8078-C2514195BEB5";
        public const string NoodleHelpRevitSheetsURL = "https://help.autodesk.com/view/RVT/2024/ENU/?guid=GUID-C9D5E601-C402-41A4-8521-4233EC8B03D3";
    }
}
