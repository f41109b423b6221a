/*
 * Drives Revit's Print dialog and main window through the Windows UI Automation COM client. The
 * two dialog entry points post Revit's Print command and poll the main window's direct children
 * for a window whose Name is the localized Print title. They then invoke the localized Select
 * button and poll below Print for the nested views/sheets window by AutomationId; one of them also
 * invokes Edit Print Order. Both then wait, with no time limit, for that window to vanish before
 * closing Print. The third entry point closes the selected layout document tab through its close
 * button. Every search uses the one automation client built in the constructor.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Integration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Interop.UIAutomationClient;

namespace Zalsavex.Plugin.Revit
{
    /// <summary>
    /// Provides UI automation for defined Revit windows
    /// </summary>
    public class RevitUIAutomation
    {
        /// <summary>
        /// Every failure path logs here before returning false or null, so the log is the only
        /// record of which automation step failed.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Created once in the constructor; every condition, search and element lookup in the class
        /// goes through this one client.
        /// </summary>
        private readonly IUIAutomation nativeAutomation;
        /// <summary>
        /// Supplies both the main window handle that roots the Print window search and the UI
        /// language that picks the localized labels.
        /// </summary>
        private readonly UIControlledApplication uiControlledApplication;

        // Revit dialog AutomationIds (from automation analysis)
        private const string SheetSetWindowId = "Window_ViewSheetSet";
        /// <summary>
        /// Looked up only under the views/sheets window, and only by ShowEditPrintOrderDialog; the
        /// button must also be enabled to be used.
        /// </summary>
        private const string PrintOrderButtonId = "ButtonEditPrintOrder";

        // UI Automation constants
        private const int DialogWaitTimeoutMs = 5000;
        /// <summary>
        /// With the 5000 ms timeout, WaitForDialogAsync makes roughly 100 lookups before giving up;
        /// the close wait uses the same interval but has no timeout at all.
        /// </summary>
        private const int PollingIntervalMs = 50;

        // document tab UIA ids
        private const string LayoutDocumentTabTypeFragment = "Layout.LayoutDocument";
        /// <summary>
        /// A tab whose type name contains this fragment is rejected even if it also contains the
        /// document fragment, so anchorable panes are never closed.
        /// </summary>
        private const string LayoutDocumentAnchorableTypeFragment = "Layout.LayoutAnchorable";
        /// <summary>
        /// Searched for only below the chosen tab element, so a close button that belongs to
        /// another tab is never invoked.
        /// </summary>
        private const string DocumentTabCloseButtonAutomationId = "mDocumentCloseButton";

        /// <summary>
        /// Maps Revit's UI language to the Print window title and the Select button Name, which are
        /// matched as whole UIA Name values. If a window or button shows different text, it is not
        /// found and the operation times out or fails. Languages absent from the map use the
        /// Unknown entry, which carries the English text.
        /// </summary>
        private readonly Dictionary<LanguageType, PrintDialogLabels> printDialogLabels = new Dictionary<LanguageType, PrintDialogLabels>
        {
            [LanguageType.Unknown] = new PrintDialogLabels("Print", "Select..."),
            [LanguageType.English_USA] = new PrintDialogLabels("Print", "Select..."),
            [LanguageType.German] = new PrintDialogLabels("Drucken", "Auswählen..."),
            [LanguageType.Spanish] = new PrintDialogLabels("Imprimir", "Seleccionar..."),
            [LanguageType.French] = new PrintDialogLabels("Imprimer", "Sélectionner..."),
            [LanguageType.Italian] = new PrintDialogLabels("Stampa", "Seleziona..."),
            [LanguageType.Dutch] = new PrintDialogLabels("Afdrukken", "Selecteren..."),
            [LanguageType.Chinese_Simplified] = new PrintDialogLabels("打印", "选择..."),
            [LanguageType.Chinese_Traditional] = new PrintDialogLabels("列印", "選擇..."),
            [LanguageType.Japanese] = new PrintDialogLabels("印刷", "選択..."),
            [LanguageType.Korean] = new PrintDialogLabels("인쇄", "선택..."),
            [LanguageType.Russian] = new PrintDialogLabels("Печать", "Выбрать..."),
            [LanguageType.Czech] = new PrintDialogLabels("Tisk", "Vybrat..."),
            [LanguageType.Polish] = new PrintDialogLabels("Drukuj", "Wybierz..."),
            [LanguageType.Hungarian] = new PrintDialogLabels("Nyomtatás", "Kiválasztás..."),
            [LanguageType.Brazilian_Portuguese] = new PrintDialogLabels("Imprimir", "Selecionar..."),
            [LanguageType.English_GB] = new PrintDialogLabels("Print", "Select...")
        };

        /// <summary>
        /// Both arguments pass through ThrowIfNull before being stored, and the COM client is
        /// created only after both fields are set.
        /// </summary>
        public RevitUIAutomation(ILogger<RevitUIAutomation> logger, UIControlledApplication uiControlledApplication)
        {
            _logger = logger.ThrowIfNull(nameof(logger));

            this.uiControlledApplication = uiControlledApplication.ThrowIfNull(nameof(uiControlledApplication));

            // InitializeUIAutomation's fallback creation is not wrapped, so an exception from it
            // propagates out of the constructor.
            nativeAutomation = InitializeUIAutomation();
        }


        /// <summary>
        /// Opens Print, invokes Select, waits for the nested views/sheets window, then waits with
        /// no time limit for it to close before closing Print. Returns true only if every step
        /// succeeded.
        /// </summary>
        public async Task<bool> ShowEditSheetSetDialog()
        {
            // Any COM or automation exception from the steps below is caught and logged, so
            // callers receive false instead of an exception.
            try
            {
                // get language
                var labels = GetLabels();

                // 1) Open Print dialog
                var printDialog = await OpenPrintDialog(labels);

                // OpenPrintDialog has already logged the timeout; returning here keeps Select from
                // being searched for in a missing window.
                if (printDialog == null)
                    return false;

                // 2) Click "Select..." inside Print dialog
                if (!ClickSelectButton(printDialog, labels))
                    return false;

                // 3) Wait for the nested "Select Views/Sheets" dialog (child of print dialog)
                var sheetSetDialog = await WaitForDialogAsync(
                    () => FindDialogByAutomationIdIn(SheetSetWindowId, printDialog),
                    SheetSetWindowId);

                // Null means no window with SheetSetWindowId appeared anywhere below the Print
                // window within the 5000 ms wait.
                if (sheetSetDialog == null)
                {
                    _logger.LogError("Unable to open Select Views/Sheets dialog.");
                    return false;
                }

                // 4) Wait until the sheet set dialog closes AND Print is still open
                return await WaitAndCloseParentDialog(SheetSetWindowId, printDialog);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during open Edit print order.");
                return false;
            }
        }

        /// <summary>
        /// Follows the same path as ShowEditSheetSetDialog up to the views/sheets window. It then
        /// also invokes Edit Print Order before waiting for that window to close.
        /// </summary>
        public async Task<bool> ShowEditPrintOrderDialog()
        {
            try
            {
                // get language
                var language = uiControlledApplication.ControlledApplication.Language;
                
                // Same fallback as GetLabels: a language without an entry uses the Unknown labels.
                if (!printDialogLabels.TryGetValue(language, out var labels))
                {
                    labels = printDialogLabels[LanguageType.Unknown];
                }

                // 1) Open Print dialog
                var printDialog = await OpenPrintDialog(labels);

                if (printDialog == null)
                    return false;

                // 2) Click "Select..." inside Print dialog
                if (!ClickSelectButton(printDialog, labels))
                    return false;

                // 3) Wait for the nested "Select Views/Sheets" dialog (child of print dialog)
                var sheetSetDialog = await WaitForDialogAsync(
                    () => FindDialogByAutomationIdIn(SheetSetWindowId, printDialog),
                    SheetSetWindowId);

                if (sheetSetDialog == null)
                {
                    _logger.LogError("Unable to open Select Views/Sheets dialog.");
                    return false;
                }

                // 4) Find and click 'Edit Print Order'
                var editPrintOrder = FindEnabledButtonByAutomationIdIn(PrintOrderButtonId, sheetSetDialog);
                
                // Null covers both a missing button and a disabled one;
                // FindEnabledButtonByAutomationIdIn has already logged which of the two it was.
                if (editPrintOrder == null)
                {
                    _logger.LogWarning("Edit print order button not found or disabled.");
                    return false;
                }

                // If Invoke fails, false is returned at once without waiting, and the Print and
                // views/sheets windows are left open.
                bool commandSuccessful = ClickButton(editPrintOrder, PrintOrderButtonId);

                // 4) Wait until the sheet set dialog closes AND Print is still open
                return commandSuccessful
                    ? await WaitAndCloseParentDialog(SheetSetWindowId, printDialog)
                    : false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during open Edit print order.");
                return false;
            }
        }

        /// <summary>
        /// Closes the active main-window layout document tab using the tab's
        /// <c>mDocumentCloseButton</c> on the selected <c>LayoutDocument</c> tab.
        /// </summary>
        public bool TryCloseActiveDocumentViaTabUIAutomation(global::System.IntPtr mainWindowHandle)
        {
            // A zero handle has no automation element behind it, so it is rejected before any COM
            // call is made.
            if (mainWindowHandle == IntPtr.Zero)
            {
                _logger.LogWarning("Could not close the active document tab via UI Automation: main window handle is zero.");
                return false;
            }

            try
            {
                // The main window element becomes the root of the descendant search for tab items.
                var root = nativeAutomation.ElementFromHandle(mainWindowHandle);
                if (root == null)
                {
                    _logger.LogWarning("Could not close the active document tab via UI Automation: main window element was not obtained.");
                    return false;
                }

                // Success means a selected layout document tab was found and its close button was
                // invoked; whether the document actually closed is not checked.
                if (TryInvokeCloseOnSelectedLayoutDocumentTab(root))
                    return true;

                _logger.LogWarning("Could not close the active document tab via UI Automation: no selected LayoutDocument tab or mDocumentCloseButton was found.");
                return false;
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged as warnings and turned into false, matching the
                // other failure paths of this method.
                _logger.LogWarning(ex, "Could not close the active document tab via UI Automation due to an unexpected error.");
                return false;
            }
        }

        #region Initialization & orchestration

        /// <summary>
        /// Initialize UIAutomation (tries CUIAutomation8 first, falls back to CUIAutomation)
        /// </summary>
        private static IUIAutomation InitializeUIAutomation()
        {
            // COMException from the newer class falls through to the older one, and both are
            // returned as the same IUIAutomation interface.
            try
            {
                return new CUIAutomation8(); // Windows 8+
            }
            catch (COMException)
            {
                return new CUIAutomation();  // Fallback to original
            }
        }

        /// <summary>
        /// Posts Print, then polls for a window whose Name equals the localized Print label among
        /// the main window's direct children. Returns that window, or null after the 5000 ms
        /// timeout.
        /// </summary>
        private async Task<IUIAutomationElement> OpenPrintDialog(PrintDialogLabels labels)
        {
            // Step 1: Open Print dialog via PostCommand
            RevitContext.UiApplication.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.Print));

            // Step 2: Wait for Print dialog to appear
            var parentWindow = nativeAutomation.ElementFromHandle(uiControlledApplication.MainWindowHandle);

            // Despite its name, this holds the Print window, or null if the wait timed out.
            var sheetSetDialog = await WaitForDialogAsync(
                () => FindDialogByTitle(labels.PrintLabel, parentWindow),
                labels.PrintLabel);

            if (sheetSetDialog == null)
            {
                _logger.LogError("Print dialog did not appear after PostCommand.");
            }

            return sheetSetDialog;
        }

        /// <summary>
        /// Finds Select by its localized Name anywhere below the Print window and invokes it. The
        /// combined title/button string only labels log messages.
        /// </summary>
        private bool ClickSelectButton(IUIAutomationElement printDialog, PrintDialogLabels labels)
        {
            var titleName = labels.PrintLabel;
            var buttonName = labels.SelectLabel;

            var selectButton = FindButtonIn(printDialog, buttonName);

            if (selectButton == null)
            {
                _logger.LogError("Button '{ButtonName}' not found in dialog '{DialogTitle}'.",
                    buttonName, titleName);

                return false;
            }

            return ClickButton(selectButton, $"{titleName}/{buttonName}");
        }

        /// <summary>
        /// Waits with no time limit until no window with activeWindowId remains below parent, then
        /// closes parent through its Window pattern. Returns true once the child is gone, even if
        /// closing parent fails. Returns false only when a lookup throws during the wait.
        /// </summary>
        private async Task<bool> WaitAndCloseParentDialog(string activeWindowId, IUIAutomationElement parent)
        {
            // Wait for active dialog to close
            if (await WaitForDialogCloseAsync(
                    () => FindDialogByAutomationIdIn(activeWindowId, parent),
                    activeWindowId))
            {
                _logger.LogDebug("'{WindowId}' dialog closed. Data can now be collected.", activeWindowId);

                // Print is closed only after the nested window has gone, and CloseDialog's result
                // is not checked.
                CloseDialog(parent, "Dialog"); // close the parent dialog

                return true;
            }
            else
            {
                _logger.LogWarning("'{WindowId}' dialog did not close.", activeWindowId);

                return false;
            }
        }

        #endregion

        #region Wait

        /// <summary>
        /// Wait for dialog to be ready
        /// </summary>
        private async Task<IUIAutomationElement> WaitForDialogAsync(
            Func<IUIAutomationElement> findFunc,
            string dialogTitle)
        {
            // The elapsed time both bounds the loop and throttles the error logging below.
            var stopwatch = Stopwatch.StartNew();
            var lastLogTime = 0L;

            // The condition is checked before each attempt, so a final lookup can start just under
            // 5000 ms; each unsuccessful attempt is followed by a 50 ms delay.
            while (stopwatch.ElapsedMilliseconds < DialogWaitTimeoutMs)
            {
                try
                {
                    // A lookup that throws is treated like "not found yet", and polling continues
                    // until the timeout.
                    var dialog = findFunc();

                    if (dialog != null)
                    {
                        _logger.LogDebug("Found ready dialog '{DialogTitle}' after {ElapsedMs}ms.",
                            dialogTitle, stopwatch.ElapsedMilliseconds);
                        return dialog;
                    }
                }
                catch (Exception ex)
                {
                    // Log error only occasionally to avoid spam
                    if (stopwatch.ElapsedMilliseconds - lastLogTime > 500)
                    {
                        _logger.LogDebug(ex, "Error while searching for dialog '{DialogTitle}.'", dialogTitle);
                        // lastLogTime starts at 0, so an error is first logged only after 500 ms
                        // have elapsed. For example, errors at 120, 510 and 700 ms are logged only
                        // at 510, and the next logged error must come after 1010 ms.
                        lastLogTime = stopwatch.ElapsedMilliseconds;
                    }
                }

                await Task.Delay(PollingIntervalMs);
            }

            _logger.LogWarning("Dialog '{DialogTitle}' not found or not ready within {TimeoutMs}ms timeout.", dialogTitle, DialogWaitTimeoutMs);
            // Null tells callers to log their own failure and return false.
            return null;
        }

        /// <summary>
        /// Wait for dialog to close
        /// </summary>
        private async Task<bool> WaitForDialogCloseAsync(Func<IUIAutomationElement> findDialogFunc, string dialogInfo = "Dialog")
        {
            // The loop has no timeout; it returns only when the lookup yields null (true) or
            // throws (false).
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            while (true)
            {
                try
                {
                    var dialog = findDialogFunc();

                    if (dialog == null)
                    {
                        _logger.LogDebug("Dialog '{DialogInfo}' has closed after {ElapsedMs}ms.",
                            dialogInfo, stopwatch.ElapsedMilliseconds);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Unlike WaitForDialogAsync, a single exception ends this wait, and false is
                    // returned.
                    _logger.LogDebug(ex, "Error while checking if dialog '{DialogInfo}' is closed.", dialogInfo);
                    return false;
                }

                await Task.Delay(PollingIntervalMs);
            }
        }


        #endregion

        #region Find & click

        /// <summary>
        /// Find dialog by title
        /// </summary>
        private IUIAutomationElement FindDialogByTitle(string dialogTitle, IUIAutomationElement parent)
        {
            // Matches only a Window control whose Name equals the given title exactly.
            var condition = nativeAutomation.CreateAndCondition(
                nativeAutomation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                    UIA_ControlTypeIds.UIA_WindowControlTypeId),
                nativeAutomation.CreatePropertyCondition(UIA_PropertyIds.UIA_NamePropertyId, dialogTitle)
            );

            // Children scope means only windows directly below parent are considered; a window
            // with that title nested deeper is not matched.
            return parent.FindFirst(TreeScope.TreeScope_Children, condition);
        }

        /// <summary>
        /// Find dialog by AutomationId
        /// </summary>
        private IUIAutomationElement FindDialogByAutomationIdIn(string automationId, IUIAutomationElement parent)
        {
            var condition = nativeAutomation.CreateAndCondition(
                nativeAutomation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                    UIA_ControlTypeIds.UIA_WindowControlTypeId),
                nativeAutomation.CreatePropertyCondition(UIA_PropertyIds.UIA_AutomationIdPropertyId, automationId)
            );

            // Descendant scope finds the window at any depth below parent. The close wait relies
            // on this: once the nested window is gone, the search returns null.
            return parent.FindFirst(TreeScope.TreeScope_Descendants, condition);
        }

        /// <summary>
        /// Find button in element
        /// </summary>
        private IUIAutomationElement FindButtonIn(IUIAutomationElement parentElement, string buttonName)
        {
            var condition = nativeAutomation.CreateAndCondition(
                nativeAutomation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                    UIA_ControlTypeIds.UIA_ButtonControlTypeId),
                nativeAutomation.CreatePropertyCondition(UIA_PropertyIds.UIA_NamePropertyId, buttonName)
            );

            // Returns the first button with this Name in tree order, so an earlier button with the
            // same localized Name would be chosen instead.
            return parentElement.FindFirst(TreeScope.TreeScope_Descendants, condition);
        }

        /// <summary>
        /// Find and validate button by AutomationId (extracted validation logic)
        /// </summary>
        private IUIAutomationElement FindEnabledButtonByAutomationIdIn(string automationId, IUIAutomationElement parentElement)
        {
            // Exceptions from the search or from the enabled check are logged and turned into
            // null, the same as not found.
            try
            {
                var condition = nativeAutomation.CreateAndCondition(
                    nativeAutomation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                        UIA_ControlTypeIds.UIA_ButtonControlTypeId),
                    nativeAutomation.CreatePropertyCondition(UIA_PropertyIds.UIA_AutomationIdPropertyId, automationId)
                );

                var button = parentElement.FindFirst(TreeScope.TreeScope_Descendants, condition);

                if (button == null)
                {
                    _logger.LogDebug("Button with AutomationId '{AutomationId}' not found.", automationId);
                    return null;
                }

                // CurrentIsEnabled is a COM integer boolean, so it is compared with 0 rather than
                // used as a bool.
                if (button.CurrentIsEnabled == 0) // 0 = false
                {
                    _logger.LogWarning("Button with AutomationId '{AutomationId}' is disabled.", automationId);
                    return null;
                }

                _logger.LogDebug("Found enabled button with AutomationId '{AutomationId}'.", automationId);
                return button;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error searching for COM button '{AutomationId}'.", automationId);
                return null;
            }
        }

        /// <summary>
        /// Universal method to click a button (using IUIAutomationInvokePattern)
        /// </summary>
        private bool ClickButton(IUIAutomationElement button, string buttonInfo)
        {
            try
            {
                // The as cast yields null when the element has no Invoke pattern, and that case is
                // reported as false.
                var invokePattern = button.GetCurrentPattern(UIA_PatternIds.UIA_InvokePatternId) as IUIAutomationInvokePattern;
                
                if (invokePattern != null)
                {
                    // True here means only that Invoke was called; callers poll separately for any
                    // window it opens.
                    invokePattern.Invoke();
                    _logger.LogDebug("Successfully clicked '{ButtonInfo}' button.", buttonInfo);
                    return true;
                }
                else
                {
                    _logger.LogError("'{ButtonInfo}' button does not support Invoke pattern.", buttonInfo);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clicking '{ButtonInfo}' button.", buttonInfo);
                return false;
            }
        }

        /// <summary>
        /// Close dialog using Window Pattern
        /// </summary>
        private bool CloseDialog(IUIAutomationElement dialog, string dialogInfo = "Dialog")
        {
            try
            {
                // Same handling as ClickButton, but with the Window pattern: an element without
                // the pattern gives false, not an exception.
                var windowPattern = dialog.GetCurrentPattern(UIA_PatternIds.UIA_WindowPatternId) as IUIAutomationWindowPattern;
                
                if (windowPattern != null)
                {
                    windowPattern.Close();

                    _logger.LogDebug("Successfully closed '{DialogInfo}' dialog.", dialogInfo);
                    return true;
                }
                else
                {
                    _logger.LogError("Unable to close '{DialogInfo}' dialog - no Window pattern.", dialogInfo);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error closing '{DialogInfo}' dialog.", dialogInfo);
                return false;
            }
        }

        /// <summary>
        /// Prefers the selected <c>LayoutDocument</c> tab; invokes its
        /// <c>mDocumentCloseButton</c> via descendant search when present.
        /// </summary>
        private bool TryInvokeCloseOnSelectedLayoutDocumentTab(IUIAutomationElement root)
        {
            // Collects every TabItem at any depth under the main window; the loop then filters by
            // type name, selection state and close button.
            var tabCondition = nativeAutomation.CreatePropertyCondition(
                UIA_PropertyIds.UIA_ControlTypePropertyId,
                UIA_ControlTypeIds.UIA_TabItemControlTypeId);

            var tabs = root.FindAll(TreeScope.TreeScope_Descendants, tabCondition);
            if (tabs == null)
                return false;

            // Tabs are tried in the order returned. The first selected layout document tab whose
            // close button invokes ends the search, so at most one tab is closed.
            for (int i = 0; i < tabs.Length; i++)
            {
                var tab = tabs.GetElement(i);
                if (tab == null)
                    continue;

                try
                {
                    if (!IsLayoutDocumentTabItem(tab))
                        continue;

                    // A tab without the SelectionItem pattern cannot report whether it is
                    // selected, so it is skipped.
                    if (!(tab.GetCurrentPattern(UIA_PatternIds.UIA_SelectionItemPatternId) is IUIAutomationSelectionItemPattern selectionPattern))
                        continue;

                    // CurrentIsSelected is a COM integer boolean; 0 means the tab is not the
                    // selected one.
                    if (selectionPattern.CurrentIsSelected == 0)
                        continue;

                    var closeButton = FindDocumentTabCloseButtonUnder(tab);
                    // If the close button is missing or Invoke fails, the loop moves on to later
                    // tabs instead of returning.
                    if (closeButton != null && ClickButton(closeButton, $"{DocumentTabCloseButtonAutomationId} (selected LayoutDocument tab)"))
                        return true;
                }
                catch (Exception ex)
                {
                    // An exception affects only the current tab; the remaining tabs are still
                    // tried.
                    _logger.LogDebug(ex, "Skipped a LayoutDocument tab candidate while searching for document tab close.");
                }
            }

            return false;
        }

        /// <summary>
        /// True only when the type name contains the document fragment and not the anchorable
        /// fragment. For example, "RevitIcons.Layout.LayoutDocument" passes, while any name
        /// containing "Layout.LayoutAnchorable" fails.
        /// </summary>
        private static bool IsLayoutDocumentTabItem(IUIAutomationElement tab)
        {
            var typeName = GetRevitMainWindowTabTypeName(tab);
            if (string.IsNullOrEmpty(typeName))
                return false;
            
            return !typeName.Contains(LayoutDocumentAnchorableTypeFragment) && typeName.Contains(LayoutDocumentTabTypeFragment);
        }

        /// <summary>
        /// Revit exposes the CLR tab type on UIA <c>Name</c> (e.g. "RevitIcons.Layout.LayoutDocument");
        /// falls back to the UIA class name property when the name is empty.
        /// </summary>
        private static string GetRevitMainWindowTabTypeName(IUIAutomationElement tab)
        {
            try
            {
                // Name is preferred; an exception while reading it is swallowed and treated like
                // an empty name.
                var name = tab.CurrentName;
                if (!string.IsNullOrEmpty(name))
                    return name;
            }
            catch
            {
                // ignore
            }

            // Never returns null: a class name that is missing or unreadable becomes empty, which
            // IsLayoutDocumentTabItem rejects.
            return TryReadPropertyString(tab, UIA_PropertyIds.UIA_ClassNamePropertyId) ?? string.Empty;
        }

        /// <summary>
        /// Finds <c>mDocumentCloseButton</c> under the given tab element.
        /// </summary>
        private IUIAutomationElement FindDocumentTabCloseButtonUnder(IUIAutomationElement scope)
        {
            try
            {
                var condition = nativeAutomation.CreateAndCondition(
                    nativeAutomation.CreatePropertyCondition(
                        UIA_PropertyIds.UIA_ControlTypePropertyId,
                        UIA_ControlTypeIds.UIA_ButtonControlTypeId),
                    nativeAutomation.CreatePropertyCondition(UIA_PropertyIds.UIA_AutomationIdPropertyId, DocumentTabCloseButtonAutomationId));

                // Descendant scope below the tab finds the close button even when it is nested
                // inside the tab's header content.
                return scope.FindFirst(TreeScope.TreeScope_Descendants, condition);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "FindDocumentTabCloseButtonUnder failed.");
                return null;
            }
        }

        private static string TryReadPropertyString(IUIAutomationElement element, int propertyId)
        {
            try
            {
                // The property value is converted with ToString; a null value or a failed read
                // yields null.
                return element.GetCurrentPropertyValue(propertyId)?.ToString();
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Localization

        /// <summary>
        /// Reads Revit's UI language on each call, so the labels follow the running session.
        /// </summary>
        private PrintDialogLabels GetLabels()
        {
            var language = uiControlledApplication.ControlledApplication.Language;

            if (!printDialogLabels.TryGetValue(language, out var labels))
            {
                labels = printDialogLabels[LanguageType.Unknown];
            }

            return labels;
        }

        /// <summary>
        /// Immutable pair of localized texts: the Print window's title and the Select button's
        /// Name.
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

        #endregion
    }
}
