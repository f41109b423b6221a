using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Extensions;

/// <summary>
/// Extension methods for Revit family instances.
/// </summary>
public static class FamilyInstanceExtensions
{
    /// <summary>
    /// Gets the symbol id actually used by the instance geometry.
    /// </summary>
    /// <param name="instance">The family instance.</param>
    /// <param name="geometryOptions">Options used to read the instance geometry.</param>
    /// <param name="logger">Optional logger instance.</param>
    /// <returns>The real symbol id, or the instance symbol id when it cannot be resolved.</returns>
    public static ElementId GetRealSymbolId(this FamilyInstance instance, Autodesk.Revit.DB.Options geometryOptions, ILogger? logger)
    {
        GeometryElement geometry = instance.get_Geometry(geometryOptions);
        return GetRealSymbolId(instance, geometry, logger);
    }

    /// <summary>
    /// Gets the symbol id actually used by the instance geometry, reading the geometry from a cache.
    /// </summary>
    /// <param name="instance">The family instance.</param>
    /// <param name="cache">The geometry cache.</param>
    /// <param name="logger">Optional logger instance.</param>
    /// <returns>The real symbol id, or the instance symbol id when it cannot be resolved.</returns>
    public static ElementId GetRealSymbolId(this FamilyInstance instance, GeometryElementCache cache, ILogger? logger)
    {
        // The cache may hand back geometry read earlier, so the result follows whatever options
        // that cache used.
        GeometryElement geometry = cache.GeometryElement(instance);
        return GetRealSymbolId(instance, geometry, logger);
    }

    /// <summary>
    /// Checks whether the instance has sub-components.
    /// </summary>
    /// <param name="instance">The family instance.</param>
    /// <returns>True if the instance has sub-components.</returns>
    public static bool HasChildren(this FamilyInstance instance)
    {
        return instance.GetSubComponentIds().Count > 0;
    }

    /// <summary>
    /// Gets the direct sub-component instances.
    /// </summary>
    /// <param name="instance">The family instance.</param>
    /// <param name="document">The document holding the sub-components.</param>
    /// <returns>The sub-component family instances.</returns>
    public static IEnumerable<FamilyInstance> GetChildInstances(this FamilyInstance instance, Document document)
    {
        // Ids that resolve to null or to a non-FamilyInstance element are silently dropped.
        return instance.GetSubComponentIds().Select(id => document.GetElement(id)).OfType<FamilyInstance>();
    }

    /// <summary>
    /// Gets the top-most family instance of the nesting hierarchy.
    /// </summary>
    /// <param name="instance">The family instance.</param>
    /// <returns>The root family instance.</returns>
    public static FamilyInstance GetRootInstance(this FamilyInstance instance)
    {
        FamilyInstance current = instance;
        // Climbs while the parent is a FamilyInstance. A non-instance SuperComponent stops the
        // climb and the last instance is returned as the root.
        while (current.SuperComponent != null)
        {
            if (current.SuperComponent is not FamilyInstance parent)
            {
                return current;
            }

            current = parent;
        }

        return current;
    }

    /// <summary>
    /// Gets the parent family instance, if any.
    /// </summary>
    /// <param name="instance">The family instance.</param>
    /// <returns>The parent family instance, or null.</returns>
    public static FamilyInstance? GetParentInstance(this FamilyInstance instance)
    {
        return instance.SuperComponent as FamilyInstance;
    }

    /// <summary>
    /// Gets the instance followed by all of its nested sub-component instances.
    /// </summary>
    /// <param name="instance">The family instance.</param>
    /// <param name="document">The document holding the sub-components.</param>
    /// <returns>The instance and its nested instances.</returns>
    public static IEnumerable<FamilyInstance> GetInstanceTree(this FamilyInstance instance, Document document)
    {
        // The instance itself is always yielded first. Children come out in sibling order as each
        // parent is expanded, but the stack makes deeper levels expand last-pushed first, so the
        // result is neither strictly breadth-first nor depth-first. A cycle in the sub-component
        // links would never end.
        var treeInstances = new Stack<FamilyInstance>();
        treeInstances.Push(instance);
        yield return instance;

        while (treeInstances.Count > 0)
        {
            FamilyInstance current = treeInstances.Pop();
            foreach (FamilyInstance subcomponent in current.GetChildInstances(document))
            {
                yield return subcomponent;
                treeInstances.Push(subcomponent);
            }
        }
    }

    /// <summary>
    /// Reads the symbol from the first GeometryInstance in the geometry, which can differ from
    /// instance.Symbol. A null geometry, no GeometryInstance or no symbol id falls back to
    /// instance.Symbol.Id, with a warning only when a logger is given.
    /// </summary>
    private static ElementId GetRealSymbolId(this FamilyInstance instance, GeometryElement? geometry, ILogger? logger)
    {
        GeometryInstance? geometryInstance = geometry?.OfType<GeometryInstance>().FirstOrDefault();
        ElementId? symbolId = geometryInstance?.GetSymbolGeometryId()?.SymbolId;

        if (symbolId is null && logger != null)
        {
            logger.LogWarning(
                "Failed to get real symbol Id for {FamilyInstanceId} family instance, use default symbol Id {SymbolId}.",
                instance.Id,
                instance.Symbol.Id);
        }

        return symbolId ?? instance.Symbol.Id;
    }
}
