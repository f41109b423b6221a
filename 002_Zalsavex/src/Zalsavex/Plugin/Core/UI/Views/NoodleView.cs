/*
 * Bridges a view model held in Data and a browser-hosted page in two directions. Property changes
 * on the model become JavaScript calls sent through the Messenger, and messages posted by page
 * script become command executions on the model. Data's setter moves the PropertyChanged
 * subscription to the new model and pushes the full state, while a single change pushes only the
 * affected value. Scripts are sent only after the page reports ready and are discarded before
 * that, so the first ready event triggers a full refresh. The active project part is handed to a
 * separate NoodleProjectView.
 */
namespace Zalsavex.Plugin.Core.UI.Views
{
    using System;
    using System.ComponentModel;
    using System.Web;

    using Zalsavex.Plugin.Core.Extensions;
    using Zalsavex.Plugin.Core.UI.Commands;
    using Zalsavex.Plugin.Core.UI.Messaging;
    using Zalsavex.Plugin.Core.UI.SyncStatus;
    using Zalsavex.Plugin.Core.UI.ViewModels;

    public class NoodleView
    {
        /// <summary>
        /// Relative path, with a Windows separator, to the page's HTML entry point.
        /// </summary>
        public const string NoodleAppPath = @"noodle-plugin-app\index.html";

        /// <summary>
        /// Set by the page's ready event and never reset; it gates every outgoing script.
        /// </summary>
        private bool isNoodleAppReady;

        /// <summary>
        /// Typed as object, so values are read by property name through GetPropertyValue rather
        /// than through a typed reference.
        /// </summary>
        private object data;

        public object Data
        {
            get
            {
                return this.data;
            }

            set
            {
                // Assigning the same instance returns early, so the handler is not attached twice
                // and no redundant refresh is sent.
                if (this.data == value)
                {
                    return;
                }

                // Detaching from the previous model stops its later changes from driving the page
                // once it has been replaced.
                if (this.data is INotifyPropertyChanged oldNotifyPropertyChanged)
                {
                    oldNotifyPropertyChanged.PropertyChanged -= this.OnModelPropertyChanged;
                }

                this.data = value;

                if (this.data is INotifyPropertyChanged newNotifyPropertyChanged)
                {
                    newNotifyPropertyChanged.PropertyChanged += this.OnModelPropertyChanged;
                }

                // Pushes every value of the new model; if the page is not ready yet these scripts
                // are dropped.
                this.RefreshView();
            }
        }

        /// <summary>
        /// Child view for the active project; it is given the project view model whenever
        /// ActiveProjectViewModel changes and is refreshed along with this view.
        /// </summary>
        private readonly NoodleProjectView projectView = new NoodleProjectView();

        public NoodleView()
        {
            // This registration is the only inbound path from the page; it lasts for the view's
            // lifetime.
            Messenger.Register<BrowserJavaScriptMessageReceivedMessage>(this, this.OnBrowserJavaScriptMessageReceived);
        }

        /// <summary>
        /// Pushes only the value that changed; property names not listed here are ignored.
        /// </summary>
        private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Both names share one script call because the page receives the app name and the
                // version together.
                case nameof(NoodleViewModel.DesignAppName):
                case nameof(NoodleViewModel.PluginVersion):
                    this.SetDesignAppNameAndPluginVersion();
                    break;

                case nameof(NoodleViewModel.Username):
                    this.SetUsername();
                    break;

                case nameof(NoodleViewModel.IsUpdateAvailable):
                    this.SetUpdateAvailable();
                    break;

                case nameof(NoodleViewModel.IsDeprecated):
                    this.SetDeprecated();
                    break;

                case nameof(NoodleViewModel.ActiveProjectViewModel):
                    {
                        // A non-null value of any other type fails this cast.
                        var activeProjectViewModel = (NoodleProjectViewModel)this.Data.GetPropertyValue<object>(nameof(NoodleViewModel.ActiveProjectViewModel));
                        this.projectView.Data = activeProjectViewModel;
                        break;
                    }

