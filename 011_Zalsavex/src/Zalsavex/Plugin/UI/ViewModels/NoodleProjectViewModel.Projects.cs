using System.Collections.ObjectModel;
using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.UI.ViewModels
{
    public partial class NoodleProjectViewModel
    {
        /// <summary>
        /// Applies the organization's project list: snapshots of another organization, and ones
        /// still syncing, change nothing. A synced list becomes Projects with the "None" entry
        /// first, shows the no-projects message when the organization has none and restores the
        /// project last used in the organization.
        /// </summary>
        private void OnProjectsListUpdated(ProjectsSnapshot snapshot)
        {
            if (OrganizationId != snapshot.OrganizationId)
            {
                return;
            }

            if (snapshot.Status == ProjectsSyncStatus.Error)
            {
                syncStatusInfo.Disconnected(noodleViewModel.EnvMode);
                return;
            }

            if (snapshot.Status != ProjectsSyncStatus.Synced)
            {
                return;
            }

            syncStatusInfo.Connected(noodleViewModel.EnvMode);
            Projects = new ObservableCollection<Core.Models.Domain.DomainProject>(EnsureNoneProjectOption(snapshot.Projects));
            IsShowNoProjectsMessage = snapshot.Projects.Count == 0;
            RefreshAllowSelection();

            TryRestoreSavedProjectSelection(snapshot);
        }
    }
}
