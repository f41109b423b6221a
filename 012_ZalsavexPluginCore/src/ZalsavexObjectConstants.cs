/*
 * Holds the DomainAsset property names excluded for assets, taken with nameof so that renaming a
 * property keeps the list in step, and a one-element type array for asset instances.
 */
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

public static class ZalsavexObjectConstants
{
    public static readonly IEnumerable<string> ZalsavexAssetExcludedFields = [
        nameof(DomainAsset.Properties),
        nameof(DomainAsset.Thumbnail),
        nameof(DomainAsset.Representations),
        nameof(DomainAsset.AlmetiaObjects),
        nameof(DomainAsset.TransformationMatrix),
    ];

    public static readonly DomainAssetType[] AssetInstanceType = [DomainAssetType.AssetInstance];
}
