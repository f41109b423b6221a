/*
 * Tracks which print sheet set the plugin works with for one Revit document, and creates a named
 * set on request. A null ViewSetId means the in-session set held by the PrintManager; otherwise it
 * is the id of a saved ViewSheetSet, and each change raises ViewSetIdChanged. The constructor's
 * TryEnsurePrintAvailable call adopts the document's current saved set as the starting selection.
 * Each read or write of the sheet settings switches the print range to Current and then restores
 * the previous range.
 */
namespace Zalsavex.Plugin.Revit.Managers;

internal class SheetSetManager
{
    private readonly ILogger logger;
    private readonly Document revitDocument;
    private readonly RevitTransactionsService transactionsService;
    private ElementId? viewSetId;

    public bool IsPrintAvailable { get; private set; }
    public bool IsInSessionSheetSet => ViewSetId is null;
    public event EventHandler? ViewSetIdChanged;

    public ElementId? ViewSetId
    {
        get => viewSetId;
        set
        {
            // Only a real change raises ViewSetIdChanged, so setting the same id again stays
            // silent.
            if (viewSetId != value)
            {
                this.viewSetId = value;
                this.ViewSetIdChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public IViewSheetSet ViewSheetSet
    {
        // Resolved on each read, so the in-session set reflects the PrintManager at that moment.
        get =>
            ViewSetId == null
            ? this.GetDefaultSheetSet()
            : (IViewSheetSet)revitDocument.GetElement(ViewSetId);
    }
    public SheetSetManager(Document document, RevitTransactionsService transactionsService, ILogger<SheetSetManager> logger)
    {
        revitDocument = document.ThrowIfNull();
        this.transactionsService = transactionsService.ThrowIfNull();
        this.logger = logger.ThrowIfNull();

        TryEnsurePrintAvailable();
    }

    public bool TryEnsurePrintAvailable()
    {
        try
        {
            PrintManager printManager = this.revitDocument.PrintManager;
            // The current set is read only until this first succeeds. Later calls only touch
            // PrintManager, and a throw there marks printing unavailable.
            if (!this.IsPrintAvailable)
            {
                this.SetCurrentActiveSheetSet(printManager);
                this.IsPrintAvailable = true;
            }

            return true;
        }
        catch (Exception ex)
        {
            IsPrintAvailable = false;
            logger.LogWarning(ex, "Revit PrintManager is not available.");
            return false;
        }
    }

    public IViewSheetSet CreateAndSetSheetSet(string name)
    {
        // A saved set with the same name is reused, and a new one is created inside a transaction
        // only when none exists. Either way it becomes the active set.
        var sheetSet = revitDocument.GetElementsByPredicate<ViewSheetSet>(sheetSet => sheetSet.Name == name).FirstOrDefault();

        ViewSetId = sheetSet?.Id ?? transactionsService.ExecuteInTransaction(
            () => CreateZalsavexSheetSet(revitDocument, name), revitDocument, UIStrings.TransactionName_CreateZalsavexSheetSet);

        return ViewSheetSet;
    }

    public IReadOnlyList<View> GetOrderedViewList()
    {
        var views = ViewSheetSet?.OrderedViewList;
        if (views == null)
        {
            throw new InvalidOperationException("Sheet set doesn't exist.");
        }

        return views;
    }

    public bool HasSelectedViews()
    {
        var list = GetOrderedViewList();

        // Throws rather than returning false when no sheet set resolves.
        return list.Count > 0;
    }

    public string GetActiveSheetSetName()
    {
        if (ViewSetId == null)
        {
            return UIStrings.SessionSheetSetName;
        }

        var sheetSet = revitDocument.GetElement(ViewSetId) as ViewSheetSet;
        // Assumes the stored id still resolves to a saved ViewSheetSet.
        return sheetSet!.Name;
    }

    public ViewSheetSet? GetActiveViewSheetSet()
    {
        if (ViewSetId == null)
        {
            return null;
        }

        return revitDocument.GetElement(ViewSetId) as ViewSheetSet;
    }

    public IEnumerable<ViewSheetSet> GetSheetSets() =>
        new FilteredElementCollector(revitDocument)
            .OfClass(typeof(ViewSheetSet))
            .ToElements()
            .Cast<ViewSheetSet>();

    private InSessionViewSheetSet GetDefaultSheetSet()
    {
        PrintManager printManager = RequirePrintManager();
        var currentRange = printManager.PrintRange;
        printManager.PrintRange = PrintRange.Current;
        InSessionViewSheetSet result = printManager.ViewSheetSetting.InSession;
        printManager.PrintRange = currentRange;
        return result;
    }

    private void SetCurrentActiveSheetSet(PrintManager printManager)
    {
        PrintRange range = printManager.PrintRange;
        printManager.PrintRange = PrintRange.Current;

        IViewSheetSet? currentSheetSet = printManager.ViewSheetSetting.CurrentViewSheetSet;

        // An in-session current set is not a ViewSheetSet, so in that case ViewSetId stays null.
        ViewSetId = (currentSheetSet as ViewSheetSet)?.Id;
        printManager.PrintRange = range;
    }

    private ElementId CreateZalsavexSheetSet(Document document, string sheetSetName)
    {
        var views = new ViewSet();

        // The new set holds just the active view, or nothing when there is none.
        if (document.ActiveView != null)
        {
            views.Insert(document.ActiveView);
        }
        else
        {
            logger.LogInformation("There is no active view. Zalsavex sheet set is created empty.");
        }

        PrintManager printManager = RequirePrintManager();
        var range = printManager.PrintRange;
        printManager.PrintRange = PrintRange.Current;

        ViewSheetSetting sheetSetting = printManager.ViewSheetSetting;
        var sheetSet = sheetSetting.CurrentViewSheetSet;

        try
        {
            sheetSetting.CurrentViewSheetSet.Views = views;
            sheetSetting.SaveAs(sheetSetName);
            return ((ViewSheetSet)sheetSetting.CurrentViewSheetSet).Id;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to create sheet set.");
            throw;
        }
        finally
        {
            // Restoring the previously current set and print range leaves the print settings
            // pointing where they were, while the saved set keeps its id.
            printManager.PrintRange = range;
            sheetSetting.CurrentViewSheetSet = sheetSet;
        }
    }

    private PrintManager RequirePrintManager()
    {
        // Fails with InvalidOperationException when the PrintManager cannot be reached;
        // GetDefaultSheetSet and CreateZalsavexSheetSet let that exception propagate.
        if (TryEnsurePrintAvailable())
        {
            return revitDocument.PrintManager;
        }

        throw new InvalidOperationException("Revit PrintManager is not available.");
    }
}
