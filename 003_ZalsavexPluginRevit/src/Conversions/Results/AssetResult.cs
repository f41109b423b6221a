using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Conversions.Results;

using Core = Zalsavex.Plugin.Core;

/// <summary>
/// A set of objects that represent a single asset.
/// This class works as an artifact wrapper that combines an extracted
/// asset with the extracted property objects.
/// </summary>
public class AssetResult
{
    /// <summary>
    /// Asset and objects are both required, and Objects is never empty.
    /// </summary>
    public DomainThreeDModelDynamicAsset Asset { get; }

    public DomainObjects Objects { get; }

    public AssetResult(DomainThreeDModelDynamicAsset asset, DomainObjects objects)
    {
        asset.ThrowIfNull();
        objects.ThrowIfNull();

        // An empty collection is rejected so that the result always holds at least one property
        // object.
        if (objects.Count == 0)
            throw new ArgumentException("Objects collection must not be empty.", nameof(objects));

        Asset = asset;
        Objects = objects;
    }
}
