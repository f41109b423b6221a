using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Models;

/// <summary>
/// How a publish treats what the asset already holds on the server: <see cref="ClearAsset"/>
/// deletes the objects of <see cref="FlatSceneState"/> (the asset's current server state) before
/// the new ones are sent, <see cref="ClearComments"/> deletes its comments too.
/// </summary>
public class AssetClearOptions
{
    public bool ClearAsset { get; set; }

    public bool ClearComments { get; set; }

    public IEnumerable<DomainObject> FlatSceneState { get; set; }

    public AssetClearOptions()
        : this(false, Enumerable.Empty<DomainObject>(), false)
    {
    }

    public AssetClearOptions(IEnumerable<DomainObject> flatSceneState)
        : this(false, flatSceneState, false)
    {
    }

    public AssetClearOptions(bool clearAsset, IEnumerable<DomainObject> flatSceneState, bool clearComments)
    {
        ClearAsset = clearAsset;
        FlatSceneState = flatSceneState ?? Enumerable.Empty<DomainObject>();
        ClearComments = clearComments;
    }
}
