namespace Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;

/// <summary>
/// The asset a document publishes to, as <see cref="AssetSelectionCoordinator"/> holds it: an
/// existing backend asset, a new draft (a name without an id yet), or nothing.
/// </summary>
public sealed record AssetSelectionSnapshot(
    AssetSelectionMode Mode,
    Guid Id,
    string Name,
    Guid? DocumentId,
    AssetSelectionChangeReason Reason)
{
    public static AssetSelectionSnapshot Empty { get; } =
        new(AssetSelectionMode.None, Guid.Empty, string.Empty, null, AssetSelectionChangeReason.DocumentReset);

    /// <summary>
    /// True once the asset exists on the backend.
    /// </summary>
    public bool IsPublished => Mode == AssetSelectionMode.Existing && Id != Guid.Empty;

    public bool IsNewDraftInProgress => Mode == AssetSelectionMode.NewDraft;

    public override string ToString() => $"{Mode} {Name} ({Id})";
}
