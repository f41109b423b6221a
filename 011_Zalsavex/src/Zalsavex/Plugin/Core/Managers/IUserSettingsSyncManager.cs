/*
 * Declares a disposable manager for syncing user settings. Start and Stop bracket its run, and
 * WaitForCompletionAsync awaits it. The Update* methods push single local changes, and the Fetch*
 * methods read the latest values with cancellation. The settings cover the organization id,
 * project and stream-config maps keyed by Guid, sheet resolution, comment visibility and a
 * sheet-sets help flag.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.UserSettings;

namespace Zalsavex.Plugin.Core.Managers;

public interface IUserSettingsSyncManager : IDisposable
{
    void Start();

    void Stop();

    Task<bool> WaitForCompletionAsync();

    Task<UserSettings> FetchUserSettingsAsync(CancellationToken cancellationToken);

    void UpdateOrganizationId(Guid? organizationId);

    /// <summary>
    /// Takes long project values, the same value type as the project map returned by
    /// FetchLatestProjectMapAsync.
    /// </summary>
    void UpdateLatestStreamConfigMap(HashSet<long> existingProjects);

    void AddOrUpdateStreamConfig(Guid documentId, ProjectStreamConfig streamConfig);

    void RemoveStreamConfig(Guid documentId);

    void UpdateDoNotShowViewSheetSetsHelp(bool isShowViewSheetSetsHelp);

    void UpdateSheetResolution(SheetResolution? sheetResolution);

    void UpdateShowComments(bool showComments);

    Task<Guid?> FetchLatestOrganizationIdAsync(CancellationToken cancellationToken);

    Task<Dictionary<Guid, long>> FetchLatestProjectMapAsync(CancellationToken cancellationToken);

    Task<Dictionary<Guid, ProjectStreamConfig>> FetchLatestStreamConfigMapAsync(CancellationToken cancellationToken);

    Task<bool> FetchDoNotShowViewSheetSetsHelp(CancellationToken cancellationToken);

    Task<SheetResolution?> FetchSheetResolutionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns a nullable bool, so an absent setting can be told apart from false.
    /// </summary>
    Task<bool?> FetchShowComments(CancellationToken cancellationToken);
}
