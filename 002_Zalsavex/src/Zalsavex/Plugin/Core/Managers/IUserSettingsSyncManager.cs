/*
 * Keeps user settings in sync. Start and Stop control syncing, and WaitForCompletionAsync reports
 * through a bool. Update methods record the organization id, a document-to-project entry and the
 * view sheet sets help flag. Fetch methods read the latest values, including a map from document
 * Guid to project id.
 */
using Zalsavex.Plugin.Core.Models.UserSettings;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Managers
{
    public interface IUserSettingsSyncManager : IDisposable
    {
        void Start();
        void Stop();
        Task<bool> WaitForCompletionAsync();
        Task<UserSettings> FetchUserSettingsAsync(CancellationToken cancellationToken);
        void UpdateOrganizationId(Guid? organizationId);
        void UpdateDocumentAndProjectEntry(Guid documentId, long projectId);
        void UpdateDoNotShowViewSheetSetsHelp(bool isShowViewSheetSetsHelp);
        Task<Guid?> FetchLatestOrganizationIdAsync(CancellationToken cancellationToken);
        Task<Dictionary<Guid, long>> FetchLatestProjectMapAsync(CancellationToken cancellationToken);
        Task<bool> FetchDoNotShowViewSheetSetsHelp(CancellationToken cancellationToken);
    }
}
