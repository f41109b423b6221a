namespace Zalsavex.Plugin.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class UIStrings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal UIStrings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Zalsavex.Plugin.Resources.UIStrings", typeof(UIStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ClientState_ConnectedFormat {
            get {
                return ResourceManager.GetString("ClientState_ConnectedFormat", resourceCulture);
            }
        }
        
        public static string ClientState_ConnectingFormat {
            get {
                return ResourceManager.GetString("ClientState_ConnectingFormat", resourceCulture);
            }
        }
        
        public static string ClientState_DisconnectedFormat {
            get {
                return ResourceManager.GetString("ClientState_DisconnectedFormat", resourceCulture);
            }
        }
        
        public static string ClientState_DisconnectedProd {
            get {
                return ResourceManager.GetString("ClientState_DisconnectedProd", resourceCulture);
            }
        }
        
        public static string ClientState_DisconnectedTooltip {
            get {
                return ResourceManager.GetString("ClientState_DisconnectedTooltip", resourceCulture);
            }
        }
        
        public static string CommandPrompt_SelectCommentPoint {
            get {
                return ResourceManager.GetString("CommandPrompt_SelectCommentPoint", resourceCulture);
            }
        }
        
        public static string ConfirmationDialogTitle {
            get {
                return ResourceManager.GetString("ConfirmationDialogTitle", resourceCulture);
            }
        }
        
        public static string DownloadLatestReleasePluginInstaller_Content {
            get {
                return ResourceManager.GetString("DownloadLatestReleasePluginInstaller_Content", resourceCulture);
            }
        }
        
        public static string DownloadLatestReleasePluginInstaller_Title {
            get {
                return ResourceManager.GetString("DownloadLatestReleasePluginInstaller_Title", resourceCulture);
            }
        }
        
        public static string ErrorDetails_Copied {
            get {
                return ResourceManager.GetString("ErrorDetails_Copied", resourceCulture);
            }
        }
        
        public static string ErrorDetails_DiagnosticsId {
            get {
                return ResourceManager.GetString("ErrorDetails_DiagnosticsId", resourceCulture);
            }
        }
        
        public static string ErrorDetails_SessionId {
            get {
                return ResourceManager.GetString("ErrorDetails_SessionId", resourceCulture);
            }
        }
        
        public static string ErrorDetails_Title {
            get {
                return ResourceManager.GetString("ErrorDetails_Title", resourceCulture);
            }
        }
        
        public static string ErrorDialogTitle {
            get {
                return ResourceManager.GetString("ErrorDialogTitle", resourceCulture);
            }
        }
        
        public static string HostName {
            get {
                return ResourceManager.GetString("HostName", resourceCulture);
            }
        }
        
        public static string HostNameZalsavex2 {
            get {
                return ResourceManager.GetString("HostNameZalsavex2", resourceCulture);
            }
        }
        
        public static string InstallerAppName {
            get {
                return ResourceManager.GetString("InstallerAppName", resourceCulture);
            }
        }
        
        public static string LegacySheetSetSelected_Body {
            get {
                return ResourceManager.GetString("LegacySheetSetSelected_Body", resourceCulture);
            }
        }
        
        public static string LegacySheetSetSelected_Title {
            get {
                return ResourceManager.GetString("LegacySheetSetSelected_Title", resourceCulture);
            }
        }
        
        public static string Literal_Cancel {
            get {
                return ResourceManager.GetString("Literal_Cancel", resourceCulture);
            }
        }
        
        public static string Literal_Close {
            get {
                return ResourceManager.GetString("Literal_Close", resourceCulture);
            }
        }
        
        public static string Literal_Copy {
            get {
                return ResourceManager.GetString("Literal_Copy", resourceCulture);
            }
        }
        
        public static string Literal_More {
            get {
                return ResourceManager.GetString("Literal_More", resourceCulture);
            }
        }
        
        public static string Literal_OK {
            get {
                return ResourceManager.GetString("Literal_OK", resourceCulture);
            }
        }
        
        public static string Literal_OpenZalsavex {
            get {
                return ResourceManager.GetString("Literal_OpenZalsavex", resourceCulture);
            }
        }
        
        public static string MainPlugin_Title {
            get {
                return ResourceManager.GetString("MainPlugin_Title", resourceCulture);
            }
        }
        
        public static string MainTab_Title {
            get {
                return ResourceManager.GetString("MainTab_Title", resourceCulture);
            }
        }
        
        public static string ZalsavexUIRestart_LateAddin_ButtonLater {
            get {
                return ResourceManager.GetString("ZalsavexUIRestart_LateAddin_ButtonLater", resourceCulture);
            }
        }
        
        public static string ZalsavexUIRestart_LateAddin_ButtonRestartNow {
            get {
                return ResourceManager.GetString("ZalsavexUIRestart_LateAddin_ButtonRestartNow", resourceCulture);
            }
        }
        
        public static string ZalsavexUIRestart_LateAddin_DialogMessage {
            get {
                return ResourceManager.GetString("ZalsavexUIRestart_LateAddin_DialogMessage", resourceCulture);
            }
        }
        
        public static string ZalsavexUIRestart_LateAddin_DialogTitle {
            get {
                return ResourceManager.GetString("ZalsavexUIRestart_LateAddin_DialogTitle", resourceCulture);
            }
        }
        
        public static string ZalsavexUIRestart_OpenCloseProjectFailed_Message {
            get {
                return ResourceManager.GetString("ZalsavexUIRestart_OpenCloseProjectFailed_Message", resourceCulture);
            }
        }
        
        public static string ZalsavexUIRestart_UnableToFinishRefresh_Message {
            get {
                return ResourceManager.GetString("ZalsavexUIRestart_UnableToFinishRefresh_Message", resourceCulture);
            }
        }
        
        public static string ZalsavexUIRestart_WaitWindow_Message {
            get {
                return ResourceManager.GetString("ZalsavexUIRestart_WaitWindow_Message", resourceCulture);
            }
        }
        
        public static string ZalsavexUIRestart_WaitWindow_Title {
            get {
                return ResourceManager.GetString("ZalsavexUIRestart_WaitWindow_Title", resourceCulture);
            }
        }
        
        public static string NewAssetName_Title {
            get {
                return ResourceManager.GetString("NewAssetName_Title", resourceCulture);
            }
        }
        
        public static string NewModelName_Title {
            get {
                return ResourceManager.GetString("NewModelName_Title", resourceCulture);
            }
        }
        
        public static string NewSheetSetName_Title {
            get {
                return ResourceManager.GetString("NewSheetSetName_Title", resourceCulture);
            }
        }
        
        public static string ProjectNewName {
            get {
                return ResourceManager.GetString("ProjectNewName", resourceCulture);
            }
        }
        
        public static string RibbonButton_AddComment {
            get {
                return ResourceManager.GetString("RibbonButton_AddComment", resourceCulture);
            }
        }
        
        public static string RibbonButton_DisconnectDoc {
            get {
                return ResourceManager.GetString("RibbonButton_DisconnectDoc", resourceCulture);
            }
        }
        
        public static string RibbonButton_MainPane_Hide {
            get {
                return ResourceManager.GetString("RibbonButton_MainPane_Hide", resourceCulture);
            }
        }
        
        public static string RibbonButton_MainPane_Show {
            get {
                return ResourceManager.GetString("RibbonButton_MainPane_Show", resourceCulture);
            }
        }
        
        public static string RibbonButton_ReadMetadata {
            get {
                return ResourceManager.GetString("RibbonButton_ReadMetadata", resourceCulture);
            }
        }
        
        public static string RibbonButton_Tooltip_MainAlmetiaPane {
            get {
                return ResourceManager.GetString("RibbonButton_Tooltip_MainAlmetiaPane", resourceCulture);
            }
        }
        
        public static string SessionSheetSetName {
            get {
                return ResourceManager.GetString("SessionSheetSetName", resourceCulture);
            }
        }
        
        public static string SheetSetsUpgradeAnnouncement_ButtonGotIt {
            get {
                return ResourceManager.GetString("SheetSetsUpgradeAnnouncement_ButtonGotIt", resourceCulture);
            }
        }
        
        public static string SetupApplicationsFoundName {
            get {
                return ResourceManager.GetString("SetupApplicationsFoundName", resourceCulture);
            }
        }
        
        public static string SetupApplicationsFoundShouldInstall {
            get {
                return ResourceManager.GetString("SetupApplicationsFoundShouldInstall", resourceCulture);
            }
        }
        
        public static string SetupButton_Updates_AtCurrentVersion {
            get {
                return ResourceManager.GetString("SetupButton_Updates_AtCurrentVersion", resourceCulture);
            }
        }
        
        public static string SetupButton_Updates_CheckingAvailable {
            get {
                return ResourceManager.GetString("SetupButton_Updates_CheckingAvailable", resourceCulture);
            }
        }
        
        public static string SetupButton_Updates_Downloading {
            get {
                return ResourceManager.GetString("SetupButton_Updates_Downloading", resourceCulture);
            }
        }
        
        public static string SetupButton_Updates_InstallAvailable {
            get {
                return ResourceManager.GetString("SetupButton_Updates_InstallAvailable", resourceCulture);
            }
        }
        
        public static string SetupButton_Updates_Updated {
            get {
                return ResourceManager.GetString("SetupButton_Updates_Updated", resourceCulture);
            }
        }
        
        public static string SetupButtonDone {
            get {
                return ResourceManager.GetString("SetupButtonDone", resourceCulture);
            }
        }
        
        public static string SetupButtonNext {
            get {
                return ResourceManager.GetString("SetupButtonNext", resourceCulture);
            }
        }
        
        public static string SetupFinished {
            get {
                return ResourceManager.GetString("SetupFinished", resourceCulture);
            }
        }
        
        public static string SetupLegalNotice {
            get {
                return ResourceManager.GetString("SetupLegalNotice", resourceCulture);
            }
        }
        
        public static string SetupNewInstallerAvailable {
            get {
                return ResourceManager.GetString("SetupNewInstallerAvailable", resourceCulture);
            }
        }
        
        public static string SetupNewInstallerAvailableRestartNow {
            get {
                return ResourceManager.GetString("SetupNewInstallerAvailableRestartNow", resourceCulture);
            }
        }
        
        public static string SetupPluginInstallerName {
            get {
                return ResourceManager.GetString("SetupPluginInstallerName", resourceCulture);
            }
        }
        
        public static string SetupWelcomeMessage {
            get {
                return ResourceManager.GetString("SetupWelcomeMessage", resourceCulture);
            }
        }
        
        public static string SheetResolution_DPI150Label {
            get {
                return ResourceManager.GetString("SheetResolution_DPI150Label", resourceCulture);
            }
        }
        
        public static string SheetResolution_DPI300Label {
            get {
                return ResourceManager.GetString("SheetResolution_DPI300Label", resourceCulture);
            }
        }
        
        public static string SheetResolution_DPI72Label {
            get {
                return ResourceManager.GetString("SheetResolution_DPI72Label", resourceCulture);
            }
        }
        
        public static string SignOut_Content {
            get {
                return ResourceManager.GetString("SignOut_Content", resourceCulture);
            }
        }
        
        public static string SignOut_Title {
            get {
                return ResourceManager.GetString("SignOut_Title", resourceCulture);
            }
        }
        
        public static string StreamingProgress_ConnectionError {
            get {
                return ResourceManager.GetString("StreamingProgress_ConnectionError", resourceCulture);
            }
        }
        
        public static string StreamingProgress_ConnectionLostTitle {
            get {
                return ResourceManager.GetString("StreamingProgress_ConnectionLostTitle", resourceCulture);
            }
        }
        
        public static string StreamingProgress_ConnectionLostPaused {
            get {
                return ResourceManager.GetString("StreamingProgress_ConnectionLostPaused", resourceCulture);
            }
        }
        
        public static string StreamingProgress_ConversionFailed {
            get {
                return ResourceManager.GetString("StreamingProgress_ConversionFailed", resourceCulture);
            }
        }
        
        public static string StreamingProgress_ConversionWarnings {
            get {
                return ResourceManager.GetString("StreamingProgress_ConversionWarnings", resourceCulture);
            }
        }
        
        public static string StreamingProgress_ConvertingElement {
            get {
                return ResourceManager.GetString("StreamingProgress_ConvertingElement", resourceCulture);
            }
        }
        
        public static string StreamingProgress_ConvertingElementNoObjects {
            get {
                return ResourceManager.GetString("StreamingProgress_ConvertingElementNoObjects", resourceCulture);
            }
        }
        
        public static string StreamingProgress_ConvertingSheet {
            get {
                return ResourceManager.GetString("StreamingProgress_ConvertingSheet", resourceCulture);
            }
        }
        
        public static string StreamingProgress_ExtractingAnnotations {
            get {
                return ResourceManager.GetString("StreamingProgress_ExtractingAnnotations", resourceCulture);
            }
        }
        
        public static string StreamingProgress_PublishingElements {
            get {
                return ResourceManager.GetString("StreamingProgress_PublishingElements", resourceCulture);
            }
        }
        
        public static string StreamingProgress_PublishingElementsNoObjects {
            get {
                return ResourceManager.GetString("StreamingProgress_PublishingElementsNoObjects", resourceCulture);
            }
        }
        
        public static string StreamingProgress_PublishingFailed {
            get {
                return ResourceManager.GetString("StreamingProgress_PublishingFailed", resourceCulture);
            }
        }
        
        public static string StreamingProgress_PublishingNoChangesDetected {
            get {
                return ResourceManager.GetString("StreamingProgress_PublishingNoChangesDetected", resourceCulture);
            }
        }
        
        public static string StreamingProgress_PublishingRepresentations {
            get {
                return ResourceManager.GetString("StreamingProgress_PublishingRepresentations", resourceCulture);
            }
        }
        
        public static string StreamingProgress_PublishingRepresentationsFailed {
            get {
                return ResourceManager.GetString("StreamingProgress_PublishingRepresentationsFailed", resourceCulture);
            }
        }
        
        public static string StreamingProgress_PublishingSheets {
            get {
                return ResourceManager.GetString("StreamingProgress_PublishingSheets", resourceCulture);
            }
        }
        
        public static string StreamingProgress_PublishingSheetsErrors {
            get {
                return ResourceManager.GetString("StreamingProgress_PublishingSheetsErrors", resourceCulture);
            }
        }
        
        public static string StreamingProgress_PublishingSheetsFailed {
            get {
                return ResourceManager.GetString("StreamingProgress_PublishingSheetsFailed", resourceCulture);
            }
        }
        
        public static string StreamingProgress_PublishingSheetsSuccessed {
            get {
                return ResourceManager.GetString("StreamingProgress_PublishingSheetsSuccessed", resourceCulture);
            }
        }
        
        public static string StreamingProgress_PublishingSuccessed {
            get {
                return ResourceManager.GetString("StreamingProgress_PublishingSuccessed", resourceCulture);
            }
        }
        
        public static string StreamingProgress_StreamStarting {
            get {
                return ResourceManager.GetString("StreamingProgress_StreamStarting", resourceCulture);
            }
        }
        
        public static string SubscriptionStatus_Button_ManageSubscription {
            get {
                return ResourceManager.GetString("SubscriptionStatus_Button_ManageSubscription", resourceCulture);
            }
        }
        
        public static string NoOrganization_Button_Refresh {
            get {
                return ResourceManager.GetString("NoOrganization_Button_Refresh", resourceCulture);
            }
        }
        
        public static string SubscriptionStatus_Button_SubscribeToZalsavex {
            get {
                return ResourceManager.GetString("SubscriptionStatus_Button_SubscribeToZalsavex", resourceCulture);
            }
        }
        
        public static string SubscriptionStatus_Description_NoAccess {
            get {
                return ResourceManager.GetString("SubscriptionStatus_Description_NoAccess", resourceCulture);
            }
        }
        
        public static string NoOrganization_Description {
            get {
                return ResourceManager.GetString("NoOrganization_Description", resourceCulture);
            }
        }
        
        public static string IncompleteReviewAccount_Title {
            get {
                return ResourceManager.GetString("IncompleteReviewAccount_Title", resourceCulture);
            }
        }
        
        public static string IncompleteReviewAccount_Description {
            get {
                return ResourceManager.GetString("IncompleteReviewAccount_Description", resourceCulture);
            }
        }
        
        public static string IncompleteReviewAccount_Label {
            get {
                return ResourceManager.GetString("IncompleteReviewAccount_Label", resourceCulture);
            }
        }
        
        public static string SubscriptionStatus_Description_SubscriptionProblem {
            get {
                return ResourceManager.GetString("SubscriptionStatus_Description_SubscriptionProblem", resourceCulture);
            }
        }
        
        public static string SubscriptionStatus_Description_TrialEnded {
            get {
                return ResourceManager.GetString("SubscriptionStatus_Description_TrialEnded", resourceCulture);
            }
        }
        
        public static string SubscriptionStatus_Label_LearnMore {
            get {
                return ResourceManager.GetString("SubscriptionStatus_Label_LearnMore", resourceCulture);
            }
        }
        
        public static string SubscriptionStatus_Note_ContactAdmin {
            get {
                return ResourceManager.GetString("SubscriptionStatus_Note_ContactAdmin", resourceCulture);
            }
        }
        
        public static string SubscriptionStatus_Title_NoAccess {
            get {
                return ResourceManager.GetString("SubscriptionStatus_Title_NoAccess", resourceCulture);
            }
        }
        
        public static string NoOrganization_Title {
            get {
                return ResourceManager.GetString("NoOrganization_Title", resourceCulture);
            }
        }
        
        public static string SubscriptionStatus_Title_SubscriptionProblem {
            get {
                return ResourceManager.GetString("SubscriptionStatus_Title_SubscriptionProblem", resourceCulture);
            }
        }
        
        public static string SubscriptionStatus_Title_TrialEnded {
            get {
                return ResourceManager.GetString("SubscriptionStatus_Title_TrialEnded", resourceCulture);
            }
        }
        
        public static string TimeAgo_Ago {
            get {
                return ResourceManager.GetString("TimeAgo_Ago", resourceCulture);
            }
        }
        
        public static string TimeAgo_Day {
            get {
                return ResourceManager.GetString("TimeAgo_Day", resourceCulture);
            }
        }
        
        public static string TimeAgo_Days {
            get {
                return ResourceManager.GetString("TimeAgo_Days", resourceCulture);
            }
        }
        
        public static string TimeAgo_Hour {
            get {
                return ResourceManager.GetString("TimeAgo_Hour", resourceCulture);
            }
        }
        
        public static string TimeAgo_Hours {
            get {
                return ResourceManager.GetString("TimeAgo_Hours", resourceCulture);
            }
        }
        
        public static string TimeAgo_In {
            get {
                return ResourceManager.GetString("TimeAgo_In", resourceCulture);
            }
        }
        
        public static string TimeAgo_JustNow {
            get {
                return ResourceManager.GetString("TimeAgo_JustNow", resourceCulture);
            }
        }
        
        public static string TimeAgo_Minute {
            get {
                return ResourceManager.GetString("TimeAgo_Minute", resourceCulture);
            }
        }
        
        public static string TimeAgo_Minutes {
            get {
                return ResourceManager.GetString("TimeAgo_Minutes", resourceCulture);
            }
        }
        
        public static string TimeAgo_Month {
            get {
                return ResourceManager.GetString("TimeAgo_Month", resourceCulture);
            }
        }
        
        public static string TimeAgo_Months {
            get {
                return ResourceManager.GetString("TimeAgo_Months", resourceCulture);
            }
        }
        
        public static string TimeAgo_Week {
            get {
                return ResourceManager.GetString("TimeAgo_Week", resourceCulture);
            }
        }
        
        public static string TimeAgo_Weeks {
            get {
                return ResourceManager.GetString("TimeAgo_Weeks", resourceCulture);
            }
        }
        
        public static string TimeAgo_Year {
            get {
                return ResourceManager.GetString("TimeAgo_Year", resourceCulture);
            }
        }
        
        public static string TimeAgo_Years {
            get {
                return ResourceManager.GetString("TimeAgo_Years", resourceCulture);
            }
        }
        
        public static string TransactionName_CreateZalsavexPublishingView {
            get {
                return ResourceManager.GetString("TransactionName_CreateZalsavexPublishingView", resourceCulture);
            }
        }
        
        public static string TransactionName_CreateZalsavexSheetSet {
            get {
                return ResourceManager.GetString("TransactionName_CreateZalsavexSheetSet", resourceCulture);
            }
        }
        
        public static string Untitled {
            get {
                return ResourceManager.GetString("Untitled", resourceCulture);
            }
        }
        
        public static string UpdateAssetTitle {
            get {
                return ResourceManager.GetString("UpdateAssetTitle", resourceCulture);
            }
        }
        
        public static string UpdatePluginInstaller_Content {
            get {
                return ResourceManager.GetString("UpdatePluginInstaller_Content", resourceCulture);
            }
        }
        
        public static string UpdatePluginInstaller_Title {
            get {
                return ResourceManager.GetString("UpdatePluginInstaller_Title", resourceCulture);
            }
        }
        
        public static string UserMessage_CannotAddCommentDifferentDocumentModel {
            get {
                return ResourceManager.GetString("UserMessage_CannotAddCommentDifferentDocumentModel", resourceCulture);
            }
        }
        
        public static string UserMessage_CannotAddCommentDifferentDocumentView {
            get {
                return ResourceManager.GetString("UserMessage_CannotAddCommentDifferentDocumentView", resourceCulture);
            }
        }
        
        public static string UserMessage_CannotAddCommentWithoutProject {
            get {
                return ResourceManager.GetString("UserMessage_CannotAddCommentWithoutProject", resourceCulture);
            }
        }
        
        public static string UserMessage_CannotPlaceCommentNonPublishedModel {
            get {
                return ResourceManager.GetString("UserMessage_CannotPlaceCommentNonPublishedModel", resourceCulture);
            }
        }
        
        public static string UserMessage_CannotPlaceCommentNonPublishedView {
            get {
                return ResourceManager.GetString("UserMessage_CannotPlaceCommentNonPublishedView", resourceCulture);
            }
        }
        
        public static string UserMessage_CannotPlaceCommentWithoutLogin {
            get {
                return ResourceManager.GetString("UserMessage_CannotPlaceCommentWithoutLogin", resourceCulture);
            }
        }
        
        public static string UserMessage_ChangesCommitFailed {
            get {
                return ResourceManager.GetString("UserMessage_ChangesCommitFailed", resourceCulture);
            }
        }
        
        public static string UserMessage_EmptySheetSet {
            get {
                return ResourceManager.GetString("UserMessage_EmptySheetSet", resourceCulture);
            }
        }
        
        public static string UserMessage_FailedToDeleteReplyToComment {
            get {
                return ResourceManager.GetString("UserMessage_FailedToDeleteReplyToComment", resourceCulture);
            }
        }
        
        public static string UserMessage_FailedToSendComment {
            get {
                return ResourceManager.GetString("UserMessage_FailedToSendComment", resourceCulture);
            }
        }
        
        public static string UserMessage_FailedToSendReplyToComment {
            get {
                return ResourceManager.GetString("UserMessage_FailedToSendReplyToComment", resourceCulture);
            }
        }
        
        public static string UserMessage_FailedToUpdateCommentPosition {
            get {
                return ResourceManager.GetString("UserMessage_FailedToUpdateCommentPosition", resourceCulture);
            }
        }
        
        public static string UserMessage_FamilyDocumentIsNotSupported {
            get {
                return ResourceManager.GetString("UserMessage_FamilyDocumentIsNotSupported", resourceCulture);
            }
        }
        
        public static string UserMessage_PrintServiceUnavailable {
            get {
                return ResourceManager.GetString("UserMessage_PrintServiceUnavailable", resourceCulture);
            }
        }
        
        public static string UserMessage_ProjectWasDeleted {
            get {
                return ResourceManager.GetString("UserMessage_ProjectWasDeleted", resourceCulture);
            }
        }
        
        public static string UserMessage_ReplaceExistingAsset {
            get {
                return ResourceManager.GetString("UserMessage_ReplaceExistingAsset", resourceCulture);
            }
        }
        
        public static string UserMessage_SelectedAssetWasDeleted {
            get {
                return ResourceManager.GetString("UserMessage_SelectedAssetWasDeleted", resourceCulture);
            }
        }
        
        public static string UserMessage_SignInFailed_Connection {
            get {
                return ResourceManager.GetString("UserMessage_SignInFailed_Connection", resourceCulture);
            }
        }
        
        public static string UserMessage_SignInFailed_SessionExpired {
            get {
                return ResourceManager.GetString("UserMessage_SignInFailed_SessionExpired", resourceCulture);
            }
        }
        
        public static string DevSettingsTab_Label_AssetID {
            get {
                return ResourceManager.GetString("DevSettingsTab_Label_AssetID", resourceCulture);
            }
        }
        
        public static string DevSettingsTab_Label_DocumentID {
            get {
                return ResourceManager.GetString("DevSettingsTab_Label_DocumentID", resourceCulture);
            }
        }
        
        public static string DevSettingsTab_Label_NotificationClientState {
            get {
                return ResourceManager.GetString("DevSettingsTab_Label_NotificationClientState", resourceCulture);
            }
        }
        
        public static string DevSettingsTab_Label_OrganizationID {
            get {
                return ResourceManager.GetString("DevSettingsTab_Label_OrganizationID", resourceCulture);
            }
        }
        
        public static string DevSettingsTab_Label_ProjectBoardID {
            get {
                return ResourceManager.GetString("DevSettingsTab_Label_ProjectBoardID", resourceCulture);
            }
        }
        
        public static string DevSettingsTab_Label_ProjectID {
            get {
                return ResourceManager.GetString("DevSettingsTab_Label_ProjectID", resourceCulture);
            }
        }
        
        public static string DevSettingsTab_Label_ProjectName {
            get {
                return ResourceManager.GetString("DevSettingsTab_Label_ProjectName", resourceCulture);
            }
        }
        
        public static string DevSettingsTab_Label_User {
            get {
                return ResourceManager.GetString("DevSettingsTab_Label_User", resourceCulture);
            }
        }
        
        public static string WarningDialogTitle {
            get {
                return ResourceManager.GetString("WarningDialogTitle", resourceCulture);
            }
        }
        
        public static string WebView2Update_ClipboardConfirmation_MainContent {
            get {
                return ResourceManager.GetString("WebView2Update_ClipboardConfirmation_MainContent", resourceCulture);
            }
        }
        
        public static string WebView2Update_ClipboardConfirmation_MainInstruction {
            get {
                return ResourceManager.GetString("WebView2Update_ClipboardConfirmation_MainInstruction", resourceCulture);
            }
        }
        
        public static string WebView2Update_CommandLink_ItManaged_Description {
            get {
                return ResourceManager.GetString("WebView2Update_CommandLink_ItManaged_Description", resourceCulture);
            }
        }
        
        public static string WebView2Update_CommandLink_ItManaged_Title {
            get {
                return ResourceManager.GetString("WebView2Update_CommandLink_ItManaged_Title", resourceCulture);
            }
        }
        
        public static string WebView2Update_CommandLink_UpdateNow_Description {
            get {
                return ResourceManager.GetString("WebView2Update_CommandLink_UpdateNow_Description", resourceCulture);
            }
        }
        
        public static string WebView2Update_CommandLink_UpdateNow_Title {
            get {
                return ResourceManager.GetString("WebView2Update_CommandLink_UpdateNow_Title", resourceCulture);
            }
        }
        
        public static string WebView2Update_DetailsFormat {
            get {
                return ResourceManager.GetString("WebView2Update_DetailsFormat", resourceCulture);
            }
        }
        
        public static string WebView2Update_DetectedVersionUnknown {
            get {
                return ResourceManager.GetString("WebView2Update_DetectedVersionUnknown", resourceCulture);
            }
        }
        
        public static string WebView2Update_DialogTitle {
            get {
                return ResourceManager.GetString("WebView2Update_DialogTitle", resourceCulture);
            }
        }
        
        public static string WebView2Update_ItHandoverMessageFormat {
            get {
                return ResourceManager.GetString("WebView2Update_ItHandoverMessageFormat", resourceCulture);
            }
        }
        
        public static string WebView2Update_MainContent {
            get {
                return ResourceManager.GetString("WebView2Update_MainContent", resourceCulture);
            }
        }
        
        public static string WebView2Update_MainInstruction {
            get {
                return ResourceManager.GetString("WebView2Update_MainInstruction", resourceCulture);
            }
        }
        
        public static string UserMessage_ZalsavexPluginLoaded {
            get {
                return ResourceManager.GetString("UserMessage_ZalsavexPluginLoaded", resourceCulture);
            }
        }
        
        public static string UserMessage_PluginHostIsNotSupported {
            get {
                return ResourceManager.GetString("UserMessage_PluginHostIsNotSupported", resourceCulture);
            }
        }
    }
}
