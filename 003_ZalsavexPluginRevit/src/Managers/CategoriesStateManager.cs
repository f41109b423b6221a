/*
 * Keeps one snapshot of per-category visibility and detail level for a 3D view and reports what
 * changed between snapshots. CaptureNewStateAndDiff replaces the stored Current snapshot and
 * returns the differences, and its first call only records a baseline. CreateStateFromMetadata
 * seeds Current from saved metadata instead. CreateDiff compares two snapshots over the union of
 * their category ids.
 */
namespace Zalsavex.Plugin.Revit.Managers;

/// <summary>
/// Manages categories of the view.
/// </summary>
internal class CategoriesStateManager
{
    private readonly ILogger logger;
    private readonly Document document;

    public CategoriesStateManager(Document document, ILogger logger)
    {
        document.ThrowIfNull();
        logger.ThrowIfNull();

        this.document = document;
        this.logger = logger;
    }

    public CategoriesState? Current { get; set; }

    /// <summary>
    /// Sets the current
    /// </summary>
    public CategoriesStateDiff CaptureNewStateAndDiff(View3D view)
    {
        // With no baseline there is nothing to compare against, so the view is recorded and an
        // empty diff is returned.
        if (Current == null)
        {
            Current = CategoriesState.FromView(view);
            return [];
        }

        var newState = CategoriesState.FromView(view);
        var diff = CategoriesState.CreateDiff(Current, newState);

        // Current moves forward only after the diff is built, so the next call compares against
        // this view.
        Current = newState;

        return diff;
    }

    public CategoriesState CreateCategoriesState(View3D view)
    {
        view.ThrowIfNull();
        var state = new CategoriesState();

        // For each category that ForEachCategory yields, this stores whether it is visible in the
        // view and the view's override detail level cast to int.
        document.ForEachCategory(c =>
        {
            var settings = view.GetCategoryOverrides(c.Id);
            state[c.Id] = new DomainRevitViewCategoryData()
            {
                Visibility = c.get_Visible(view),
                DetailLevel = (int)settings.DetailLevel
            };
        });

        return state;
    }

    public static CategoriesStateDiff CreateDiff(CategoriesState a, CategoriesState b)
    {
        a.ThrowIfNull();
        b.ThrowIfNull();

        var result = new CategoriesStateDiff();

        // Get the union of the two states
        var unionIds = new HashSet<ElementId>(a.Keys);
        unionIds.UnionWith(b.Keys);

        // A category found in only one state is compared against the default data. So a category
        // absent from b that is invisible at Fine detail in a yields no entry, while a visible one
        // yields (a's data, default).
        foreach (var id in unionIds)
        {
            var categoryDataA = a.TryGetValue(id, out var ca) ? ca : GetDefaultCategoryData();
            var categoryDataB = b.TryGetValue(id, out var cb) ? cb : GetDefaultCategoryData();

            if (!AreCategoryDataEqual(categoryDataA, categoryDataB))
            {
                result[id] = (categoryDataA, categoryDataB);
            }
        }

        return result;
    }

    public void CreateStateFromMetadata(DomainRevitViewMetadata viewMetadata)
    {
        viewMetadata.ThrowIfNull();

        // Validate the metadata contains categories
        if (viewMetadata.Categories == null || viewMetadata.Categories.Count == 0)
        {
            throw new InvalidOperationException("Metadata should contain categories.");
        }

        Current = CategoriesState.FromMetadata(viewMetadata);
    }

    // Default category data is visibility false with detail level 3.
    // This will match our excluded categories from revit to office.
    private static DomainRevitViewCategoryData GetDefaultCategoryData()
        => new() { Visibility = false, DetailLevel = (int)ViewDetailLevel.Fine };

    private static bool AreCategoryDataEqual(DomainRevitViewCategoryData? a, DomainRevitViewCategoryData? b)
    {
        return (a == null && b == null) ||
               (a != null && b != null && a.Visibility == b.Visibility && a.DetailLevel == b.DetailLevel);
    }
}
