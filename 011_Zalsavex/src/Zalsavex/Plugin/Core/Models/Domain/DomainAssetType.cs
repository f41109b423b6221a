/*
 * Kinds of asset, from static and 3D assets to views and sheets.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public enum DomainAssetType
{
    StaticAsset,
    ThreeDModelDynamicAsset,
    AssetInstance,
    View,
    SheetSet,
    Sheet,
    ViewAsset
}
