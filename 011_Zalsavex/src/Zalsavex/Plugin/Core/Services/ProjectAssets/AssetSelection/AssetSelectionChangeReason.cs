namespace Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;

/// <summary>
/// Enumerates the reasons why the active asset selection changed.
/// </summary>
public enum AssetSelectionChangeReason
{
    /// <summary>
    /// Values are explicit and no member uses 10, so the numbers stay fixed even if members are
    /// reordered.
    /// </summary>
    UserSelectedExisting = 0,
    UserNewDraft = 1,
    UserRenamed = 2,
    UserCancelledNew = 3,
    ProjectChanged = 4,
    DocumentReset = 5,
    AssetsSynced = 6,
    PublishCommitted = 7,
    AssetDeleted = 8,
    AutoNamed = 9,
    HostLifecycle = 11,
}
