using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Models;

/// <summary>
/// Represents a mapping of ElementId to Category and the appropriate settings per 3D view.
/// </summary>
public class CategoriesState : Dictionary<ElementId, DomainRevitViewCategoryData>
{
    /// <summary>
    /// Default Detail Level of this view.
    /// </summary>
    public ViewDetailLevel DefaultDetailLevel { get; set; }

    public CategoriesState()
    { }

    private CategoriesState(int capacity)
        : base(capacity)
    { }

    /// <summary>
    /// Generate CategoriesState instance from Metadata.
    /// </summary>
    /// <param name="viewMetadata"></param>
    /// <returns></returns>
    public static CategoriesState FromMetadata(DomainRevitViewMetadata viewMetadata)
    {
        // Null metadata, null categories and an empty map all give an empty state whose
        // DefaultDetailLevel is the enum default, not a value read from a view.
        if (viewMetadata?.Categories is null || viewMetadata.Categories.Count == 0)
        {
            return new CategoriesState();
        }

        // Presized to the metadata count, since every entry is copied one to one.
        var state = new CategoriesState(viewMetadata.Categories.Count);

        foreach (var category in viewMetadata.Categories)
        {
            // Entries are copied into fresh objects, so later edits to this state do not reach the
            // metadata instance.
            state[category.Key.ToElementId()] = new DomainRevitViewCategoryData
            {
                Visibility  = category.Value.Visibility,
                DetailLevel = category.Value.DetailLevel,
            };
        }

        return state;
    }

    /// <summary>
    /// Generate CategoriesState from a View3D instance.
    /// </summary>
    /// <param name="view"></param>
    public static CategoriesState FromView(View3D view)
    {
        ValidationExtensions.ThrowIfNull(view, nameof(view));

        var state = new CategoriesState
        {
            DefaultDetailLevel = view.DetailLevel
        };

        // Covers every category the document enumerates, not only the visible ones; hidden ones
        // are stored with Visibility false.
        view.Document.ForEachCategory(c =>
        {
            var overrideSettings = view.GetCategoryOverrides(c.Id);

            state[c.Id] = new DomainRevitViewCategoryData
            {
                Visibility = c.get_Visible(view),
                DetailLevel = (int)overrideSettings.DetailLevel,
            };
        });

        return state;
    }

    /// <summary>
    /// Create a CategoriesStateDiff from 2 CategoriesStates
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public static CategoriesStateDiff CreateDiff(CategoriesState a, CategoriesState b)
    {
        ValidationExtensions.ThrowIfNull(a, nameof(a));
        ValidationExtensions.ThrowIfNull(b, nameof(b));

        var result = new CategoriesStateDiff();

        // Uses the union of keys so a category present in only one state is still compared.
        HashSet<ElementId> allKeys = new HashSet<ElementId>(a.Keys);
        allKeys.UnionWith(b.Keys);

        foreach (var k in allKeys)
        {
            // A key missing on one side is compared against an invisible, Fine-detail default, so
            // a missing entry equals an explicit hidden Fine entry and produces no diff.
            DomainRevitViewCategoryData? viewCategoryDataA = a.TryGetValue(k, out var aValue) ? aValue : GetDefaultCategoryData();
            DomainRevitViewCategoryData? viewCategoryDataB = b.TryGetValue(k, out var bValue) ? bValue : GetDefaultCategoryData();

            if (AreCategoryDataEqual(viewCategoryDataA, viewCategoryDataB) == false)
            {
                // The diff stores the compared values, so a missing side shows up as the default
                // object rather than null.
                result[k] = (viewCategoryDataA, viewCategoryDataB);
            }
        }

        return result;
    }

    /// <summary>
    /// Convert categories to a format compatible with <seealso cref="DomainRevitViewMetadata.Categories"/>.
    /// </summary>
    /// <returns></returns>
    public Dictionary<long, DomainRevitViewCategoryData> ToCategoriesForMetadata()
    {
        // Keys become longs via ToLong for storage; FromMetadata reverses this with ToElementId.
        return this.ToDictionary(kv => kv.Key.ToLong(), kv => kv.Value);
    }

    private static DomainRevitViewCategoryData GetDefaultCategoryData()
    {
        return new DomainRevitViewCategoryData
        {
            Visibility = false,
            DetailLevel = (int)ViewDetailLevel.Fine
        };
    }

    private static bool AreCategoryDataEqual(DomainRevitViewCategoryData a, DomainRevitViewCategoryData b)
    {
        // Two nulls count as equal; one null against a non-null counts as different.
        return (a == null && b == null)
            || (a != null && b != null && a.Visibility == b.Visibility && a.DetailLevel == b.DetailLevel);
    }
}

/// <summary>
/// A dictionary of 2 values indicating which category in a CategoriesState instance has diverged from another.
/// </summary>
public class CategoriesStateDiff :
    Dictionary<ElementId, (DomainRevitViewCategoryData A, DomainRevitViewCategoryData B)>
{ }
