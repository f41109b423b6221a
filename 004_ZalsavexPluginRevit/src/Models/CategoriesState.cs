/*
 * Holds per-category visibility and detail level for a 3D view, keyed by ElementId. A state is
 * built from stored metadata or read live from a view, and ToCategoriesForMetadata turns the keys
 * back into long values for storage. CreateDiff walks the union of two states' keys and records
 * only the categories whose visibility or detail level differs.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Models;

public class CategoriesState : Dictionary<ElementId, DomainRevitViewCategoryData> {
  public ViewDetailLevel DefaultDetailLevel { get; set; }

  public CategoriesState() : base() { }

  private CategoriesState(int capacity) : base(capacity) { }

  /// <summary>
  /// Null metadata, null categories and an empty category map all give an empty state. Each entry
  /// is copied into a new data object, so later edits to the state leave the metadata untouched.
  /// DefaultDetailLevel is not set here.
  /// </summary>
  public static CategoriesState FromMetadata(DomainRevitViewMetadata viewMetadata) {
    if (viewMetadata?.Categories == null || viewMetadata.Categories.Count == 0) 
      return new CategoriesState();
    
    var categoriesState = new CategoriesState(viewMetadata.Categories.Count);
    foreach (var kvp in viewMetadata.Categories) {
      var categoryId = kvp.Key.ToElementId();
      categoriesState[categoryId] = new DomainRevitViewCategoryData {
        Visibility = kvp.Value.Visibility,
        DetailLevel = kvp.Value.DetailLevel,
      };
    }

    return categoriesState;
  }

  public static CategoriesState FromView(View3D view) {
    view.ThrowIfNull(nameof(view));
    var categoriesState = new CategoriesState {
      DefaultDetailLevel = view.DetailLevel
    };

    // Visibility is read from the category itself, while DetailLevel is the view's per-category
    // override cast to int.
    view.Document.ForEachCategory(c => {
      var overrides = view.GetCategoryOverrides(c.Id);
      var categoryData = new DomainRevitViewCategoryData {
        Visibility = c.get_Visible(view),
        DetailLevel = (int)overrides.DetailLevel,
      };
      categoriesState[c.Id] = categoryData;
    });

    return categoriesState;
  }

  public static CategoriesStateDiff CreateDiff(CategoriesState a, CategoriesState b) {
    a.ThrowIfNull(nameof(a));
    b.ThrowIfNull(nameof(b));

    var diff = new CategoriesStateDiff();

    var allCategoryIds = new HashSet<ElementId>(a.Keys);
    allCategoryIds.UnionWith(b.Keys);

    foreach (var categoryId in allCategoryIds) {
      // A category missing on one side is compared against a hidden, Fine-detail default. For
      // example, a visible category that exists only in b is recorded with that default as Old.
      var oldCategoryData = a.TryGetValue(categoryId, out var oldCategory) ? oldCategory : GetDefaultCategoryData();
      var newCategoryData = b.TryGetValue(categoryId, out var newCategory) ? newCategory : GetDefaultCategoryData();

      if (!AreCategoryDataEqual(oldCategoryData, newCategoryData)) {
        diff[categoryId] = (
          oldCategoryData,
          newCategoryData
        );
      }
    }

    return diff;
  }

  private static DomainRevitViewCategoryData GetDefaultCategoryData() {
    return new DomainRevitViewCategoryData {
      Visibility = false,
      DetailLevel = (int)ViewDetailLevel.Fine
    };
  }

  private static bool AreCategoryDataEqual(DomainRevitViewCategoryData? a, DomainRevitViewCategoryData? b) {
    if (a == null && b == null) return true;
    if (a == null || b == null) return false;

    return a.Visibility == b.Visibility && a.DetailLevel == b.DetailLevel;
  }

  public Dictionary<long, DomainRevitViewCategoryData> ToCategoriesForMetadata() {
    return this.ToDictionary(kv => kv.Key.ToLong(), kv => kv.Value);
  }
}

public class CategoriesStateDiff : Dictionary<ElementId, (DomainRevitViewCategoryData Old, DomainRevitViewCategoryData New)> {
}
