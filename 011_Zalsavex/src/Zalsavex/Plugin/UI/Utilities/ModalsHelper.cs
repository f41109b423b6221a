/*
 * Shows the plug-in's message boxes. Every public method passes a factory lambda to Show, which
 * runs both the creation of the dialog and its modal display through the main-thread dispatcher
 * and hands back whether it closed with a true result. The void methods discard that result, and
 * the fixed warnings reuse ShowOk with their own strings.
 */
using System;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Text;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.UI.Utilities
{
    /// <summary>
    /// Shows the plug-in's message boxes from any thread: each dialog is built and shown modally on
    /// the host's main thread, and the call returns when it closes. The Ok/Cancel forms return true
    /// only for OK.
    /// </summary>
    public class ModalsHelper
    {
        /// <summary>
        /// Builds each kind of dialog; it is only called inside the dispatcher, so dialogs are
        /// created on the main thread.
        /// </summary>
        private readonly MessageBoxFactory messageBoxFactory;
        private readonly IMainThreadDispatcher mainThreadDispatcher;

        public ModalsHelper(MessageBoxFactory messageBoxFactory, IMainThreadDispatcher mainThreadDispatcher)
        {
            this.messageBoxFactory = messageBoxFactory;
            this.mainThreadDispatcher = mainThreadDispatcher;
        }

        public void ShowOk(string title, string message)
        {
            // The dialog's result is ignored, since an OK-only box has no choice to report.
            Show(() => messageBoxFactory.CommonDialog(title, message));
        }

        public bool ShowOkCancel(string title, string message)
        {
            // The plain message is turned into formatted text entities, so both Ok/Cancel forms
            // show through the same factory dialog.
            return ShowOkCancel(title, DialogMessages.CommonDialog(message));
        }

        public bool ShowOkCancel(string title, TextEntity[] content)
        {
            return Show(() => messageBoxFactory.DialogOkCancel(title, content));
        }

        public bool ShowOkCancel(string title, string message, string okText, string cancelText)
        {
            return Show(() => messageBoxFactory.DialogOkCancel(title, message, okText, cancelText));
        }

        public void ShowSignInFailed(SignInFailureInfo failure, string zalsavexHomeUrl)
        {
            Show(() => messageBoxFactory.SignInFailedDialog(failure, zalsavexHomeUrl));
        }

        /// <summary>
        /// True when the user chooses to overwrite the asset someone else changed.
        /// </summary>
        public bool ShowStreamConflict(AssetValidationException assetValidationException)
        {
            return Show(() => messageBoxFactory.StreamConflictDialog(assetValidationException));
        }

        public void ShowStreamError(Exception exception)
        {
            Show(() => messageBoxFactory.StreamErrorDialog(exception));
        }

        public void ShowLegacySheetSetSelected(string sheetSetName)
        {
            Show(() => messageBoxFactory.LegacySheetSetSelectedDialog(sheetSetName));
        }

        public void ShowPrintServiceUnavailable()
        {
            // The print-service and empty-sheet-set warnings share the warning title and differ
            // only in their message.
            ShowOk(UIStrings.WarningDialogTitle, UIStrings.UserMessage_PrintServiceUnavailable);
        }

        public void ShowEmptySheetSetNotAllowed()
        {
            ShowOk(UIStrings.WarningDialogTitle, UIStrings.UserMessage_EmptySheetSet);
        }

        private bool Show(Func<MessageBox> createDialog)
        {
            // ShowDialog gives a nullable bool; comparing with true maps both false and null, a
            // dialog closed without a result, to false.
            return mainThreadDispatcher.Invoke(() => createDialog().ShowDialog() == true);
        }
    }
}
