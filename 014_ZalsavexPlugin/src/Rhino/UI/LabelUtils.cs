using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Resources;
using System.Linq;
using System.Windows;
using static System.Resources.ResXFileRef;

namespace Zalsavex.Plugin.Rhino.UI
{
    /// <summary>
    /// Utility class to extract information such as DocumentID and OrganizationID for use in 
    /// dev settings screen and in feedback prompt
    /// </summary>
    class LabelUtils
    {
        /// <summary>
        /// All three dependencies are read on every property access, so each label reflects the
        /// state at the moment it is read rather than a snapshot taken at construction.
        /// </summary>
        private readonly IUserCredentialsProvider userCredentialsProvider;
        private readonly IBackendNotificationService notifications;
        private readonly Streaming.RhinoStreamingState streamingState;

        /// <summary>
        /// The document ID for the currently loaded Rhino document
        /// </summary>
        public string DocumentId => UIStrings.DevSettingsTab_Label_DocumentID + $": {streamingState.DocumentId}";

        /// <summary>        
        /// Get the OrganizationID from the currently loaded Rhino Document     
        /// </summary>
        public string OrganizationId => UIStrings.DevSettingsTab_Label_OrganizationID + $": {streamingState.OrganizationId}";

        /// <summary>        
        /// Get the Project name from the currently loaded Rhino Document     
        /// </summary>
        public string ProjectName => UIStrings.DevSettingsTab_Label_ProjectName + ": " + streamingState.ProjectName;

        /// <summary>        
        /// Get the Project ID from the currently loaded Rhino Document     
        /// </summary>
        public string ProjectId => UIStrings.DevSettingsTab_Label_ProjectID + $": {streamingState.ProjectId}";
        /// <summary>
        /// Same "label: value" shape as the other identifier labels; a null ProjectBoardId renders
        /// as an empty value after the colon, not as an error.
        /// </summary>
        public string ProjectBoardId => UIStrings.DevSettingsTab_Label_ProjectBoardID + $": {streamingState.ProjectBoardId}";

        /// <summary>
        /// Get the display name of the logged-in user
        /// </summary>
        public string UserName => UIStrings.DevSettingsTab_Label_User + ": " + (userCredentialsProvider.IsUserLoggedIn ? userCredentialsProvider.GetUserCredentials().UserDisplayName : "Logged Out");

        /// <summary>
        /// Unlike the other labels, this one dereferences GeometryAsset, so reading it throws if
        /// the streaming state has no geometry asset; guard the caller rather than this line.
        /// </summary>
        public string AssetId => UIStrings.DevSettingsTab_Label_AssetID + $": {streamingState.GeometryAsset.Id}";

        /// <summary>
        /// Get the Notification Client State from the Notification Service of Zalsavex
        /// </summary>
        public string NotificationClientState => UIStrings.DevSettingsTab_Label_NotificationClientState+ $": {notifications.State}";

        /// <summary>
        /// Arguments are stored without null checks; a null here surfaces only when a label that
        /// uses it is read.
        /// </summary>
        public LabelUtils( Streaming.RhinoStreamingState streamingState, IBackendNotificationService notifications, IUserCredentialsProvider userCredentialsProvider)
        {
            this.streamingState = streamingState;
            this.notifications = notifications;
            this.userCredentialsProvider = userCredentialsProvider;
        }
    }
}
