/*
 * Holds the string names shared with the NoodleApp web UI: the events it sends or receives, menu
 * item identifiers, draft-type tags, the installer file name, and web addresses. Because the
 * values are matched as strings, each one has to agree exactly with the NoodleApp side. Several
 * constant names don't match their values, so search by value when tracing an event across both
 * sides.
 */
namespace Zalsavex.Plugin.Core;

public static class NoodleAppConstants
{
    /// <summary>
    /// Session events for sign-out, sign-in, app ready and user interaction. Most values are
    /// camelCase and begin with noodle.
    /// </summary>
    public const string NoodleSignOutEvent = "noodleSignOutEvent";
    public const string NoodleSignInEvent = "noodleSignInEvent";
    public const string NoodleAppReadyEvent = "noodleAppReadyEvent";
    public const string NoodleAppUserInteractedEvent = "noodleAppUserInteractedEvent";
    public const string NoodleOrganizationChangeEvent = "noodleOrganizationChangeEvent";
    public const string NoodleBackendSwitchEvent = "noodleBackendSwitchEvent";
    public const string NoodleProjectChangeEvent = "noodleProjectChangeEvent";
    /// <summary>
    /// Events for switching the active Revit 3D view or sheet set.
    /// </summary>
    public const string NoodleChangeActiveRevit3dViewEvent = "noodleChangeActiveRevit3dViewEvent";
    public const string NoodleChangeActiveRevitSheetSetEvent = "noodleChangeActiveRevitSheetSetEvent";
    public const string NoodleSheetResolutionChangeEvent = "noodleSheetResolutionChangeEvent";
    public const string NoodleStreamingChangeEvent = "noodleStreamingChangeEvent";
    /// <summary>
    /// The value here is noodlePublishing3dChangeEvent, which the constant name does not reflect.
    /// </summary>
    public const string NoodlePublishingChangeEvent = "noodlePublishing3dChangeEvent";
    public const string NoodlePublishingSheetsChangeEvent = "noodlePublishingSheetsChangeEvent";
    public const string NoodleImportProjectChangeEvent = "noodleImportProjectChangeEvent";
    public const string NoodleImport3DAssetChangeEvent = "noodleImport3DAssetChangeEvent";
    public const string NoodleImportingChangeEvent = "noodleImportingChangeEvent";
    public const string NoodleHelpRevit3dEvent = "noodleHelpRevit3dEvent";
    public const string NoodleHelpRevitSheetsEvent = "noodleHelpRevitSheetsEvent";
    public const string NoodleLegacySheetSetLearnMoreClickedEvent = "noodleLegacySheetSetLearnMoreClickedEvent";
    public const string NoodleEdit3dViewClickedEvent = "noodleEdit3dViewClickedEvent";
    public const string NoodleEditSheetSetClickedEvent = "noodleEditSheetSetClickedEvent";
    public const string NoodleFileDisconnectEvent = "noodleFileDisconnectEvent";
    /// <summary>
    /// The value uses a different word than the constant name, so look it up by value.
    /// </summary>
    public const string NoodleOpenInZalsavexEvent = "noodleViewInAlmetiaEvent";
    public const string NoodleTabChangeEvent = "noodleTabChangeEvent";
    public const string NoodleMenuClickedEvent = "noodleMenuClickedEvent";
    /// <summary>
    /// Comment events for adding, clicking, resolving and deleting a comment.
    /// </summary>
    public const string NoodleAddCommentEvent = "noodleAddCommentEvent";
    public const string NoodleCommentClickedEvent = "noodleCommentClickedEvent";
    public const string NoodleCommentResolveEvent = "noodleCommentResolveEvent";
    public const string NoodleCommentDeleteEvent = "noodleCommentDeleteEvent";
    public const string NoodleSharingPanelStatusBarRefreshClickedEvent =
        "noodleSharingPanelStatusBarRefreshClickedEvent";
    /// <summary>
    /// Asset publishing and naming events: one set for 3D assets and a parallel set for sheet
    /// assets.
    /// </summary>
    public const string NoodlePublishNew3DAssetEvent = "noodlePublishNew3DAssetEvent";
    public const string Noodle3DAssetChangeEvent = "noodle3DAssetChangeEvent";
    public const string NoodleNew3DAssetNameChangedEvent = "noodleNew3DAssetNameChangedEvent";
    public const string NoodlePublishNewSheetAssetEvent = "noodlePublishNewSheetAssetEvent";
    public const string NoodleSheetAssetChangeEvent = "noodleSheetAssetChangeEvent";
    public const string NoodleNewSheetAssetNameChangedEvent = "noodleNewSheetAssetNameChangedEvent";
    public const string NoodleCancelAssetNameChangedEvent = "noodleCancelAssetNameChangedEvent";

