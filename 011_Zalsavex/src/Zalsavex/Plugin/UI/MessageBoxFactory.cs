/*
 * Builds preconfigured MessageBox windows around the single MessageBoxView it is given. Each
 * builder replaces the view's DataContext with a fresh view model and fills in the title, content,
 * buttons, and Close and ButtonClicked commands. Those commands call CloseOk (result true) or
 * CloseCancel (result false) on the new window. Button ids are matched as strings in the click
 * handlers, and unknown ids are ignored. The error dialogs add a "more" button that opens an
 * ErrorDetailsWindow owned by the message box.
 */
using System;
using System.Windows.Media;
using System.Windows.Interop;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Models.MessageBox;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.Views;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Text;
using Zalsavex.Plugin.Core.Utilities;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.UI
{
    /// <summary>
    ///     Factory class for constructing common modal dialogs.
    /// </summary>
    public class MessageBoxFactory
    {
        /// <summary>
        /// Content size in pixels, passed to SetClientSize. MessageBox then converts it to DIPs
        /// using the DPI scale.
        /// </summary>
        private static readonly System.Drawing.Size SheetSetsDialogContentSize = new System.Drawing.Size(560, 480);
        /// <summary>
        /// The one view shared by every dialog this factory builds. Each builder overwrites its
        /// DataContext.
        /// </summary>
        private readonly MessageBoxView messageBoxView;
        private readonly UIThemeProvider uiThemeProvider;
        private readonly IHostWindow hostWindow;
        private readonly ILogger<MessageBox> messageBoxLogger;
        /// <summary>
        /// Used both when creating the buttons and when matching them in the click handler, so the
        /// two cannot drift apart.
        /// </summary>
        private const string LearnMoreButtonId = "learnMore";
        private const string GotItButtonId = "gotIt";

        public MessageBoxFactory(
            MessageBoxView messageBoxView,
            UIThemeProvider uiThemeProvider,
            IHostWindow hostWindow,
            ILogger<MessageBox> messageBoxLogger)
        {
            this.messageBoxView = messageBoxView;
            this.uiThemeProvider = uiThemeProvider;
            this.hostWindow = hostWindow;
            this.messageBoxLogger = messageBoxLogger;
        }

        public MessageBox CommonDialog(string title, string message)
        {
            return CommonDialog(title, DialogMessages.CommonDialog(message));
        }

        /// <summary>
        /// Offers a single OK button. Any button id closes with true, and the window's close
        /// command closes with false.
        /// </summary>
        public MessageBox CommonDialog(string title, TextEntity[] content)
        {
            // A fresh view model for each dialog, so no title, buttons or commands carry over from
            // the previous dialog on the shared view.
            messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);

            var modal = new MessageBox(messageBoxView, title, hostWindow, messageBoxLogger);

            messageBoxView.DataContext.Title = title;
            messageBoxView.DataContext.Content = content;
            messageBoxView.DataContext.Buttons = new[]
            {
                new MessageBoxButton("ok", UIStrings.Literal_OK, "primary")
            };
            // The command lambdas capture modal, which is why the window is built before the
            // commands are assigned.
            messageBoxView.DataContext.Close = new RelayCommand(() => modal.CloseCancel());
            messageBoxView.DataContext.ButtonClicked = new RelayCommand<string>(buttonId => modal.CloseOk());
            return modal;
        }

        public MessageBox DialogOkCancel(string title, string message, string okText, string cancelText)
        {
            return DialogOkCancel(title, DialogMessages.CommonDialog(message), okText, cancelText);
        }

        public MessageBox DialogOkCancel(string title, TextEntity[] content)
        {
            return DialogOkCancel(title, content, UIStrings.Literal_OK, UIStrings.Literal_Cancel);
        }

        /// <summary>
        /// Returns true for "ok" and false for "cancel" or for the close command. Any other id
        /// leaves the dialog open.
        /// </summary>
        public MessageBox DialogOkCancel(string title, TextEntity[] content, string okText, string cancelText)
        {
            messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);

            var modal = new MessageBox(messageBoxView, title, hostWindow, messageBoxLogger);

            messageBoxView.DataContext.Title = title;
            messageBoxView.DataContext.Content = content;
            messageBoxView.DataContext.Buttons = new[]
            {
                new MessageBoxButton("ok", okText, "primary"),
                new MessageBoxButton("cancel", cancelText, "secondary")
            };
            messageBoxView.DataContext.Close = new RelayCommand(() => modal.CloseCancel());
            messageBoxView.DataContext.ButtonClicked = new RelayCommand<string>(buttonId =>
            {
                if (buttonId == "cancel")
                {
                    modal.CloseCancel();
                }
                else if (buttonId == "ok")
                {
                    modal.CloseOk();
                }
            });
            return modal;
        }

        /// <summary>
        /// Sets no buttons or commands on the new view model, so the caller must close the returned
        /// window with CloseOk or CloseCancel.
        /// </summary>
        public MessageBox DialogWait(string title, string message)
        {
            messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);

            var modal = new MessageBox(messageBoxView, title, hostWindow, messageBoxLogger);

            messageBoxView.DataContext.Title = title;
            messageBoxView.DataContext.Content = DialogMessages.CommonDialog(message);
            return modal;
        }

        /// <summary>
        /// OK/Cancel dialog whose body comes from DialogMessages.StreamConflict, using the default
        /// button labels.
        /// </summary>
        public MessageBox StreamConflictDialog(AssetValidationException assetValidationException)
        {
            return DialogOkCancel(
                UIStrings.UpdateAssetTitle,
                DialogMessages.StreamConflict(assetValidationException)
            );
        }

        /// <summary>
        /// Uses an input view model that takes the window's close methods as delegates, so the
        /// window must exist before the DataContext is replaced. A null title falls back to the
        /// default new-name title.
        /// </summary>
        public MessageBox EditAssetNameDialog(string currentName, string title = null)
        {
            if (title == null)
            {
                title = UIStrings.NewAssetName_Title;
            }

            var modal = new MessageBox(messageBoxView, title, hostWindow, messageBoxLogger);

            messageBoxView.DataContext = new InputModalViewModel(
                currentName,
                modal.CloseCancel,
                modal.CloseOk,
                uiThemeProvider,
                title
            );
            return modal;
        }

        /// <summary>
        /// Both arguments are checked before any UI is built. The "openZalsavex" button appears
        /// only for SessionExpired; it opens the given URL and leaves the dialog open. "more" shows
        /// the exception details, and only "ok" or the close command closes the dialog.
        /// </summary>
        public MessageBox SignInFailedDialog(SignInFailureInfo failure, string zalsavexHomeUrl)
        {
            failure.ThrowIfNull(nameof(failure));
            zalsavexHomeUrl.ThrowIfNullOrWhiteSpace(nameof(zalsavexHomeUrl));

            var exception = failure.Exception;
            messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);

            var modal = new MessageBox(messageBoxView, UIStrings.ErrorDialogTitle, hostWindow, messageBoxLogger);
            // Fixed pixel size for the error layout, applied before the window is shown.
            modal.SetClientSize(new System.Drawing.Size(520, 300));

            messageBoxView.DataContext.Title = UIStrings.ErrorDialogTitle;
            messageBoxView.DataContext.Content = DialogMessages.SignInFailureMessage(failure.Kind);
            var includeOpenZalsavex = failure.Kind == SignInFailureKind.SessionExpired;
            messageBoxView.DataContext.Buttons = includeOpenZalsavex
                ? new[]
                {
                    new MessageBoxButton("openZalsavex", UIStrings.Literal_OpenZalsavex, "secondary"),
                    new MessageBoxButton("more", UIStrings.Literal_More, "secondary"),
                    new MessageBoxButton("ok", UIStrings.Literal_OK, "primary")
                }
                : new[]
                {
                    new MessageBoxButton("more", UIStrings.Literal_More, "secondary"),
                    new MessageBoxButton("ok", UIStrings.Literal_OK, "primary")
                };
            messageBoxView.DataContext.Close = new RelayCommand(() => modal.CloseCancel());
            messageBoxView.DataContext.ButtonClicked = new RelayCommand<string>(buttonId =>
            {
                if (buttonId == "openZalsavex")
                {
                    ProcessUtilities.StartProcess(zalsavexHomeUrl);
                    return;
                }

                if (buttonId == "more")
                {
                    // Queued at Normal priority, so the details window opens after the click
                    // handler has returned rather than from inside it.
                    modal.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        ShowErrorDetails(modal, exception);
                    }));
                }
                else if (buttonId == "ok")
                {
                    modal.CloseOk();
                }
            });
            return modal;
        }

        public MessageBox StreamErrorDialog(Exception exception)
        {
            return StreamErrorDialog(exception, DialogMessages.CommitFailureMessage());
        }

        /// <summary>
        /// Same layout as the sign-in error but 20 px taller, without the "openZalsavex" button,
        /// and with the caller's content.
        /// </summary>
        public MessageBox StreamErrorDialog(Exception exception, TextEntity[] content)
        {
            exception.ThrowIfNull(nameof(exception));
            content.ThrowIfNull(nameof(content));

            messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);

            var modal = new MessageBox(messageBoxView, UIStrings.ErrorDialogTitle, hostWindow, messageBoxLogger);
            modal.SetClientSize(new System.Drawing.Size(520, 320));

            messageBoxView.DataContext.Title = UIStrings.ErrorDialogTitle;
            messageBoxView.DataContext.Content = content;
            messageBoxView.DataContext.Buttons = new[]
            {
                new MessageBoxButton("more", UIStrings.Literal_More, "secondary"),
                new MessageBoxButton("ok", UIStrings.Literal_OK, "primary")
            };
            messageBoxView.DataContext.Close = new RelayCommand(() => modal.CloseCancel());
            messageBoxView.DataContext.ButtonClicked = new RelayCommand<string>(buttonId =>
            {
                if (buttonId == "more")
                {
                    modal.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        ShowErrorDetails(modal, exception);
                    }));
                }
                else if (buttonId == "ok")
                {
                    modal.CloseOk();
                }
            });
            return modal;
        }

        /// <summary>
        /// "Learn more" opens a help article through the shell and keeps the dialog open. "Got it"
        /// closes it with true.
        /// </summary>
        public MessageBox LegacySheetSetSelectedDialog(string sheetSetName)
        {
            messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);

            var modal = new MessageBox(messageBoxView, UIStrings.LegacySheetSetSelected_Title, hostWindow,
                messageBoxLogger);
            modal.SetClientSize(SheetSetsDialogContentSize);

            messageBoxView.DataContext.Title = UIStrings.LegacySheetSetSelected_Title;
            messageBoxView.DataContext.Content = DialogMessages.LegacySheetSetSelected(sheetSetName);
            messageBoxView.DataContext.Buttons = new[]
            {
                new MessageBoxButton(LearnMoreButtonId, UIStrings.SubscriptionStatus_Label_LearnMore, "secondary"),
                new MessageBoxButton(GotItButtonId, UIStrings.SheetSetsUpgradeAnnouncement_ButtonGotIt, "primary")
            };

            messageBoxView.DataContext.Close = new RelayCommand(() => modal.CloseCancel());
            messageBoxView.DataContext.ButtonClicked = new RelayCommand<string>(buttonId =>
            {
                if (buttonId == LearnMoreButtonId)
                {
                    ProcessUtilities.StartProcess("https://help.example/articles/3698802933-transition-from-legacy-sheets");
                    return;
                }

                if (buttonId == GotItButtonId)
                {
                    modal.CloseOk();
                }
            });

            return modal;
        }

        /// <summary>
        /// Does nothing unless the window is loaded, which covers a queued click that runs after
        /// the dialog has gone. The details window is owned by the message box, or by the main
        /// window if the box has no handle.
        /// </summary>
        private void ShowErrorDetails(MessageBox messageBox, Exception exception)
        {
            if (!messageBox.IsLoaded)
            {
                return;
            }

            var ownerHwnd = new WindowInteropHelper(messageBox).Handle;
            if (ownerHwnd == IntPtr.Zero)
            {
                ownerHwnd = hostWindow.GetMainWindowHandle();
            }

            ErrorDetailsWindow.ShowModal(exception, ownerHwnd);
        }
    }
}