                case nameof(NoodleViewModel.Organizations):
                    this.SetOrganizations();
                    break;

                case nameof(NoodleViewModel.CurrentSyncStatus):
                    this.SetSyncStatusInfo();
                    break;

                case nameof(NoodleViewModel.ShowEditViewSheetSetsHelp):
                    this.SetShowEditViewsSheetsSetHelp();
                    break;
            }
        }

        /// <summary>
        /// Attached to the current sync status object by SetSyncStatusInfo; each status property
        /// maps to its own script call.
        /// </summary>
        private void OnSyncStatusInfoPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(SyncStatusInfoViewModel.Status):
                    this.SetSyncStatusStatus();
                    break;

                case nameof(SyncStatusInfoViewModel.Text):
                    this.SetSyncStatusText();
                    break;

                case nameof(SyncStatusInfoViewModel.Tooltip):
                    this.SetSyncStatusTooltip();
                    break;

                case nameof(SyncStatusInfoViewModel.DisableSharingPanel):
                    this.SetDisableSharingPanel();
                    break;
            }
        }

        /// <summary>
        /// EventName on the dynamic message object selects the action; unknown event names fall
        /// through with no effect.
        /// </summary>
        private void OnBrowserJavaScriptMessageReceived(BrowserJavaScriptMessageReceivedMessage browserJavaScriptMessage)
        {
            dynamic messageObject = browserJavaScriptMessage.Message;
            if (messageObject != null)
            {
                var eventName = (string)messageObject.EventName;
                switch (eventName)
                {
                    case "noodleAppReadyEvent":
                        // Only the first ready event sets the flag and refreshes, so the page
                        // receives its full state once and repeats are ignored.
                        if (!this.isNoodleAppReady)
                        {
                            this.isNoodleAppReady = true;
                            this.RefreshView();
                        }

                        break;

                    case "noodleSignOutEvent":
                        // Commands are looked up on the model by name; sign out and sign in pass
                        // no parameter.
                        this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.SignOutCommand));
                        break;

                    case "noodleSignInEvent":
                        this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.SignInCommand));
                        break;

                    case "noodleMenuClickedEvent":
                        // Target selects the menu action; an unknown target makes
                        // HandleMenuClickedEvent throw.
                        this.HandleMenuClickedEvent((string)messageObject.Data.Target);
                        break;

                    case "noodleOrganizationChangeEvent":
                        var organizationIdString = (string)messageObject.Data.OrganizationId;
                        // A malformed id such as "abc" fails TryParse, and the change is ignored
                        // rather than sent as Guid.Empty.
                        if (Guid.TryParse(organizationIdString, out Guid organizationId))
                        {
                            this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.OrganizationChangeCommand), organizationId);
                        }

                        break;

                    // Sharing Panel events.
                    case "noodleSharingPanelStatusBarRefreshClickedEvent":
                        // Refresh runs the sync status object's own command, not a command on the
                        // main model.
                        var syncStatusInfo = this.Data.GetPropertyValue<SyncStatusInfoViewModel>(nameof(NoodleViewModel.CurrentSyncStatus));
                        syncStatusInfo.TryExecuteCommandIfCan(nameof(SyncStatusInfoViewModel.RefreshCommand));
                        break;

                    // Update events.
                    case "noodleDownloadUpdateClickedEvent":
                        this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.DownloadUpdateInstallerCommand));
                        break;

                    case "noodleBackToPublishingClickedEvent":
                        object isDontShowAgainValue = messageObject.Data.IsDontShowAgain;
                        // Only an actual boolean is accepted; a string such as "true" is not a
                        // bool, so the command is skipped.
                        if (isDontShowAgainValue is bool isDontShowAgain)
                        {
                            this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.BackToPublishingCommand), isDontShowAgain);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Only posts a message; scripts produced before the page is ready are discarded, not
        /// queued.
        /// </summary>
        private void ExecuteScriptAsync(string script)
        {
            if (this.isNoodleAppReady)
            {
                Messenger.Send(new BrowserExecuteJavaScriptMessage(script));
            }
        }

        /// <summary>
        /// Used both when the model is replaced and on the first ready event; the child project
        /// view then pushes its own state.
        /// </summary>
        private void RefreshView()
        {
            this.SetDesignAppNameAndPluginVersion();
            this.SetUsername();
            this.SetDeprecated();
            this.SetUpdateAvailable();
            this.SetSyncStatusInfo();
            this.SetOrganizations();
            this.SetShowEditViewsSheetsSetHelp();
            this.projectView.RefreshView();
        }

        private void SetDesignAppNameAndPluginVersion()
        {
            var designAppName = this.Data.GetPropertyValue<string>(nameof(NoodleViewModel.DesignAppName));
            var pluginVersion = this.Data.GetPropertyValue<string>(nameof(NoodleViewModel.PluginVersion));
            // JavaScriptStringEncode escapes quotes and backslashes so each value stays inside its
            // double-quoted literal; a name containing a double quote arrives as \" instead of
            // ending the string.
            this.ExecuteScriptAsync($"Almetia.SendSetAppNameEvent(\"{HttpUtility.JavaScriptStringEncode(designAppName)}\", \"{HttpUtility.JavaScriptStringEncode(pluginVersion)}\")");
        }

        private void SetUsername()
        {
            var username = this.Data.GetPropertyValue<string>(nameof(NoodleViewModel.Username));
            this.ExecuteScriptAsync($"Almetia.SendSetNoodleUserEvent(\"{HttpUtility.JavaScriptStringEncode(username)}\")");
        }

        private void SetUpdateAvailable()
        {
            var isUpdateAvailable = this.Data.GetPropertyValue<bool>(nameof(NoodleViewModel.IsUpdateAvailable));
            // bool.ToString gives "True" or "False"; lowering it yields the JavaScript literals
            // true and false.
            this.ExecuteScriptAsync($"Almetia.SendSetUpdateAvailableEvent({isUpdateAvailable.ToString().ToLowerInvariant()})");
        }

        private void SetDeprecated()
        {
            var isDeprecated = this.Data.GetPropertyValue<bool>(nameof(NoodleViewModel.IsDeprecated));
            // IsDeprecated reaches the page through the update-required call.
            this.ExecuteScriptAsync($"Almetia.SendSetUpdateRequiredEvent({isDeprecated.ToString().ToLowerInvariant()})");
        }

        private void SetOrganizations()
        {
            // Needs the typed model; with any other Data type nothing is sent.
            if (!(this.Data is NoodleViewModel viewModel))
            {
                return;
            }

            var organizations = viewModel.Organizations;

            // An empty collection sends a literal empty array instead of calling the serializer.
            if (organizations.Count <= 0)
            {
                this.ExecuteScriptAsync("Almetia.SendSetAlmetiaOrganizationListEvent([])");
                return;
            }

            var organizationsJson = Almetia.Core.Serialization.Json.AlmetiaJsonSerializer.Serialize(organizations);

            // The ?. combined with == true sends both a missing project view model and a project
            // with no organization down the one-argument branch.
            if (this.projectView.Data?.OrganizationId.HasValue == true)
            {
                // The serialized list is inserted as a raw expression, while the organization id
                // is added as a second, quoted string argument.
                this.ExecuteScriptAsync($"Almetia.SendSetAlmetiaOrganizationListEvent({organizationsJson}, \"{this.projectView.Data.OrganizationId}\")");
            }
            else
            {
                this.ExecuteScriptAsync($"Almetia.SendSetAlmetiaOrganizationListEvent({organizationsJson})");
            }
        }

        private void HandleMenuClickedEvent(string target)
        {
            // Stays null for UpdatePlugin, which runs its own command, so only the link targets
            // reach OpenUriCommand.
            string uri = null;

            switch (target)
            {
                case "UpdatePlugin":
                    this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.InstallUpdateCommand));
                    break;

                case "GettingStarted":
                    uri = "https://docs.vendor.example/learning";
                    break;

                case "Samples":
                    uri = "https://app.vendor.example/resources/samples.zip";
                    break;

                case "EmailSupport":
                    uri = "mailto:support@vendor.example";
                    break;

                case "About":
                    uri = "https://vendor.example/legal";
                    break;

                default:
                    // Unknown targets throw instead of being ignored, and the exception leaves the
                    // message handler that called this.
                    throw new ArgumentException($"Unknown Menu target \"{target}\".");
            }

            if (uri != null)
            {
                this.Data.TryExecuteCommandIfCan(nameof(NoodleViewModel.OpenUriCommand), uri);
            }
        }

        private void SetSyncStatusInfo()
        {
            if (!(this.Data is NoodleViewModel viewModel))
            {
                return;
            }

            var syncStatusViewModel = viewModel.CurrentSyncStatus;

            if (syncStatusViewModel != null)
            {
                // Detaching before attaching keeps repeated calls on the same status object from
                // stacking handlers.
                syncStatusViewModel.PropertyChanged -= this.OnSyncStatusInfoPropertyChanged;
            }

            syncStatusViewModel = viewModel.CurrentSyncStatus;

            // With no status object there is nothing to push and nothing to observe.
            if (syncStatusViewModel == null)
            {
                return;
            }

            // All four status values are pushed before the handler is attached, so the page starts
            // from the current state.
            this.SetSyncStatusStatus();
            this.SetDisableSharingPanel();
            this.SetSyncStatusText();
            this.SetSyncStatusTooltip();
            syncStatusViewModel.PropertyChanged += this.OnSyncStatusInfoPropertyChanged;
        }

        private void SetSyncStatusStatus()
        {
            var syncStatusViewModel = this.Data.GetPropertyValue<SyncStatusInfoViewModel>(nameof(NoodleViewModel.CurrentSyncStatus));

            if (syncStatusViewModel == null)
            {
                return;
            }

            // Only the Running state counts as in progress; every other state sends false.
            var inProgress = syncStatusViewModel.Status == SyncStatusState.Running;
            this.ExecuteScriptAsync($"Almetia.SharingPanel.StatusBar.SendSetInProgressEvent({inProgress.ToString().ToLowerInvariant()})");
        }

        private void SetDisableSharingPanel()
        {
            var syncStatusViewModel = this.Data.GetPropertyValue<SyncStatusInfoViewModel>(nameof(NoodleViewModel.CurrentSyncStatus));

            if (syncStatusViewModel == null)
            {
                return;
            }

            this.ExecuteScriptAsync($"Almetia.SharingPanel.SendSetDisabledEvent({syncStatusViewModel.DisableSharingPanel.ToString().ToLowerInvariant()})");
        }

        private void SetSyncStatusText()
        {
            var syncStatusViewModel = this.Data.GetPropertyValue<SyncStatusInfoViewModel>(nameof(NoodleViewModel.CurrentSyncStatus));
            // Text goes in as is, with no quoting or encoding, and a null status object yields an
            // empty argument list.
            this.ExecuteScriptAsync($"Almetia.SharingPanel.StatusBar.SendSetTextEvent({syncStatusViewModel?.Text})");
        }

        private void SetSyncStatusTooltip()
        {
            var syncStatusViewModel = this.Data.GetPropertyValue<SyncStatusInfoViewModel>(nameof(NoodleViewModel.CurrentSyncStatus));
            // Tooltip is inserted the same way as Text: unquoted, and empty when there is no
            // status object.
            this.ExecuteScriptAsync($"Almetia.SharingPanel.StatusBar.SendSetTooltipEvent({syncStatusViewModel?.Tooltip})");
        }

        private void SetShowEditViewsSheetsSetHelp()
        {
            var showEditViewsSheetsSetHelp = this.Data.GetPropertyValue<bool>(nameof(NoodleViewModel.ShowEditViewSheetSetsHelp));
            // Sent as a lowercase boolean literal, like the other flags.
            this.ExecuteScriptAsync($"Almetia.SendSetShowEditViewsSheetsHelpEvent({showEditViewsSheetsSetHelp.ToString().ToLowerInvariant()})");
        }
    }
}
