/*
 * Distinguishes no selection, a new draft, and an existing asset.
 */
namespace Zalsavex.Plugin.Core.Services.ProjectAssets.AssetSelection;

public enum AssetSelectionMode
{
    None = 0,
    NewDraft = 1,
    Existing = 2,
}
