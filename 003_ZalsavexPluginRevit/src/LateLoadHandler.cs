/*
 * Handles the case where Revit loads the add-in late, meaning after startup while a document is
 * already open, and offers to restart the plugin UI. Handle checks that this is a late load and
 * that a document is active, then marks a refresh as pending and switches off the pane toggle. It
 * queues the OK/Cancel prompt through an external event, and
 * TryProcessPendingUIRefreshFromUserAction can show the same prompt again later while the refresh
 * is still pending. If the user accepts, a temporary project is saved and activated. A later
 * callback then switches back to the user's document and closes the temporary one. Further chained
 * callbacks close the wait dialog, revalidate the dockable pane and delete the temporary file, in
 * that order.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Hosting;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.UI;
using Zalsavex.Plugin.UI;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Utilities;
using System;
using System.IO;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Zalsavex.Plugin.Revit
{
    internal class LateLoadHandler
    {
        private readonly RevitDocumentLifecycleManager documentLifecycleManager;
        private readonly ZalsavexRibbonPanel ribbonPanel;
        private readonly ModalsHelper modalsHelper;    //弹窗、对话框的统一入口
        private readonly MessageBoxFactory messageBoxFactory;
        private readonly IMainThreadDispatcher mainThreadDispatcher;
        private readonly UIControlledApplication uiApplication;
        private readonly ZalsavexPluginLocator zalsavexPluginLocator;
        private readonly ILogger<LateLoadHandler> logger;
        private readonly RevitUIAutomation revitUIAutomation;
        /// <summary>
        /// Set to true by Handle and cleared only inside the queued callback after the temporary
        /// project was closed successfully; it stays true if the user chooses later, if the dialog
        /// throws or if any restart step fails, so a later user action prompts again.
        /// </summary>
        internal bool IsLateAddinUIRefreshPending { get; private set; }

        public LateLoadHandler(
            RevitDocumentLifecycleManager documentLifecycleManager,
            ZalsavexRibbonPanel ribbonPanel,
            ModalsHelper modalsHelper,
            MessageBoxFactory messageBoxFactory,
            IMainThreadDispatcher mainThreadDispatcher,
            UIControlledApplication uiApplication,
            ZalsavexPluginLocator zalsavexPluginLocator,
            ILogger<LateLoadHandler> logger,
            RevitUIAutomation revitUIAutomation)
        {
            this.documentLifecycleManager = documentLifecycleManager;
            this.ribbonPanel = ribbonPanel;
            this.modalsHelper = modalsHelper;
            this.messageBoxFactory = messageBoxFactory;
            this.mainThreadDispatcher = mainThreadDispatcher;
            this.uiApplication = uiApplication;
            this.zalsavexPluginLocator = zalsavexPluginLocator;
            this.logger = logger;
            this.revitUIAutomation = revitUIAutomation;
        }

        public void Handle()
        {
            // A regular startup load needs no UI restart, so only a late load goes further.
            if (!uiApplication.IsLateAddinLoading)
            {
                logger.LogTrace("Regular addin loading, return.");
                return;
            }
            // Without an active document there is nothing to switch back to, so the pending flag
            // is left unchanged.
            if (RevitContext.ActiveUiDocument is null)
            {
                logger.LogTrace("No active UI document, return.");
                return;
            }

            // The flag is set before the prompt is queued, so a user action arriving before the
            // queued callback runs also finds the refresh pending.
            IsLateAddinUIRefreshPending = true;
            ribbonPanel.UpdatePaneToggleState(false);
            documentLifecycleManager.EnsureActiveDocumentStateInitialized();

            //刷新界面，提供UI替换窗口。
            ActionExternalEvent actionExternalEvent = new ActionExternalEvent();
            // The prompt is not shown inside Handle; it runs later, when the ActionExternalEvent
            // callback fires.
            actionExternalEvent.Raise(ProcessLateAddinUIRestart);
        }

        /// <summary>
        /// Returns false when no refresh is pending, so the caller can go on normally; returns true
        /// when the pending refresh was dealt with here, including the case where no document is
        /// active and nothing was shown.
        /// </summary>
        internal bool TryProcessPendingUIRefreshFromUserAction()
        {
            if (!IsLateAddinUIRefreshPending)
            {
                return false;
            }
            if (RevitContext.ActiveUiDocument is null)
            {
                logger.LogTrace("No active UI document, cannot prompt for Zalsavex UI refresh.");
                return true;
            }

            // Unlike Handle, this shows the prompt immediately on the caller's thread of
            // execution.
            ProcessLateAddinUIRestart();
            return true;
        }

        private void ProcessLateAddinUIRestart()
        {
            try
            {
                // Returns true for the first (restart now) button and false for the second (later)
                // button.
                bool userWantsRestart = modalsHelper.ShowOkCancel(
                    UIStrings.ZalsavexUIRestart_LateAddin_DialogTitle,
                    UIStrings.ZalsavexUIRestart_LateAddin_DialogMessage,
                    UIStrings.ZalsavexUIRestart_LateAddin_ButtonRestartNow,
                    UIStrings.ZalsavexUIRestart_LateAddin_ButtonLater);

                if (userWantsRestart)
                {
                    logger.LogInformation("User confirmed automatic Zalsavex UI restart.");
                    RestartZalsavexUIByNewProjectOpenClose();
                }
                else
                {
                    logger.LogInformation("User postponed automatic Zalsavex UI restart.");
                }
            }
            catch (Exception ex)
            {
                // Only logged; the pending flag stays set, so the prompt can be offered again.
                logger.LogWarning(ex, "Failed to show Zalsavex UI restart confirmation.");
            }
        }

        /// <summary>
        /// Open a temporary new project, then switch back to the previous document and close the temporary project.
        /// </summary>
        private void RestartZalsavexUIByNewProjectOpenClose()
        {
            var revitUIApplication = RevitContext.UiApplication;
            // Declared outside the try so that both the early-return path and the catch block can
            // close it.
            MessageBox waitDialog = null;

            try
            {
                waitDialog = OpenWaitDialog(
                    UIStrings.ZalsavexUIRestart_WaitWindow_Title,
                    UIStrings.ZalsavexUIRestart_WaitWindow_Message);

                // Captured before the temporary project is opened, because OpenAndActivateDocument
                // changes which document is active.
                Document previousActiveDocument = revitUIApplication.ActiveUIDocument?.Document;
                // The "N" format gives 32 hex digits without hyphens, so each attempt gets a
                // distinct file name in the plugin temp folder.
                string tempPath = Path.Combine(
                    zalsavexPluginLocator.GetPluginTempPath(),
                    $"ZalsavexUIRestart-{Guid.NewGuid():N}.rvt");
                // The new project is saved to disk first because OpenAndActivateDocument takes a
                // file path, not a Document.
                Document tempDocument = revitUIApplication.Application.NewProjectDocument(UnitSystem.Imperial);
                var saveAsOptions = new SaveAsOptions { OverwriteExistingFile = true };
                tempDocument.SaveAs(tempPath, saveAsOptions);
                UIDocument tempUiDocument = revitUIApplication.OpenAndActivateDocument(tempPath);

                // On this path the pending flag stays true, and no deletion is queued for the
                // saved file.
                if (tempDocument is null || tempUiDocument is null)
                {
                    logger.LogInformation("Creating the temporary project for Zalsavex UI restart failed.");
                    waitDialog?.Close();
                    return;
                }

                // Switching back and closing the temporary project happen in a later
                // external-event callback, not in the same call that activated it.
                var actionExternalEvent = new ActionExternalEvent();
                actionExternalEvent.Raise(() =>
                {
                    // Reread here because this lambda runs in a later callback; it shadows the
                    // outer variable of the same name.
                    var revitUIApplication = RevitContext.UiApplication;
                    bool restartSucceeded = false;

                    try
                    {
                        if (TryCloseTempDocumentAfterSwitchingAway(tempDocument, previousActiveDocument, revitUIApplication))
                        {
                            restartSucceeded = true;
                            IsLateAddinUIRefreshPending = false;
                            logger.LogInformation("Zalsavex UI restart: temporary new project was activated, then closed without saving.");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Zalsavex UI restart via new project open/close failed.");
                        modalsHelper.ShowOk(
                            UIStrings.ErrorDialogTitle,
                            UIStrings.ZalsavexUIRestart_OpenCloseProjectFailed_Message);
                    }
                    finally
                    {
                        // Cleanup is chained through the same event instance. The next callback
                        // closes the wait dialog and, after a successful restart, validates the
                        // pane. The callback after that deletes the file, so the deletion comes
                        // after the close attempt.
                        actionExternalEvent.Raise(() =>
                        {
                            waitDialog?.Close();
                            if (restartSucceeded)
                            {
                                documentLifecycleManager.ValidateDockablePaneState(PluginFacade.ZalsavexPaneId);
                            }
                            actionExternalEvent.Raise(() =>
                            {
                                if (tempPath is not null)
                                {
                                    try
                                    {
                                        // A failed delete is only logged at debug level, so the
                                        // temporary .rvt may stay in the temp folder.
                                        File.Delete(tempPath);
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.LogDebug(ex, "Deleting the temporary project file failed.");
                                    }
                                }
                            });
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // Covers failures while opening the wait dialog, creating, saving or opening the
                // temporary project; the pending flag is left as it was.
                waitDialog?.Close();

                logger.LogError(ex, "Zalsavex UI restart via new project open/close failed.");
                modalsHelper.ShowOk(
                    UIStrings.ErrorDialogTitle,
                    UIStrings.ZalsavexUIRestart_OpenCloseProjectFailed_Message);
            }
        }

        private MessageBox OpenWaitDialog(string title, string message)
        {
            // The wait dialog is created and shown through the main-thread dispatcher, and the
            // instance is returned so that later callbacks can close it.
            return mainThreadDispatcher.Invoke(() =>
            {
                MessageBox waitDialog = messageBoxFactory.DialogWait(title, message);
                waitDialog.Show();
                return waitDialog;
            });
        }

        /// <summary>
        /// Close the temporary project only after the user's original document is active again.
        /// If switching away from the temp project succeeded, Revit's standard "save changes" prompt does not appear on close.
        /// </summary>
        private bool TryCloseTempDocumentAfterSwitchingAway(
            Document tempDocument,
            Document previousActiveDocument,
            UIApplication revitUIApplication)
        {
            // No target exists if no document was active when the restart began, if that document
            // has since become invalid, or if it is the temporary project itself.
            if (previousActiveDocument is null
                || !previousActiveDocument.IsValidObject
                || previousActiveDocument.Equals(tempDocument))
            {
                logger.LogWarning("Zalsavex UI restart: no previously active document to switch back to.");
                modalsHelper.ShowOk(
                    UIStrings.ErrorDialogTitle,
                    UIStrings.ZalsavexUIRestart_UnableToFinishRefresh_Message);
                return false;
            }

            // The temporary project is closed inside TryActivateDocumentInUI, so success here
            // means the switch and the close both went through.
            if (!TryActivateDocumentInUI(
                    previousActiveDocument,
                    revitUIApplication,
                    tempDocument))
            {
                logger.LogWarning("Zalsavex UI restart: could not switch back to the previously active document.");
                modalsHelper.ShowOk(
                    UIStrings.ErrorDialogTitle,
                    UIStrings.ZalsavexUIRestart_UnableToFinishRefresh_Message);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Treats a document as new when it has no path or its file is no longer on disk; for
        /// example, an unsaved project has an empty PathName.
        /// </summary>
        private static bool IsNewDocument(Document doc)
        {
            return string.IsNullOrWhiteSpace(doc.PathName) || !File.Exists(doc.PathName);
        }

        private bool TryActivateDocumentInUI(Document doc, UIApplication revitUIApplication, Document tempDoc)
        {
            // A saved document is activated again by opening its path. The temporary project is
            // then closed without saving, and the result is whether the active document is now the
            // original one.
            if (!IsNewDocument(doc))
            {
                try
                {
                    revitUIApplication.OpenAndActivateDocument(doc.PathName);
                    tempDoc.Close(false);
                    return revitUIApplication.ActiveUIDocument?.Document is Document activeDoc && activeDoc.Equals(doc);
                }
                catch (Exception ex)
                {
                    // The exception is swallowed, and control falls through to the UI Automation
                    // path below.
                    logger.LogDebug(ex, "OpenAndActivateDocument failed for {Path}.", doc.PathName);
                }
            }
            try
            {
                // Fallback for unsaved or unreachable documents: it uses the main window handle of
                // the controlled application, and its result becomes the method's result.
                return revitUIAutomation.TryCloseActiveDocumentViaTabUIAutomation(uiApplication.MainWindowHandle);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "ShowElements failed to activate document.");
                return false;
            }
        }
    }
}
