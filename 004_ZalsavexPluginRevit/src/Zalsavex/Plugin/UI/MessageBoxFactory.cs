/*
 * Builds configured MessageBox windows around the single MessageBoxView it was given. Most methods
 * replace the view's DataContext with a fresh view model, create the window, then set the title,
 * content, buttons and commands. Button clicks arrive as id strings through ButtonClicked. Each
 * dialog maps those ids to CloseOk, CloseCancel, opening a URL, or showing error details; ids it
 * does not handle leave the window open. Windows are returned unshown, so the caller chooses
 * ShowDialog or Show. Because every call reuses the same view, building a dialog replaces the data
 * of any dialog built before it.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Text;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.UI.Abstractions;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Models.MessageBox;
using Zalsavex.Plugin.UI.Utilities;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.Views;
using Size = System.Drawing.Size;

namespace Zalsavex.Plugin.UI;

public class MessageBoxFactory
{
    private readonly MessageBoxView messageBoxView;
    private readonly UIThemeProvider uiThemeProvider;
    private readonly IHostWindow hostWindow;
    private readonly ILogger<MessageBox> messageBoxLogger;
    /// <summary>
    /// Button ids shared between the button arrays and the click switch below, so the two cannot
    /// drift apart.
    /// </summary>
    private const string LearnMoreButtonId = "learnMore";
    private const string GotItButtonId = "gotIt";
    /// <summary>
    /// Content size in device pixels, passed to SetClientSize.
    /// </summary>
    private static readonly Size SheetSetsDialogContentSize = new(560, 480);
    public MessageBoxFactory(MessageBoxView messageBoxView, UIThemeProvider uiThemeProvider, IHostWindow hostWindow, ILogger<MessageBox> messageBoxLogger)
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

    public MessageBox CommonDialog(string title, TextEntity[] content)
    {
        // A fresh view model per dialog, so titles, buttons and commands from a previous dialog do
        // not carry over on the shared view.
        messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);
        var messageBox = new MessageBox(messageBoxView, title, hostWindow, messageBoxLogger);

        messageBoxView.DataContext.Title = title;
        messageBoxView.DataContext.Content = content;
        messageBoxView.DataContext.Buttons = new[] {
            new MessageBoxButton("ok", UIStrings.Literal_OK, "primary")
        };

        messageBoxView.DataContext.Close = new RelayCommand(() => messageBox.CloseCancel());
        // There is only one button, so any click closes with OK; the window's Close command
        // cancels instead.
        messageBoxView.DataContext.ButtonClicked = new RelayCommand<string>(buttonId => messageBox.CloseOk());

        return messageBox;
    }

    public MessageBox DialogOkCancel(string title, string message, string okText, string cancelText)
    {
        return DialogOkCancel(title, DialogMessages.CommonDialog(message), okText, cancelText);
    }

    /// <summary>
    /// Dialog with OK and Cancel buttons, using the default OK and Cancel labels.
    /// </summary>
    public MessageBox DialogOkCancel(string title, TextEntity[] content)
    {
        return DialogOkCancel(title, content, UIStrings.Literal_OK, UIStrings.Literal_Cancel);
    }

    public MessageBox DialogOkCancel(string title, TextEntity[] content, string okText, string cancelText)
    {
        messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);
        var messageBox = new MessageBox(messageBoxView, title, hostWindow, messageBoxLogger);

        messageBoxView.DataContext.Title = title;
        messageBoxView.DataContext.Content = content;
        messageBoxView.DataContext.Buttons = new[] {
            new MessageBoxButton("ok", okText, "primary"),
            new MessageBoxButton("cancel", cancelText, "secondary")
        };

        messageBoxView.DataContext.Close = new RelayCommand(() => messageBox.CloseCancel());
        // Ids other than "ok" and "cancel" are ignored and the window stays open.
        messageBoxView.DataContext.ButtonClicked = new RelayCommand<string>(buttonId => {
            switch (buttonId)
            {
                case "cancel":
                    messageBox.CloseCancel();
                    break;
                case "ok":
                    messageBox.CloseOk();
                    break;
            }
        });

        return messageBox;
    }

    public MessageBox DialogWait(string title, string message)
    {
        // No buttons, Close command or ButtonClicked command are set here, so closing is left to
        // the code holding the returned window.
        messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);
        var messageBox = new MessageBox(messageBoxView, title, hostWindow, messageBoxLogger);

        messageBoxView.DataContext.Title = title;
        messageBoxView.DataContext.Content = DialogMessages.CommonDialog(message);

        return messageBox;
    }

    public MessageBox StreamConflictDialog(AssetValidationException assetValidationException)
    {
        // Uses the default OK and Cancel labels through the two-argument overload.
        return DialogOkCancel(
            UIStrings.UpdateAssetTitle,
            DialogMessages.StreamConflict(assetValidationException));
    }

    /// <param name="currentName">Name to be pre-populated in field.</param>
    /// <param name="title">Title for window, default is <see cref="UIStrings.NewAssetName_Title"/> </param>
    public MessageBox EditAssetNameDialog(string currentName, string? title = null)
    {
        title ??= UIStrings.NewAssetName_Title;
        // Here the window is created before the view model, because InputModalViewModel takes the
        // window's CloseCancel and CloseOk as callbacks.
        MessageBox messageBox = new MessageBox(messageBoxView, title, hostWindow, messageBoxLogger);

        messageBoxView.DataContext = new InputModalViewModel(currentName, messageBox.CloseCancel, messageBox.CloseOk, uiThemeProvider, title);
        return messageBox;
    }

    public MessageBox SignInFailedDialog(SignInFailureInfo failure, string zalsavexHomeUrl)
    {
        // Both arguments are checked before any state on the shared view is touched.
        failure.ThrowIfNull(nameof(failure));
        zalsavexHomeUrl.ThrowIfNullOrWhiteSpace(nameof(zalsavexHomeUrl));

        var ex = failure.Exception;
        messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);
        var messageBox = new MessageBox(messageBoxView, UIStrings.ErrorDialogTitle, hostWindow, messageBoxLogger);
        // A fixed content size of 520 by 300 device pixels for this error dialog.
        messageBox.SetClientSize(new Size(520, 300));

        messageBoxView.DataContext.Title = UIStrings.ErrorDialogTitle;
        messageBoxView.DataContext.Content = DialogMessages.SignInFailureMessage(failure.Kind);

        // The extra button that opens the home URL is offered only when the failure kind is
        // ZalsavexPluginNotRegistered.
        bool showOpenZalsavex = failure.Kind == SignInFailureKind.ZalsavexPluginNotRegistered;

        messageBoxView.DataContext.Buttons = showOpenZalsavex
            ? new[] {
                  new MessageBoxButton("openZalsavex", UIStrings.Literal_OpenZalsavex, "secondary"),
                  new MessageBoxButton("more", UIStrings.Literal_More, "secondary"),
                  new MessageBoxButton("ok", UIStrings.Literal_OK, "primary")
              }
            : new[] {
                  new MessageBoxButton("more", UIStrings.Literal_More, "secondary"),
                  new MessageBoxButton("ok", UIStrings.Literal_OK, "primary")
              };

        messageBoxView.DataContext.Close = new RelayCommand(() => messageBox.CloseCancel());
        messageBoxView.DataContext.ButtonClicked = new RelayCommand<string>(buttonId => {
            if (buttonId == "openZalsavex")
            {
                // Opens the URL and leaves the dialog open.
                ProcessUtilities.StartProcess(zalsavexHomeUrl);
                return;
            }

            if (buttonId == "more")
            {
                // Deferred with BeginInvoke, so the click command returns before ShowErrorDetails
                // opens its own modal window; the dialog stays open.
                messageBox.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () => ShowErrorDetails(messageBox, ex));
                return;
            }

            // Only "ok" closes with OK; dismissing through the Close command cancels.
            if (buttonId == "ok")
            {
                messageBox.CloseOk();
            }
        });

        return messageBox;
    }

    public MessageBox StreamErrorDialog(Exception exception)
    {
        // Falls back to the commit-failure message as the content.
        return StreamErrorDialog(exception, DialogMessages.CommitFailureMessage());
    }

    public MessageBox StreamErrorDialog(Exception exception, TextEntity[] content)
    {
        exception.ThrowIfNull(nameof(exception));
        content.ThrowIfNull(nameof(content));

        messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);
        var messageBox = new MessageBox(messageBoxView, UIStrings.ErrorDialogTitle, hostWindow, messageBoxLogger);
        // Slightly taller than the sign-in error dialog, at 520 by 320 device pixels.
        messageBox.SetClientSize(new Size(520, 320));

        messageBoxView.DataContext.Title = UIStrings.ErrorDialogTitle;
        messageBoxView.DataContext.Content = content;

        messageBoxView.DataContext.Buttons = new[] {
            new MessageBoxButton("more", UIStrings.Literal_More, "secondary"),
            new MessageBoxButton("ok", UIStrings.Literal_OK, "primary")
        };

        messageBoxView.DataContext.Close = new RelayCommand(() => messageBox.CloseCancel());
        messageBoxView.DataContext.ButtonClicked = new RelayCommand<string>(buttonId => {
            switch (buttonId)
            {
                case "more":
                    messageBox.Dispatcher.BeginInvoke(DispatcherPriority.Normal, () => ShowErrorDetails(messageBox, exception));
                    break;
                case "ok":
                    messageBox.CloseOk();
                    break;
            }
        });

        return messageBox;
    }

    public MessageBox LegacySheetSetSelectedDialog(string sheetSetName)
    {
        messageBoxView.DataContext = new MessageBoxViewModel(uiThemeProvider);
        var messageBox = new MessageBox(messageBoxView, UIStrings.LegacySheetSetSelected_Title, hostWindow, messageBoxLogger);
        messageBox.SetClientSize(SheetSetsDialogContentSize);

        messageBoxView.DataContext.Title = UIStrings.LegacySheetSetSelected_Title;
        messageBoxView.DataContext.Content = DialogMessages.LegacySheetSetSelected(sheetSetName);

        messageBoxView.DataContext.Buttons = new[] {
            new MessageBoxButton(LearnMoreButtonId, UIStrings.SubscriptionStatus_Label_LearnMore, "secondary"),
            new MessageBoxButton(GotItButtonId, UIStrings.SheetSetsUpgradeAnnouncement_ButtonGotIt, "primary")
        };

        messageBoxView.DataContext.Close = new RelayCommand(() => messageBox.CloseCancel());
        messageBoxView.DataContext.ButtonClicked = new RelayCommand<string>(buttonId => {
            switch (buttonId)
            {
                case LearnMoreButtonId:
                    // Opens the help article in an external process and leaves the dialog open.
                    ProcessUtilities.StartProcess("https://help.vendor.example/articles/3698802933-transition-from-legacy-sheets");
                    break;
                case GotItButtonId:
                    messageBox.CloseOk();
                    break;
            }
        });

        return messageBox;
    }

    /// <summary>
    /// Runs from the dispatcher after a "more" click. It does nothing if the message box is no
    /// longer loaded, for example when it was closed before the queued call ran. The owner is the
    /// message box's own handle, or the host main window handle when that handle is still zero.
    /// </summary>
    private void ShowErrorDetails(MessageBox messageBox, Exception exception)
    {
        if (!messageBox.IsLoaded)
        {
            return;
        }

        var ownerHandle = new System.Windows.Interop.WindowInteropHelper(messageBox).Handle;
        if (ownerHandle == IntPtr.Zero)
        {
            ownerHandle = hostWindow.GetMainWindowHandle();
        }

        ErrorDetailsWindow.ShowModal(exception, ownerHandle);
    }
}
