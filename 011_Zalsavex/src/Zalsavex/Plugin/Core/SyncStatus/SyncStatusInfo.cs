/*
 * Holds one status entry: its priority, state, display text, tooltip, sharing-panel flag and
 * refresh action, each assigned through SetProperty. Disconnected, Connecting and Connected each
 * rewrite the state and the texts together for one connection phase. They build the heading with a
 * formatted-text builder and name the host through GetHostName. The host name depends on the
 * options monitor, which NoStatus lacks.
 */
using System;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core.Models;

using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.SyncStatus
{
    public class SyncStatusInfo : NotifyPropertyChangedBase
    {
        private readonly IOptionsMonitor<Options.CorePluginOptions>? coreOptionsMonitor;

        private SyncStatusPriority priority = SyncStatusPriority.Low;
        private SyncStatusState status = SyncStatusState.Completed;
        private string text = string.Empty;
        private string tooltip = string.Empty;
        private bool disableSharingPanel;
        private Action? refreshCommand;

        /// <summary>
        /// Shared placeholder built with the private constructor, so it has an empty Id, no options
        /// monitor, Low priority and Completed state.
        /// </summary>
        public static readonly SyncStatusInfo NoStatus = new(Guid.Empty);

        public Guid Id { get; }

        public SyncStatusPriority Priority
        {
            get => priority;
            set => SetProperty(ref priority, value);
        }

        public SyncStatusState Status
        {
            get => status;
            set => SetProperty(ref status, value);
        }

        public string Text
        {
            get => text;
            set => SetProperty(ref text, value);
        }

        public string Tooltip
        {
            get => tooltip;
            set => SetProperty(ref tooltip, value);
        }

        public bool DisableSharingPanel
        {
            get => disableSharingPanel;
            set => SetProperty(ref disableSharingPanel, value);
        }

        public Action? RefreshCommand
        {
            get => refreshCommand;
            set => SetProperty(ref refreshCommand, value);
        }

        private SyncStatusInfo(Guid id)
        {
            Id = id;
        }

        /// <summary>
        /// Only public constructor; callers choose the Id, which the registry uses as its
        /// dictionary key.
        /// </summary>
        public SyncStatusInfo(Guid id, IOptionsMonitor<Options.CorePluginOptions> coreOptionsMonitor) : this(id)
        {
            this.coreOptionsMonitor = coreOptionsMonitor.ThrowIfNull(nameof(coreOptionsMonitor));
        }

        public void Disconnected(EnvMode envMode, Action refreshCommand = null)
        {
            // In Prod the heading is a fixed string; in other modes the host name, including the
            // mode, is formatted into it.
            bool isProd = envMode == EnvMode.Prod;
            var hostName = GetHostName(envMode);
            string modelListHeading = isProd ? UIStrings.ClientState_DisconnectedProd : string.Format(UIStrings.ClientState_DisconnectedFormat, hostName);

            var headingModel = new Text.NoodleFormattedTextBuilder();
            headingModel.AddSpan(modelListHeading, new Text.StyleProps() { Color = "#C20000" });

            var tooltipModel = new Text.NoodleFormattedTextBuilder();
            tooltipModel.AddSpan(UIStrings.ClientState_DisconnectedTooltip, null);

            // Status is assigned before Text and Tooltip, so any listener reacting to the state
            // change still sees the previous texts until the later setters run.
            Status = SyncStatusState.Failed;
            DisableSharingPanel = false;

            Text = headingModel.ToString();
            Tooltip = tooltipModel.ToString();
            RefreshCommand = refreshCommand;
        }

        /// <summary>
        /// Marks the entry Running and, unless the caller says otherwise, sets DisableSharingPanel;
        /// the tooltip and refresh action are cleared.
        /// </summary>
        public void Connecting(EnvMode envMode, bool disableSharingPanel = true)
        {
            var hostName = GetHostName(envMode);

            var headingModel = new Text.NoodleFormattedTextBuilder();
            headingModel.AddSpan(string.Format(UIStrings.ClientState_ConnectingFormat, hostName), null);

            Status = SyncStatusState.Running;
            DisableSharingPanel = disableSharingPanel;

            Text = headingModel.ToString();
            Tooltip = string.Empty;
            RefreshCommand = null;
        }

        public void Connected(EnvMode envMode, Action refreshCommand = null)
        {
            var hostName = GetHostName(envMode);

            var headingModel = new Text.NoodleFormattedTextBuilder();
            headingModel.AddSpan(string.Format(UIStrings.ClientState_ConnectedFormat, hostName), null);

            // Completed lets the aggregator move past this entry to other unfinished ones.
            Status = SyncStatusState.Completed;
            DisableSharingPanel = false;

            Text = headingModel.ToString();
            Tooltip = string.Empty;
            RefreshCommand = refreshCommand;
        }

        private string GetHostName(EnvMode envMode)
        {
            bool isProd = envMode == EnvMode.Prod;
            // Comparing to true treats a missing monitor, as on NoStatus, like false, which gives
            // the plain host name.
            var hostname = coreOptionsMonitor?.CurrentValue.IsZalsavex2 == true ? UIStrings.HostNameZalsavex2 : UIStrings.HostName;

            if (isProd) return hostname;

            // Non-Prod modes append the enum value's name after a space, so the text reads the
            // host name followed by the mode.
            return $"{hostname} {envMode}";
        }
    }
}