    /// <summary>
    /// Draft-type tags that tell a 3D asset draft from a sheet asset draft.
    /// </summary>
    public const string CancelAssetDraftType3D = "3D";
    public const string CancelAssetDraftTypeSheet = "Sheet";

    public const string
        NoodleEdit3dAssetNameEvent =
            "noodleEdit3DAssetNameEvent"; // The word 3D is used instead of ThreeD because that specific format is expected on the NoodleApp side

    public const string NoodleEditSheetSetAssetNameEvent = "noodleEditSheetSetAssetNameEvent";

    /// <summary>
    /// Events for downloading an update or the latest release.
    /// </summary>
    public const string NoodleDownloadUpdateClickedEvent = "noodleDownloadUpdateClickedEvent";
    public const string NoodleDownloadLatestReleaseClickedEvent = "noodleDownloadLatestReleaseClickedEvent";

    public const string NoodleBackToPublishingClickedEvent = "noodleBackToPublishingClickedEvent";
    public const string NoodlePrintSettingsClickedEvent = "noodlePrintSettingsClickedEvent";

    /// <summary>
    /// Toggles for live streaming, showing comments, and showing resolved comments.
    /// </summary>
    public const string NoodleLiveStreamChangeEvent = "noodleLiveStreamChangeEvent";
    public const string NoodleShowCommentsChangeEvent = "noodleShowCommentsChangeEvent";
    public const string NoodleToggleShowResolvedCommentsEvent = "noodleToggleShowResolvedCommentsEvent";

    /// <summary>
    /// These two values lack the noodle prefix that the other events carry.
    /// </summary>
    public const string LinkClickedEvent = "linkClickedEvent";
    public const string CopyrightClickedEvent = "copyrightClickedEvent";

    /// <summary>
    /// Menu item identifiers are plain words rather than event names; for example,
    /// NoodleMenuClickedInstallUpdate holds UpdatePlugin.
    /// </summary>
    public const string NoodleMenuClickedSamples = "Samples";
    public const string NoodleMenuClickedHelpCenter = "HelpCenter";
    public const string NoodleMenuClickedCommunity = "Community";
    public const string NoodleMenuClickedInstallUpdate = "UpdatePlugin";
    public const string NoodleMenuClickedAbout = "About";

    /// <summary>
    /// File name of the plugin installer executable.
    /// </summary>
    public const string NoodleMenuClickedInstallerName = "ZalsavexPluginsSetup.exe";

    /// <summary>
    /// Help, learning, sample and legal web addresses, each stored as an absolute HTTPS literal.
    /// </summary>
    public const string NoodleMenuClickedHelpCenterURL = "https://help.product.example/";

    public const string NoodleHelpSheetSetsUpgradeAnnouncementLearnMoreURL =
        "https://help.product.example/articles/3698802933-transition-from-legacy-sheets";

    public const string NoodleMenuClickedLearningZalsavexURL2 = "https://learning.product.example/learning2";
    /// <summary>
    /// The sample models are fetched as a single zip archive.
    /// </summary>
    public const string NoodleMenuClickedSampleModelsURL = "https://cdn.product.example/resources/samples.zip";
    public const string NoodleMenuClickedCommunityURL = "https://community.product.example";

    public const string NoodleMenuClickedAboutURL = "https://product.example/legal";

    /// <summary>
    /// Host application help pages for the 3D and sheet workflows.
    /// </summary>
    public const string NoodleHelpRevit3dURL =
        "https://help.autodesk.com/view/RVT/2024/ENU/?guid=GUID-B3354433-8ED8-4DA7-8078-C2514195BEB5";

    public const string NoodleHelpRevitSheetsURL =
        "https://help.autodesk.com/view/RVT/2024/ENU/?guid=GUID-C9D5E601-C402-41A4-8521-4233EC8B03D3";


    public const string NoodleHelpInviteToOrganizationURL =
        "https://help.product.example/articles/6266455509-Invite-others-to-your-organization-or-project";

    public const string NoodleHelpPricingURL = "https://product.example/pricing";


    /// <summary>
    /// Address from which the latest plugins installer is downloaded.
    /// </summary>
    public const string LatestReleasePluginsInstallerUrl = "https://product.example/prod/plugins-installer";

    /// <summary>
    /// These AccessBlocked constants hold values that say subscriptionNotValid, so search by value.
    /// </summary>
    public const string NoodleAccessBlockedCtaButtonClickedEvent = "noodleSubscriptionNotValidCtaButtonClickedEvent";
    public const string NoodleAccessBlockedHelpLinkClickedEvent = "noodleSubscriptionNotValidHelpLinkClickedEvent";
}
