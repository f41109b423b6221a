/*
 * Drives Revit dialogs through Windows UI Automation by polling for windows and clicking controls
 * that are found by automation id. ShowEditSheetSetDialog first waits for the print dialog that
 * carries the print-order button. It then waits for the window with the localized print title to
 * close, looks for a newly active window and clicks the Edit Print Order button there. The dialog
 * titles come from a per-language label table keyed by Revit's UI language. Every wait loop checks
 * every 50 ms and gives up after 5000 ms. The constructor creates the native automation object
 * once for each instance.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit
{
    /// <summary>
    /// Provides functionality for automating UI interactions with Revit dialogs using Windows UI Automation.
    /// </summary>
    public partial class RevitUIAutomation
    {
        /// <summary>
        /// Shared by every wait loop; with the 50 ms interval below, a wait makes roughly 100
        /// checks before it times out.
        /// </summary>
        private const int DialogWaitTimeoutMs = 5000;
        private const int PollingIntervalMs = 50;
        private const string SheetSetWindowId = "Window_ViewSheetSet";
        private const string PrintOrderButtonId = "ButtonEditPrintOrder";

        // Revit 2024+ still exposes document tabs as LayoutDocument items.
        private const string LayoutDocumentTabTypeFragment = "Layout.LayoutDocument";
        private const string LayoutDocumentAnchorableTypeFragment = "Layout.LayoutAnchorable";

        private const string DocumentTabCloseButtonAutomationId = "mDocumentCloseButton";

        /// <summary>
        /// Contains localized strings for print dialogs in different languages.
        /// </summary>
        private class PrintDialogLabels
        {
            public string PrintLabel { get; }
            public string SelectLabel { get; }

            public PrintDialogLabels(string printLabel, string selectLabel)
            {
                PrintLabel = printLabel;
                SelectLabel = selectLabel;
            }
        }

        // Dictionary mapping LanguageType to localized print dialog labels
        private readonly Dictionary<LanguageType, PrintDialogLabels> printDialogLabels = new Dictionary<LanguageType, PrintDialogLabels>
        {
                { LanguageType.Unknown, new PrintDialogLabels("Print", "Select...") },
                { LanguageType.English_USA, new PrintDialogLabels("Print", "Select...") },
                { LanguageType.German,  new PrintDialogLabels("Drucken", "Auswählen...") },
                { LanguageType.Spanish, new PrintDialogLabels("Imprimir", "Seleccionar...") },
                { LanguageType.French,  new PrintDialogLabels("Imprimer", "Sélectionner...") },
                { LanguageType.Italian, new PrintDialogLabels("Stampa", "Seleziona...") },
                { LanguageType.Dutch, new PrintDialogLabels("Afdrukken", "Selecteren...") },
                { LanguageType.Chinese_Simplified, new PrintDialogLabels("打印", "选择...") },
                { LanguageType.Chinese_Traditional, new PrintDialogLabels("列印", "選擇...") },
                { LanguageType.Japanese, new PrintDialogLabels("印刷", "選択...") },
                { LanguageType.Korean, new PrintDialogLabels("인쇄", "선택...") },
                { LanguageType.Russian, new PrintDialogLabels("Печать", "Выбрать...") },
                { LanguageType.Czech, new PrintDialogLabels("Tisk", "Vybrat...") },
                { LanguageType.Polish, new PrintDialogLabels("Drukuj", "Wybierz...") },
                { LanguageType.Hungarian, new PrintDialogLabels("Nyomtatás", "Kiválasztás...") },
                { LanguageType.Brazilian_Portuguese, new PrintDialogLabels("Imprimir", "Selecionar...") },
                { LanguageType.English_GB, new PrintDialogLabels("Print", "Select...") },
            };

        private readonly ILogger logger;
        private readonly UIControlledApplication uiControlledApplication;

        public RevitUIAutomation(ILogger<RevitUIAutomation> logger, UIControlledApplication uiControlledApplication)
        {
            this.logger = logger.ThrowIfNull(nameof(logger));
            this.uiControlledApplication = uiControlledApplication.ThrowIfNull(nameof(uiControlledApplication));

            // Created once per instance and kept for the lifetime of the object.
            nativeAutomation = InitializeUIAutomation();
        }

        /// <summary>
        /// Waits for the sheet set dialog to appear, then clicks the "Edit Print Order..." button.
        /// </summary>
        public async Task<bool> ShowEditSheetSetDialog()
        {
            // Resolved on each call, so the language is read at the time of the call rather than
            // at construction.
            var labels = GetLabels();

            // Wait for the sheet set dialog to appear
            bool dialogClosed = await WaitForDialogToAppear(
                dialogTitle: labels.PrintLabel,
                buttonId: PrintOrderButtonId,
                timeoutMs: DialogWaitTimeoutMs
            );

            // False means the dialog with the print-order button was not found within 5000 ms;
            // nothing is clicked in that case.
            if (!dialogClosed)
            {
                logger.LogDebug("Sheet set dialog did not appear within {TimeoutMs}ms", DialogWaitTimeoutMs);
                return false;
            }

            // The print label is passed as the title of the window that must close before the new
            // modal window is looked for.
            var sheetSetResult = await ActivateNewDialogAndInvokeEditPrintOrder(labels.PrintLabel, PrintOrderButtonId);

            return sheetSetResult;
        }

        /// <summary>
        /// Gets localized print dialog labels for the current Revit UI language.
        /// </summary>
        private PrintDialogLabels GetLabels()
        {
            LanguageType language = uiControlledApplication.ControlledApplication.Language;
            // Any language missing from the table falls back to the Unknown entry, whose labels
            // are "Print" and "Select...".
            if (!printDialogLabels.TryGetValue(language, out var labels))
            {
                labels = printDialogLabels[LanguageType.Unknown];
            }
            return labels;
        }

        //匹配到active子hwnd后，查找并点击指定按钮
        private async Task<bool> ActivateNewDialogAndInvokeEditPrintOrder(string dialogTitle, string buttonId)
        {
            string activeWindowId = null;

            // Wait for the start window to close
            bool dialogClosed = await WaitForDialogToClose(dialogTitle);

            // A timeout here is only logged, and the search for the next window still runs.
            if (!dialogClosed)
            {
                logger.LogDebug("Start window '{DialogTitle}' did not close within {TimeoutMs}ms", dialogTitle, DialogWaitTimeoutMs);
                //失败继续 
            }

            // Find and get the AutomationElement of the new modal window
            bool windowFound = await WaitForDialogByClassName(activeWindowId);
            if (windowFound)
            {
                logger.LogTrace("Found active window '{ActiveWindowId}', now attach pattern to find '{ButtonId}'", activeWindowId, buttonId);
            }
            else
            {
                logger.LogWarning("Could not find active window '{ActiveWindowId}' to attach to", activeWindowId);
                return false;
            }

            logger.LogTrace("Attempting to find and click button '{ButtonId}'", buttonId);
            // Finds the button by automation id and invokes it; false means no matching button was
            // found.
            bool clickButton = ClickButtonByAutomationId(buttonId);
            logger.LogTrace("clickButton method invoking return: {clickResult}", clickButton);
            if (!clickButton)
            {
                logger.LogWarning("Could not find button '{ButtonId}' to click", buttonId);
                return false;
            }
            return true;
        }


        /// <summary>
        /// Waits for a dialog to appear with the specified title and button
        /// </summary>
        private async Task<bool> WaitForDialogToAppear(string dialogTitle, string buttonId, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();

            // The loop ends once elapsed time reaches the timeout, so the last check can happen
            // just under 5000 ms.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    var dialogResult = FindDialogByTitleAndButtonFunc(dialogTitle, buttonId);
                    // Both a null result and IntPtr.Zero count as not found yet.
                    if (dialogResult != null && dialogResult != IntPtr.Zero)
                    {
                        logger.LogDebug("Dialog '{DialogTitle}' appeared after {ElapsedMs}ms",
                            dialogTitle, sw.ElapsedMilliseconds);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Errors here are logged and polling continues, unlike the two other wait
                    // loops, which stop at the first exception.
                    logger.LogDebug(ex, "Error checking for dialog appearance");
                }

                // Poll at regular intervals
                await Task.Delay(PollingIntervalMs);
            }

            logger.LogDebug("Dialog '{DialogTitle}' did not appear within {TimeoutMs}ms",
                dialogTitle, sw.ElapsedMilliseconds);
            return false;
        }

        /// <summary>
        /// Waits for a dialog with the specified title to close
        /// </summary>
        private async Task<bool> WaitForDialogToClose(string dialogTitle)
        {
            // Uses the shared 5000 ms timeout.
            return await WaitForDialogToClose(dialogTitle, DialogWaitTimeoutMs);
        }

        private async Task<bool> WaitForDialogToClose(string dialogTitle, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    // A null lookup result is taken to mean that the dialog has closed.
                    if (FindDialogByTitleOnlyFunc(dialogTitle) == null)
                    {
                        logger.LogDebug("Dialog '{DialogTitle}' has closed after {ElapsedMs}ms", dialogTitle, sw.ElapsedMilliseconds);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Error while checking if dialog '{DialogTitle}' is closed.", dialogTitle);
                    // An exception ends the wait with false, the same result as a timeout, so the
                    // caller cannot tell the two apart.
                    return false;
                }

                await Task.Delay(PollingIntervalMs);
            }

            return false;
        }

        /// <summary>
        /// Waits for a window with the specified class name to appear
        /// </summary>
        private async Task<bool> WaitForDialogByClassName(string activeWindowId)
        {
            var sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < DialogWaitTimeoutMs)
            {
                try
                {
                    // Success needs a result that is neither null nor IntPtr.Zero.
                    var windowResult = FindDialogByName(activeWindowId);
                    if (windowResult != null && windowResult != IntPtr.Zero)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Error while checking '{ActiveElement}'", activeWindowId);
                    // The first exception stops polling and reports the window as not found.
                    return false;
                }

                await Task.Delay(PollingIntervalMs);

            }

            return false;
        }
    }
}
