/*
 * Decides which scene objects came from a Revit or Rhino plugin, and selects those to clear from a
 * flat scene list.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Utilities;

public static class PluginOwnedEntityHelper
{
    /// <summary>
    /// An object counts as Revit-owned if it has Revit external metadata, or if it is a dynamic
    /// model asset whose SourceSystem is "Revit", ignoring case. A null SourceProperties gives
    /// false.
    /// </summary>
    public static bool IsRevitOwned(DomainObject obj) =>
        obj.ExternalProperties?.RevitObjectBase is not null
        || obj.ExternalProperties?.RevitSymbolMetadata is not null
        || obj is DomainThreeDModelDynamicAsset
            && string.Equals(
                obj.SourceProperties?.SourceSystem,
                "Revit",
                StringComparison.OrdinalIgnoreCase);

    public static bool IsRhinoOwned(DomainObject obj) =>
        obj.ExternalProperties?.RhinoObjectBase is not null
        || obj is DomainThreeDModelDynamicAsset
            && string.Equals(
                obj.SourceProperties?.SourceSystem,
                "Rhino",
                StringComparison.OrdinalIgnoreCase);

    public static bool IsPluginOwned(DomainObject obj) =>
        IsRevitOwned(obj) || IsRhinoOwned(obj);

    public static IEnumerable<DomainObject> GetPluginOwnedObjectsToClear(
        IEnumerable<DomainObject> flatSceneState,
        Guid modelAssetId,
        bool clearComments = false)
    {
        // This is a lazy iterator, so nothing runs until the result is enumerated.
        foreach (var obj in flatSceneState)
        {
            // The model asset itself is never returned.
            if (obj.ObjectId == modelAssetId)
            {
                continue;
            }

            // Comments are checked before ownership, so they are returned only when clearComments
            // is set.
            if (obj is DomainComment)
            {
                if (clearComments)
                {
                    yield return obj;
                }

                continue;
            }

            if (IsPluginOwned(obj))
            {
                yield return obj;
            }
        }
    }
}
