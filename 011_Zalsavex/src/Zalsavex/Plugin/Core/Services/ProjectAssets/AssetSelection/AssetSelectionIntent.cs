namespace Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;

/// <summary>
/// A requested change of the asset selection. What it does depends on <see cref="Reason"/>
/// (see <see cref="AssetSelectionCoordinator.Apply"/>); <see cref="Mode"/>, when given, forces
/// the resulting mode.
/// </summary>
public sealed record AssetSelectionIntent(
    AssetSelectionChangeReason Reason,
    Guid AssetId,
    string? Name = null,
    Guid? DocumentId = null,
    AssetSelectionMode? Mode = null)
{
    public static AssetSelectionIntent Clear(AssetSelectionChangeReason reason) =>
        new(reason, Guid.Empty, null, null, AssetSelectionMode.None);

    /// <summary>
    /// A new asset to be created on publish; without a name the coordinator's default name is
    /// used.
    /// </summary>
    public static AssetSelectionIntent NewDraft(
        string? name = null,
        AssetSelectionChangeReason changeReason = AssetSelectionChangeReason.UserNewDraft) =>
        new(changeReason, Guid.Empty, name, null, AssetSelectionMode.NewDraft);

    public static AssetSelectionIntent SelectExisting(Guid assetId, string? name) =>
        new(AssetSelectionChangeReason.UserSelectedExisting, assetId, name, null, AssetSelectionMode.Existing);
}
