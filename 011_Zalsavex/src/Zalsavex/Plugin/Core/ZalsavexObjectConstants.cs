/*
 * Shared lookup lists: the field names excluded for Zalsavex assets, and an array of asset types
 * that count as asset instances, with AssetInstance as its only entry.
 */
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

public static class ZalsavexObjectConstants
{
    public static readonly IEnumerable<string> ZalsavexAssetExcludedFields = new[] {
        "Properties", "Thumbnail", "Representations", "AlmetiaObjects", "TransformationMatrix"
    };
    
    public static readonly DomainAssetType[] AssetInstanceType =
    {
        DomainAssetType.AssetInstance,
    };
}
