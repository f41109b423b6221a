/*
 * Opens Revit's sheet-set and print-order dialogs through UI automation for the active document,
 * and disconnects a given document. Both dialog methods follow the same steps: they check for an
 * active document state and print availability, record the current print range, switch it to
 * Select, and make the sheet set tracked by the document's sheet set manager the current one. They
 * then apply the settings and open the dialog. Afterwards, the original range is put back through
 * the active state's async external event.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Transactions;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Revit;

internal class ExternalEventsOrchestratorService
{
    private readonly DocumentStateManager documentStateManager;
    private readonly RevitTransactionsService transactionsService;
    private readonly RevitUIAutomation revitUIAutomation;
    private readonly ILogger<ExternalEventsOrchestratorService> logger;

    public ExternalEventsOrchestratorService(DocumentStateManager documentStateManager,
        RevitTransactionsService transactionsService,
        RevitUIAutomation revitUIAutomation,
        ILogger<ExternalEventsOrchestratorService> logger)
    {
        this.documentStateManager = documentStateManager.ThrowIfNull(nameof(documentStateManager));
        this.transactionsService = transactionsService.ThrowIfNull(nameof(transactionsService));
        this.revitUIAutomation = revitUIAutomation.ThrowIfNull(nameof(revitUIAutomation));
        this.logger = logger.ThrowIfNull(nameof(logger));
    }

    public void DisconnectDocument(Document document)
    {
        var documentState = documentStateManager[document];
        documentState.DisconnectFromZalsavex();
    }

    /// <summary>
    /// Returns without touching print settings when there is no active document state or printing
    /// is unavailable. The old range is captured before the switch so the finally block can put it
    /// back.
    /// </summary>
    public async Task ShowEditChangesetDialog()
    {
        var documentState = documentStateManager.Active;
        if (documentState is null)
        {
            this.logger.LogDebug("Active document state not set.");
            return;
        }

        if (!documentState.SheetSetManager.TryEnsurePrintAvailable())
        {
            return;
        }

        var document = documentState.Document;
        var print = document.PrintManager;
        var oldPrintRange = print.PrintRange;
        print.PrintRange = PrintRange.Select;

        try
        {
            try
            {
                var viewSet = documentState.SheetSetManager.ViewSheetSet;
                // The current sheet set is reassigned only when it is not already the tracked
                // instance, and the assignment runs inside a transaction from the transactions
                // service.
                if (!ReferenceEquals(print.ViewSheetSetting.CurrentViewSheetSet, viewSet))
                {
                    transactionsService.ExecuteInTransaction(
                        () => print.ViewSheetSetting.CurrentViewSheetSet = viewSet, document);
                }

                // Apply pushes the pending range and sheet-set changes to the print manager before
                // the dialog is opened.
                print.Apply();

                if (!await this.revitUIAutomation.ShowEditSheetSetDialog())
                {
                    this.logger.LogError("Failed to open Print Setup dialog through UI automation.");
                }
                else
                {
                    // After a successful dialog, the sheet set is read back. A saved ViewSheetSet
                    // stores its Id in the manager, and an unsaved InSessionViewSheetSet clears
                    // the stored id to null. Any other value leaves the id unchanged.
                    var currentSheetSet = print.ViewSheetSetting.CurrentViewSheetSet;
                    if (currentSheetSet is ViewSheetSet changedSheetSet)
                    {
                        documentState.SheetSetManager.ViewSetId = changedSheetSet.Id;
                    }
                    else if (currentSheetSet is InSessionViewSheetSet)
                    {
                        documentState.SheetSetManager.ViewSetId = null;
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to edit Revit sheet set.");
            }
        }
        finally
        {
            try
            {
                // Restoration runs whether the dialog opened, failed to open or threw. Its own
                // errors are logged and not rethrown, so the method does not fault from here.
                await this.RestorePrintSettings(document, oldPrintRange);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to restore print settings.");
            }
        }
    }

    public async Task ShowEditPrintOrderDialog()
    {
        var documentState = documentStateManager.Active;
        if (documentState is null)
        {
            this.logger.LogDebug("Active document state not set.");
            return;
        }

        if (!documentState.SheetSetManager.TryEnsurePrintAvailable())
        {
            return;
        }

        var document = documentState.Document;
        var print = document.PrintManager;
        var oldPrintRange = print.PrintRange;

        try
        {
            try
            {
                // Here the range switch is inside the try, so a failure while switching is logged
                // and still followed by restoration.
                print.PrintRange = PrintRange.Select;

                var viewSet = documentState.SheetSetManager.ViewSheetSet;
                if (!ReferenceEquals(print.ViewSheetSetting.CurrentViewSheetSet, viewSet))
                {
                    transactionsService.ExecuteInTransaction(
                        () => print.ViewSheetSetting.CurrentViewSheetSet = viewSet, document);
                }

                print.Apply();

                // Nothing is read back after this dialog; only the print range is restored.
                if (!await this.revitUIAutomation.ShowEditPrintOrderDialog())
                {
                    this.logger.LogError("Failed to open Print Setup dialog through UI automation.");
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to edit Revit sheet set.");
            }
        }
        finally
        {
            try
            {
                await this.RestorePrintSettings(document, oldPrintRange);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to restore print settings.");
            }
        }
    }

    /// <summary>
    /// Restores the saved print range and applies it inside a callback raised on the active
    /// document state's async external event. The print manager comes from the document argument.
    /// The null-forgiving access relies on Active, which both callers checked at their start.
    /// </summary>
    private async Task RestorePrintSettings(Document document, PrintRange oldPrintRange)
    {
        var documentState = this.documentStateManager.Active;
        var print = document.PrintManager;
        
        await documentState!.AsyncExternalEvent.RaiseAsync(() =>
        {
            print.PrintRange = oldPrintRange;
            print.Apply();
        }, System.Threading.CancellationToken.None);
    }
} 
