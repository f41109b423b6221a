/*
 * Observable status entry with an Id, a priority, a state, formatted text and tooltip, a
 * sharing-panel flag and a refresh command. Disconnected, Connecting and Connected each set all of
 * these together to one preset combination, and build Text and Tooltip as serialized
 * NoodleFormattedTextBuilder output. Each setter raises its own PropertyChanged, which
 * SyncStatusInfoRegistry re-raises, so a single transition produces several change events.
 */
using System;
using System.Windows.Input;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.UI.SyncStatus;
using Zalsavex.Plugin.Core.UI.Text;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.UI.ViewModels
{
    
    /// <summary>
    ///     The view model for latest status info.
    ///     with the same <see cref="Id"/>
    /// </summary>
    public class SyncStatusInfoViewModel : NotifyPropertyChangedBase
    {

        #region Fields

        private bool disableSharingPanel;
        private ICommand refreshCommand;
        /// <summary>
        /// A new instance is Low priority and Completed, so it counts as neither high priority nor
        /// in progress until these are changed.
        /// </summary>
        private SyncStatusPriority priority = SyncStatusPriority.Low;
        private SyncStatusState status = SyncStatusState.Completed;
        private string text = string.Empty;
        private string tooltip = string.Empty;

        #endregion

        #region Static Properties

        /// <summary>
        /// Shared sentinel with Guid.Empty; setting a property on it changes it everywhere it is
        /// used.
        /// </summary>
        public static readonly SyncStatusInfoViewModel NoStatus = new SyncStatusInfoViewModel(Guid.Empty);

        #endregion

        #region Constructors

        public SyncStatusInfoViewModel(Guid id)
        {
            Id = id;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Unique Id.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        ///     The priority for this info.
        /// </summary>
        public SyncStatusPriority Priority
        {
            get => priority; set
            {
                // Goes through the base SetProperty, whose PropertyChanged is what the registry
                // listens to.
                SetProperty(ref priority, value, nameof(Priority));
            }
        }

        /// <summary>
        ///     The state for the status.
        /// </summary>
        public SyncStatusState Status
        {
            get => status; set
            {
                // Setting Status is what the aggregator checks when it chooses between in-progress
                // and completed items.
                SetProperty(ref status, value, nameof(Status));
            }
        }

        /// <summary>
        ///     The text that will be displayed on UI
        /// </summary>
        public string Text
        {
            get => text;
            set
            {
                SetProperty(ref text, value, nameof(Text));
            }
        }

        /// <summary>
        ///     The tooltip that will be displayed on UI
        /// </summary>
        public string Tooltip
        {
            get => tooltip;
            set
            {
                SetProperty(ref tooltip, value, nameof(Tooltip));
            }
        }

        public bool DisableSharingPanel
        {
            get => disableSharingPanel;
            set
            {
                SetProperty(ref disableSharingPanel, value, nameof(DisableSharingPanel));
            }
        }

        /// <summary>
        ///     The refresh command for the status.
        /// </summary>
        public ICommand RefreshCommand
        {
            get => refreshCommand;
            set
            {
                SetProperty(ref refreshCommand, value, nameof(RefreshCommand));
            }
        }

        #endregion

        #region Public Methods

        public void Disconnected(EnvMode envMode, ICommand refreshCommand)
        {
            // Prod uses a fixed message, while other modes put the host name, with the mode
            // appended, into a format string.
            bool isProd = envMode == EnvMode.Prod;
            string hostName = GetHostName(envMode);
            string title = isProd ? UIStrings.ClientState_DisconnectedProd
                : string.Format(UIStrings.ClientState_DisconnectedFormat, hostName);
            var builder = new NoodleFormattedTextBuilder();
            // The title is rendered as a span colored with the hex value #C20000.
            builder.AddSpan(title, new StyleProps
            {
                Color = "#C20000"
            });
            var tooltipBuilder = new NoodleFormattedTextBuilder();
            tooltipBuilder.AddSpan(UIStrings.ClientState_DisconnectedTooltip);
            // Status is set before Text and Tooltip, so a listener reacting to the Status event
            // still sees the previous text.
            Status = SyncStatusState.Failed;
            DisableSharingPanel = false;
            Text = builder.ToString();
            Tooltip = tooltipBuilder.ToString();
            RefreshCommand = refreshCommand;
        }

        /// <summary>
        /// Unless the caller passes false, the sharing panel is disabled while connecting.
        /// </summary>
        public void Connecting(EnvMode envMode, bool disableSharingPanel = true)
        {
            string hostName = GetHostName(envMode);
            var builder = new NoodleFormattedTextBuilder();
            builder.AddSpan(string.Format(UIStrings.ClientState_ConnectingFormat, hostName));
            // Running counts as not completed, so the aggregator can keep this item shown until it
            // finishes.
            Status = SyncStatusState.Running;
            DisableSharingPanel = disableSharingPanel;
            Text = builder.ToString();
            Tooltip = string.Empty;
            // The refresh command is cleared while connecting.
            RefreshCommand = null;
        }

        public void Connected(EnvMode envMode, ICommand refreshCommand)
        {
            string hostName = GetHostName(envMode);
            var builder = new NoodleFormattedTextBuilder();
            builder.AddSpan(string.Format(UIStrings.ClientState_ConnectedFormat, hostName));
            // Completed lets the aggregator move to another in-progress item if one exists.
            Status = SyncStatusState.Completed;
            DisableSharingPanel = false;
            Text = builder.ToString();
            Tooltip = string.Empty;
            RefreshCommand = refreshCommand;
        }

        private static string GetHostName(EnvMode envMode)
        {
            // For Prod this returns UIStrings.HostName alone. Any other mode appends a space and
            // the enum member's name.
            return envMode == EnvMode.Prod ? UIStrings.HostName
                : $"{UIStrings.HostName} {envMode}";
        }
        #endregion
    }
}
