using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;

/// <summary>
/// Owns the asset selection of one kind of asset (geometry or sheet set) of one document. Every
/// change goes through <see cref="Apply"/> or <see cref="ReconcileWithBackendAssets"/>, and each
/// real change raises <see cref="SelectionChanged"/> with the new snapshot. Thread-safe; the event
/// is raised outside the lock.
/// </summary>
public sealed class AssetSelectionCoordinator
{
    private readonly Func<string> defaultNameProvider;
    private readonly ILogger logger;
    private readonly object sync = new();
    private AssetSelectionSnapshot snapshot = AssetSelectionSnapshot.Empty;
    // The selection a new draft replaced, restored when the draft is cancelled.
    private AssetSelectionSnapshot? beforeDraft;
    private ProjectSyncStatus assetsSyncStatus = ProjectSyncStatus.NeverSynced;

    public AssetSelectionCoordinator(Func<string> defaultNameProvider, ILogger logger)
    {
        this.defaultNameProvider = defaultNameProvider.ThrowIfNull(nameof(defaultNameProvider));
        this.logger = logger.ThrowIfNull(nameof(logger));
    }

    public event EventHandler<AssetSelectionSnapshot>? SelectionChanged;

    public AssetSelectionSnapshot Snapshot
    {
        get
        {
            lock (sync)
            {
                return snapshot;
            }
        }
    }

    public ProjectSyncStatus AssetsSyncStatus
    {
        get
        {
            lock (sync)
            {
                return assetsSyncStatus;
            }
        }
    }

    public void SetAssetsSyncStatus(ProjectSyncStatus status)
    {
        lock (sync)
        {
            assetsSyncStatus = status;
        }
    }

    public void Apply(AssetSelectionIntent intent)
    {
        intent.ThrowIfNull(nameof(intent));
        AssetSelectionSnapshot? changed;
        lock (sync)
        {
            changed = Set(Resolve(intent));
        }

        Raise(changed);
    }

    /// <summary>
    /// Matches the selection against the assets the backend listed: a selected asset that is gone
    /// is dropped, one renamed elsewhere takes the new name, and with nothing selected the asset
    /// published from <paramref name="documentId"/> is selected. Drafts are kept.
    /// </summary>
    public void ReconcileWithBackendAssets(IReadOnlyList<DomainThreeDModelDynamicAsset> assets, Guid? documentId)
    {
        assets.ThrowIfNull(nameof(assets));
        AssetSelectionSnapshot? changed = null;
        lock (sync)
        {
            var current = snapshot;
            if (current.Mode == AssetSelectionMode.Existing)
            {
                var asset = assets.FirstOrDefault(a => a.ObjectId == current.Id);
                changed = asset is null
                    ? Set(AssetSelectionSnapshot.Empty with { Reason = AssetSelectionChangeReason.AssetDeleted })
                    : Set(current with { Name = asset.Name ?? current.Name, Reason = AssetSelectionChangeReason.AssetsSynced });
            }
            else if (current.Mode == AssetSelectionMode.None && documentId is Guid docId && docId != Guid.Empty)
            {
                var asset = assets.FirstOrDefault(a => a.HasDocumentId(docId));
                if (asset is not null)
                {
                    changed = Set(new AssetSelectionSnapshot(AssetSelectionMode.Existing, asset.ObjectId, asset.Name ?? string.Empty, docId, AssetSelectionChangeReason.AssetsSynced));
                }
            }
        }

        Raise(changed);
    }

    /// <summary>
    /// Makes the selection publishable: an existing asset is ready; with nothing selected a draft
    /// with the default name is started. Returns false when a new asset would still have no name.
    /// </summary>
    public bool EnsurePublishReady()
    {
        AssetSelectionSnapshot? changed = null;
        bool ready;
        lock (sync)
        {
            var current = snapshot;
            if (current.IsPublished)
            {
                ready = true;
            }
            else
            {
                var name = string.IsNullOrWhiteSpace(current.Name) ? defaultNameProvider() : current.Name;
                ready = !string.IsNullOrWhiteSpace(name);
                if (ready)
                {
                    changed = Set(Resolve(AssetSelectionIntent.NewDraft(name, AssetSelectionChangeReason.AutoNamed)));
                }
            }
        }

        Raise(changed);
        return ready;
    }

    private AssetSelectionSnapshot Resolve(AssetSelectionIntent intent)
    {
        var current = snapshot;
        switch (intent.Reason)
        {
            case AssetSelectionChangeReason.UserCancelledNew:
                // Only a draft can be cancelled; the selection it replaced comes back.
                return current.IsNewDraftInProgress
                    ? (beforeDraft ?? AssetSelectionSnapshot.Empty) with { Reason = intent.Reason }
                    : current;

            case AssetSelectionChangeReason.UserRenamed:
                // A rename keeps the asset and its mode; it applies only to the selected asset.
                return intent.AssetId == current.Id && !string.IsNullOrWhiteSpace(intent.Name)
                    ? current with { Name = intent.Name!, Reason = intent.Reason }
                    : current;

            case AssetSelectionChangeReason.AssetDeleted:
                return intent.AssetId == current.Id && current.Mode == AssetSelectionMode.Existing
                    ? AssetSelectionSnapshot.Empty with { Reason = intent.Reason }
                    : current;
        }

        var mode = intent.Mode ?? (intent.AssetId != Guid.Empty ? AssetSelectionMode.Existing : AssetSelectionMode.None);
        switch (mode)
        {
            case AssetSelectionMode.NewDraft:
                var name = string.IsNullOrWhiteSpace(intent.Name) ? defaultNameProvider() : intent.Name!;
                return new AssetSelectionSnapshot(AssetSelectionMode.NewDraft, Guid.Empty, name ?? string.Empty, null, intent.Reason);
            case AssetSelectionMode.Existing:
                return new AssetSelectionSnapshot(AssetSelectionMode.Existing, intent.AssetId, intent.Name ?? string.Empty, intent.DocumentId, intent.Reason);
            default:
                return AssetSelectionSnapshot.Empty with { Reason = intent.Reason };
        }
    }

    /// <summary>
    /// Stores the new snapshot; returns it when something other than the reason changed, else
    /// null.
    /// </summary>
    private AssetSelectionSnapshot? Set(AssetSelectionSnapshot next)
    {
        var current = snapshot;
        if (current with { Reason = next.Reason } == next)
        {
            return null;
        }

        if (next.IsNewDraftInProgress && !current.IsNewDraftInProgress)
        {
            beforeDraft = current;
        }
        else if (!next.IsNewDraftInProgress)
        {
            beforeDraft = null;
        }

        snapshot = next;
        logger.LogDebug("Asset selection changed ({Reason}): {Previous} -> {Current}.", next.Reason, current, next);
        return next;
    }

    private void Raise(AssetSelectionSnapshot? changed)
    {
        if (changed is not null)
        {
            SelectionChanged?.Invoke(this, changed);
        }
    }
}
